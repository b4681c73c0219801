/*
 * Copies a directory's files into a destination, creating the destination if needed and
 * overwriting files already there.
 */
using System.IO;

namespace PrineRel
{
    class IOService : IIOService
    {
        public void CopyDirectory(string source, string destination, bool copyFolder = false)
        {
            var dir = new DirectoryInfo(source);
            var childDirs = dir.GetDirectories();

            // Ensure we exists
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found " + source);
            }

            // Ensure we can copy to
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }

            // Copy the files
            foreach (var fileInfo in dir.GetFiles())
            {
                var copyToFileName = Path.Combine(destination, fileInfo.Name);
                // Overwrite is true so that a release or a restore can replace existing binaries.
                fileInfo.CopyTo(copyToFileName, true);
            }

            // With copyFolder true, each immediate subfolder is copied, but the recursive call
            // passes false, so only one level of subfolders is included and deeper folders are
            // skipped.
            if (copyFolder)
            {
                foreach (var childrenDir in childDirs)
                {
                    var newDestinationFolder = Path.Combine(destination, childrenDir.Name);
                    CopyDirectory(childrenDir.FullName, newDestinationFolder, false);
                }
            }
        }
    }
}
