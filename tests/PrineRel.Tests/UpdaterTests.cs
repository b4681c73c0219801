using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Win32;
using PrineRel.Helpers;
using PrineRel.Helpers.DorvafenAdapterHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrineRel.Tests
{
    // Each test runs its own copy of the built PrineRel.exe, as a user does, against a fresh "installed
    // adapter" (the stand-in adapter's build) whose services it registers in Mono's registry.
    public class UpdaterTests : IDisposable
    {
        private const string AdapterServiceName = "Erx Standard Adapter Service";
        private const string StoreAndForwardServiceName = "Erx Standard Adapter Store & Forward Service";
        private const string AdapterExe = "Erx.ScriptExchangeAdapter.StandardAdapter.exe";
        /// <summary>
        /// The trailing backslash lets Register and Dispose append a service key name directly.
        /// </summary>
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private const string NetFrameworkKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        /// <summary>
        /// FindBySubjectName matches this subject to find the gateway certificates, and the
        /// rewritten endpoint identity is expected to carry the same value.
        /// </summary>
        private const string GatewayCertificateSubject = "gateway.example :0000000000";
        private const string Binding2024 = "DorvafenGateway_Secure_Transport_2024";

        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Five levels up from Bin; this must agree with Build, which assumes Bin lies under
        /// Root/tests/PrineRel.Tests/.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../../../"));

        /// <summary>
        /// xunit creates a new instance for each test, so each test gets its own folder; the "N"
        /// format gives 32 hex digits without dashes.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "prinerel-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read before the constructor overwrites the value, so Dispose can put it back; null there
        /// deletes the value.
        /// </summary>
        private readonly object netFrameworkRelease;
        /// <summary>
        /// Output of the most recent Run; each call overwrites it.
        /// </summary>
        private string log;

        public UpdaterTests()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(NetFrameworkKey))
            {
                // An absent key leaves null, which Dispose later turns into deleting the value.
                netFrameworkRelease = key?.GetValue("Release");
            }

            Copy(Build("src"), Updater);
            Copy(Build("stubs/StandardAdapter"), Adapter);
            Directory.CreateDirectory(Release);
            // The notes file in the release folder is expected to be copied into the adapter
            // folder after a successful run.
            File.WriteAllText(Path.Combine(Release, "Release.Notes.txt"), "4.3.0.0");
            // The adapter gets no extra arguments, so it hosts its outbound endpoint; the leading
            // space in " storeandforward" separates that argument from the quoted exe path.
            Register("ErxStandardAdapter", AdapterServiceName, "");
            Register("ErxStoreAndForward", StoreAndForwardServiceName, " storeandforward");
            // 461808 is the lowest value that the version test expects to read as 4.7.2.
            SetNetFrameworkRelease(461808);
        }

        private string Updater => Path.Combine(work, "updater");
        private string Adapter => Path.Combine(work, "adapter");
        private string AdapterConfig => Path.Combine(Adapter, AdapterExe + ".config");
        /// <summary>
        /// The updater finds releases in folders under eRxPackages named by version.
        /// </summary>
        private string Release => Path.Combine(Updater, "eRxPackages", "4.3.0.0");

        public void Dispose()
        {
            // Both services run the adapter exe from the work folder, so they are stopped before
            // that folder is deleted; WaitForStatus throws if 30 seconds pass first.
            foreach (var service in new[] { Service(AdapterServiceName), Service(StoreAndForwardServiceName) })
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }

            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + "ErxStandardAdapter");
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + "ErxStoreAndForward");
            SetNetFrameworkRelease(netFrameworkRelease);
            // Removes every certificate with the gateway subject, whether a test added it or the
            // updater did.
            using (var store = GatewayCertificates(out var certificates))
            {
                store.RemoveRange(certificates);
            }

            Directory.Delete(work, true);
        }

        [Fact]
        public void UpdatesTheAdapterToRelease4300()
        {
            using (var store = GatewayCertificates(out _))
            {
                // Adding the shipped certificate first lets the test check below that the updater
                // removes it.
                store.Add(new X509Certificate2(Path.Combine(Updater, "Certs", "gateway.example.cer")));
            }

            Assert.Equal(0, Run(""));

            // Config wraps each expression in string(), so a missing node gives "" rather than
            // null, and count() gives text such as "1".
            Assert.Equal(Binding2024, Config("//appSettings/add[@key='DorvafenAdapter.DorvafenGatewayBindingName']/@value"));
            Assert.Equal("false", Config("//appSettings/add[@key='Connection.KeepAlive']/@value"));
            Assert.Equal("false", Config("//appSettings/add[@key='FeatureToggle.UseLongRunningWcfConnections']/@value"));
            Assert.Equal("TransportWithMessageCredential", Config($"//wsHttpBinding/binding[@name='{Binding2024}']/security/@mode"));
            Assert.Equal("1", Config("count(//client/endpoint)"));
            Assert.Equal("https://service1.gateway.test/InterfaceServices/InterfaceService.svc/2024", Config($"//client/endpoint[@name='{Binding2024}' and @bindingConfiguration='{Binding2024}' and @behaviorConfiguration='{Binding2024}']/@address"));
            Assert.Equal(GatewayCertificateSubject, Config("//client/endpoint/identity/dns/@value"));
            Assert.Equal(Binding2024, Config("//endpointBehaviors/behavior/@name"));
            Assert.Equal("1", Config("count(//endpointBehaviors/behavior)"));

            Assert.Single(Directory.GetDirectories(Adapter, "4.3.0.0-*"));
            Assert.True(File.Exists(Path.Combine(Adapter, "Release.Notes.txt")));
            using (GatewayCertificates(out var certificates))
            {
                Assert.Empty(certificates);
            }

            Assert.Equal(ServiceControllerStatus.Running, Service(AdapterServiceName).Status);
            // The adapter's PingWithSenderId returns three checks, each prefixed "site1: ", so all
            // three gateway checks must pass against the rewritten config.
            var results = new DorvafenStandardAdapterService().Ping("site1");
            Assert.Equal(3, results.Count);
            Assert.All(results, result => Assert.True(result.IsSuccessful && result.Name.StartsWith("site1: ")));
        }

        [Fact]
        public void RunsTheReleasesNamedOnTheCommandLine()
        {
            Service(AdapterServiceName).Start();

            // An unknown release gives exit code 99 before any service is stopped, so the running
            // adapter is left alone.
            Assert.Equal(99, Run("9.9"));
            Assert.Contains("Release(s) 9.9 not found.", log);
            Assert.DoesNotContain("Stopping", log);
            Assert.Equal(ServiceControllerStatus.Running, Service(AdapterServiceName).Status);

            // Naming the one existing version explicitly installs it.
            Assert.Equal(0, Run("4.3.0.0"));
            Assert.Contains("Successfully installed release 4.3.0.0.", log);
        }

        [Fact]
        public void SkipsAReleaseAlreadyApplied()
        {
            Assert.Equal(0, Run(""));
            var updated = File.ReadAllText(AdapterConfig);

            // A second run is expected to find the app settings already applied and leave the
            // config byte-for-byte unchanged.
            Assert.Equal(0, Run(""));
            Assert.Contains("Skipping this release as app settings have already been applied.", log);
            Assert.Equal(updated, File.ReadAllText(AdapterConfig));
        }

        [Fact]
        public void RollsBackAFailedRelease()
        {
            var original = File.ReadAllText(AdapterConfig);
            // An empty configuration element in the release folder makes the update fail, which
            // should roll back the adapter config.
            File.WriteAllText(Path.Combine(Release, AdapterExe + ".config"), "<configuration />");

            Assert.Equal(99, Run(""));
            Assert.Contains("Config file is corrupted.", log);
            Assert.Equal(original, File.ReadAllText(AdapterConfig));
            using (GatewayCertificates(out var certificates))
            {
                // Exactly one gateway certificate is expected in the store after the failed run.
                Assert.Single(certificates);
            }

            // This test never starts the adapter, yet it is expected to be running after the
            // rollback.
            Assert.Equal(ServiceControllerStatus.Running, Service(AdapterServiceName).Status);
        }

        [Fact]
        public void RequiresNetFramework472()
        {
            // 461807 is one below the 4.7.2 value and reads as 4.7.1.
            SetNetFrameworkRelease(461807);
            Service(AdapterServiceName).Start();

            // With no installer present, the updater exits with 1 and stops no service.
            Assert.Equal(1, Run(""));
            Assert.DoesNotContain("Stopping", log);
            Assert.Equal(ServiceControllerStatus.Running, Service(AdapterServiceName).Status);

            var installer = Path.Combine(Updater, "NetFrameworkInstaller", "ndp472-kb4054530-x86-x64-allos-enu.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(installer));
            // The script writes its arguments to "<installer>.args" and exits with 5, so the test
            // can see the silent flags and the failure code.
            File.WriteAllText(installer, "#!/bin/sh\necho \"$@\" > \"$0.args\"\nexit 5\n");
            // WriteAllText sets no execute bit, and without it the script could not be started.
            Process.Start("chmod", "+x " + installer).WaitForExit();

            Assert.Equal(1, Run(""));
            Assert.Equal("/q /norestart", File.ReadAllText(installer + ".args").Trim());
            Assert.Contains("Installer finished with the code 5", log);
            Assert.Contains("Backup restored.", log);
        }

        [Fact]
        public void NetFrameworkVersionFollowsTheReleaseValue()
        {
            // The values are not exact matches: 461807 and 461308 both read as 4.7.1, while 461808
            // reads as 4.7.2.
            var versions = new[]
            {
                (461808, "4.7.2"), (461807, "4.7.1"), (461308, "4.7.1"), (460798, "4.7"), (394802, "4.6.2"),
                (394254, "4.6.1"), (393295, "4.6"), (379893, "4.5.2"), (378675, "4.5.1"), (378389, "4.5")
            };
            foreach (var (release, version) in versions)
            {
                SetNetFrameworkRelease(release);
                Assert.Equal(version, DotNetVersionHelper.GetDotNetFrameworkVersion());
                Assert.Equal(version == "4.7.2", DotNetVersionHelper.IsDotNetFramework_4_7_2_Installed());
            }

            // A value below 378389 and a missing value must both throw exactly System.Exception,
            // because Assert.Throws does not accept subclasses.
            SetNetFrameworkRelease(378388);
            Assert.Throws<Exception>(() => DotNetVersionHelper.GetDotNetFrameworkVersion());
            SetNetFrameworkRelease(null);
            Assert.Throws<Exception>(() => DotNetVersionHelper.GetDotNetFrameworkVersion());
        }

        [Fact]
        public void RequiresAnAdministrator()
        {
            Service(AdapterServiceName).Start();

            // runuser runs mono as the non-admin user "nobody" (runuser needs root); a non-admin
            // run is expected to exit with 3.
            Assert.Equal(3, Run("", "nobody"));
            Assert.Contains("User is in admin role: False", log);
            Assert.DoesNotContain("Stopping", log);
            Assert.Equal(ServiceControllerStatus.Running, Service(AdapterServiceName).Status);
        }

        [Fact]
        public void StopsAndStartsStoreAndForwardWhenEnabled()
        {
            // The replacement relies on the exact attribute text in the adapter config; if the
            // text differs, nothing changes.
            File.WriteAllText(AdapterConfig, File.ReadAllText(AdapterConfig).Replace(
                "key=\"StoreAndForward.Enabled\" value=\"false\"", "key=\"StoreAndForward.Enabled\" value=\"true\""));
            Service(StoreAndForwardServiceName).Start();

            Assert.Equal(0, Run(""));
            Assert.Contains("Stopping " + StoreAndForwardServiceName, log);
            Assert.Contains("Starting " + StoreAndForwardServiceName, log);
            Assert.Equal(ServiceControllerStatus.Running, Service(StoreAndForwardServiceName).Status);
            Assert.Equal(ServiceControllerStatus.Running, Service(AdapterServiceName).Status);

            // Without the setting, Store & Forward is not started.
            File.WriteAllText(AdapterConfig, File.ReadAllText(AdapterConfig).Replace("<add key=\"StoreAndForward.Enabled\" value=\"true\" />", ""));
            // After the setting is removed, Store & Forward, which the run stopped before, is
            // expected to stay stopped.
            Assert.Equal(0, Run(""));
            Assert.Contains("StoreAndForward.Enabled is not true. Skipping this service.", log);
            Assert.Equal(ServiceControllerStatus.Stopped, Service(StoreAndForwardServiceName).Status);
        }

        [Fact]
        public void FailedPingExits2()
        {
            // The adapter answers, but the gateway binding that its setting names is missing.
            var original = File.ReadAllText(AdapterConfig);
            // The binding setting now names a binding the adapter config does not define.
            File.WriteAllText(AdapterConfig, original.Replace("value=\"DorvafenGateway_Secure_Transport\"", $"value=\"{Binding2024}\""));
            Assert.Equal(2, Run(""));
            // The log shows each check as "<Name>:<IsSuccessful>".
            Assert.Contains($"Ping test: Gateway binding {Binding2024}:False", log);
            Assert.Contains("The Erx Adapter Ping returned a non-success status.", log);

            // The adapter does not answer.
            File.WriteAllText(AdapterConfig, original);
            // With the storeandforward argument, the adapter starts without hosting its endpoint,
            // so the ping call throws instead of answering.
            Register("ErxStandardAdapter", AdapterServiceName, " storeandforward");
            Assert.Equal(2, Run(""));
            Assert.Contains("The Erx Adapter Ping failed with exception.", log);
        }

        private static string Build(string project)
        {
            // Takes the part of Bin below tests/PrineRel.Tests/ and appends it to the given
            // project folder; for example, Root/tests/PrineRel.Tests/bin/Debug/net472/ maps "src"
            // to Root/src/bin/Debug/net472/.
            return Path.Combine(Root, project, Bin.Substring(Path.Combine(Root, "tests/PrineRel.Tests/").Length));
        }

        private static void Copy(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            // "source/." makes cp copy the folder's contents, hidden files included, rather than
            // the folder itself; the exit code is not checked.
            Process.Start("cp", $"-r \"{source}/.\" \"{destination}\"").WaitForExit();
        }

        private static ServiceController Service(string name)
        {
            // Single throws unless exactly one registered service has this name.
            return ServiceController.GetServices().Single(s => s.ServiceName == name);
        }

        private void Register(string key, string displayName, string arguments)
        {
            using (var service = Registry.LocalMachine.CreateSubKey(ServicesKey + key))
            {
                service.SetValue("DisplayName", displayName);
                // Example value: "\"<work>/adapter/Erx.ScriptExchangeAdapter.StandardAdapter.exe\"
                // storeandforward"; ManagementObjectSearcher returns it as PathName.
                service.SetValue("ImagePath", $"\"{Path.Combine(Adapter, AdapterExe)}\"{arguments}");
                service.Flush();
            }
        }

        private static void SetNetFrameworkRelease(object release)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(NetFrameworkKey))
            {
                if (release == null)
                {
                    // Passing false means a missing value is not an error.
                    key.DeleteValue("Release", false);
                }
                else
                {
                    key.SetValue("Release", release);
                }

                key.Flush();
            }
        }

        /// <summary>
        /// The caller owns the open store and must dispose it, as every using block here does.
        /// </summary>
        private static X509Store GatewayCertificates(out X509Certificate2Collection certificates)
        {
            var store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // validOnly false finds certificates regardless of chain validity.
            certificates = store.Certificates.Find(X509FindType.FindBySubjectName, GatewayCertificateSubject, false);
            return store;
        }

        private string Config(string xpath)
        {
            // Reloads the file on every call, so each assertion sees the config as it is now.
            return (string)XDocument.Load(AdapterConfig).XPathEvaluate($"string({xpath})");
        }

        private int Run(string arguments, string user = null)
        {
            var updater = Path.Combine(Updater, "PrineRel.exe") + " " + arguments;
            var process = Process.Start(new ProcessStartInfo(user == null ? "mono" : "runuser", user == null ? updater : $"-u {user} -- mono {updater}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Reading to the end before WaitForExit keeps a full stdout pipe from blocking the
            // child process.
            log = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
