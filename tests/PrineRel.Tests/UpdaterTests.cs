using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PrineRel.Tests
{
    public class UpdaterTests
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../../../"));

        private static string Build(string project)
        {
            return Path.Combine(Root, project, Bin.Substring(Path.Combine(Root, "tests/PrineRel.Tests/").Length));
        }

        private string log;

        private int Run(string arguments)
        {
            var process = Process.Start(new ProcessStartInfo("mono", Path.Combine(Build("src"), "PrineRel.exe") + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            log = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        [Fact]
        public void UnknownReleaseExits99()
        {
            Assert.Equal(99, Run("9.9"));
            Assert.Contains("Release(s) 9.9 not found.", log);
        }
    }
}
