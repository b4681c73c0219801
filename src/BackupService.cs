/*
 * Snapshots the application directory into a timestamped subfolder before a release and copies it
 * back on rollback, using the IO service's copy of top-level files only.
 */
using System;
using System.IO;

namespace PrineRel
{
    class BackupService : IBackupService
    {
        private readonly IIOService ioService;
        public BackupService(IIOService ioService)
        {
            this.ioService = ioService;
        }

        public string Create(string appDirectory, string number)
        {
            // The name is the release number plus the local time to the second, so two backups of
            // one release made in the same second share a folder.
            var backupDirectoryName = Path.Combine(appDirectory, string.Format("{0}-{1:yyyy-MM-dd-HH-mm-ss}", number, DateTime.Now));
            ioService.CopyDirectory(appDirectory, Path.Combine(appDirectory, backupDirectoryName), false);

            return backupDirectoryName;
        }

        public void Restore(string backupDirectory, string appDirectory)
        {
            ioService.CopyDirectory(backupDirectory, appDirectory, false);
        }
    }
}
