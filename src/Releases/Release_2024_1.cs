/*
 * Moves an application's WCF client configuration to a 2024 gateway endpoint and makes sure .NET
 * Framework 4.7.2 is present, working on a Configuration object passed in by the caller. Execute
 * first detects the current gateway host and URL, installs .NET if needed, then uses the app
 * setting that names the gateway binding as its guard: if that setting already names the 2024
 * binding, nothing else changes and ConfigurationChanged stays false. Otherwise it adds the
 * binding, replaces endpoints on the detected host, replaces certificate-based behaviours and
 * deletes the gateway certificates from the machine store. Rollback reinstalls that certificate
 * from the file shipped beside the executable.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using PrineRel.Exceptions;
using PrineRel.Helpers;
using WelsaVik.Exceptions;
using WelsaVik.Extensions;

namespace PrineRel.Releases
{
    internal class Release_2024_1 : IRelease
    {
        #region AppSetings keys
        /// <summary>
        /// The value of this setting selects the binding configuration used for the gateway; the
        /// setting has to exist, and it also marks whether this release was already applied.
        /// </summary>
        private const string appSetting_DorvafenAdapter_DorvafenGatewayBindingName = "DorvafenAdapter.DorvafenGatewayBindingName";

        private const string appSetting_FeatureToggle_UseLongRunningWcfConnections = "FeatureToggle.UseLongRunningWcfConnections";

        private const string appSetting_Connection_KeepAlive = "Connection.KeepAlive";
        #endregion

        #region Settings
        /// <summary>
        /// The binding, the behaviour and the endpoint share this name, and the new endpoint refers
        /// to the binding and the behaviour by it.
        /// </summary>
        private const string bindingName_DorvafenGateway_Secure_2024 = "DorvafenGateway_Secure_Transport_2024";
        private const string behaviourName_DorvafenGateway_Secure_2024 = "DorvafenGateway_Secure_Transport_2024";
        private const string endpointName_DorvafenGateway_Secure_2024 = "DorvafenGateway_Secure_Transport_2024";

        private const string endpointName_DorvafenGateway_Secure_2024bp = "DorvafenGateway_Secure_Transport_2024bp";

        /// <summary>
        /// Used to find and delete the gateway certificates, as the DNS identity of the new
        /// endpoint, and to pick out old behaviours whose client credentials refer to it.
        /// </summary>
        private const string certificate_SubjectName = "gateway.example :0000000000";

        /// <summary>
        /// Relative to the application base directory; Rollback installs the certificate from here.
        /// </summary>
        private static readonly string CertsDorvafenComAuCer = Path.Combine("Certs", "gateway.example.cer");
        #endregion

        public string Number => "4.3.0.0";

        /// <summary>
        /// Marks the release as needing elevated rights, since it writes to LocalMachine
        /// certificate stores and may install .NET.
        /// </summary>
        public bool IsAdminRequired => true;

        public ExecutionResult Execute(Configuration configuration)
        {
            var result = new ExecutionResult();

            // Detection runs before any change, because once the binding setting is rewritten, the
            // old endpoint can no longer be matched by its binding name.
            GetInterfaceServiceHostNameAndUrl(configuration, out var hostName, out var httpsUrl);

            LogHelper.WriteInfo($"Current configuration environment is {hostName}.");
            LogHelper.WriteInfo($"New interface url is {httpsUrl}/2024");

            // Runs before the guard, so the framework check and install also happen on a repeat
            // run.
            InstallDotNetFramework_4_7_2();

            // The binding-name setting is rewritten inside this check, and that is what stops a
            // second run; if a later step throws, the in-memory configuration already holds the
            // new setting.
            if (ApplyAppSettings(configuration))
            {
                ApplyBindings(configuration);

                // Need to remove the service URLs before applying the new ones
                // in case someone runs the updater twice.
                RemoveEndpoints(configuration, hostName);
                ApplyEndpoints(configuration, httpsUrl);

                // Need to remove the behaviour before applying the new one
                // in case someone runs the updater twice.
                RemoveBehaviours(configuration);
                ApplyBehaviours(configuration);

                // Removes every certificate with the gateway subject from LocalMachine
                // TrustedPeople; Rollback puts the shipped one back.
                CertificatesHelper.RemoveAllCertificates(certificate_SubjectName, X509FindType.FindBySubjectName);

                result.ConfigurationChanged = true;
            }
            return result;
        }

        /// <summary>
        /// Only the certificate is restored here, while the configuration changes are left as they
        /// are; the steps match CertificatesHelper.InstallDorvafenCertificate.
        /// </summary>
        public void Rollback()
        {
            var certificatesHelper = new CertificatesHelper();
            var certSourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CertsDorvafenComAuCer);

            LogHelper.WriteInfo($"Installing certificate from {certSourcePath}");
            certificatesHelper.InstallCertificate(StoreName.TrustedPeople, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, certSourcePath));
        }

        /// <summary>
        /// Does nothing when 4.7.2 or later is detected. Otherwise the bundled installer has to
        /// exist beside the executable, or the run stops with a message to update .NET by hand.
        /// </summary>
        private void InstallDotNetFramework_4_7_2()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (!DotNetVersionHelper.IsDotNetFramework_4_7_2_Installed())
            {
                LogHelper.WriteWarning(".Net Framework 4.7.2 is not installed");
                var filePath = GetNetInstallerFilePath();
                if (!File.Exists(filePath))
                {
                    throw new NetFrameworkInstallationException(
                        $"This dorvaFen utility requires .NET version 4.7.2. Please update .NET manually and re-run the utility.");
                }

                var consoleProcessor = new ConsoleCommandProcessor();
                try
                {
                    LogHelper.WriteWarning("Starting: Installing .Net Framework 4.7.2");
                    LogHelper.WriteWarning("This might take a couple of minutes. Please wait.");
                    // Runs the installer with /q /norestart and blocks until it exits; its output
                    // is logged by the processor's default handlers.
                    var exitCode = consoleProcessor.ExecuteCommandLineInBackground(filePath, "/q /norestart");
                    // Any non-zero exit code counts as failure.
                    if (exitCode != 0)
                    {
                        throw new NetFrameworkInstallationException($".Net Framework 4.7.2 Installer finished with the code {exitCode}");
                    }

                    LogHelper.WriteInfo($".Net Framework 4.7.2 Installer finished with the code {exitCode}");
                }
                catch (Exception ex)
                {
                    // Every failure in the try block, including the non-zero exit thrown above and
                    // an InstallerException from a process that would not start, is logged and
                    // rethrown as a new NetFrameworkInstallationException that wraps it.
                    LogHelper.WriteException(ex, "InstallDotNetFramework_4_7_2 failed");
                    throw new NetFrameworkInstallationException($"Failed to install .Net Framework 4.7.2", ex);
                }
                finally
                {
                    // The elapsed time is logged whether the install succeeded or failed.
                    LogHelper.WriteTiming("Installing .Net", "InstallDotNetFramework_4_7_2", sw.Elapsed);
                }
            }
        }

        /// <summary>
        /// Removes endpoint behaviours whose client credentials name the gateway subject as the
        /// default service certificate; the ToList copy lets items be removed during the loop.
        /// </summary>
        private void RemoveBehaviours(
            Configuration configuration)
        {
            var behaviorsSection = (BehaviorsSection)configuration.GetSection("system.serviceModel/behaviors");

            foreach (EndpointBehaviorElement endpointBehavior in behaviorsSection.EndpointBehaviors.Cast<EndpointBehaviorElement>().ToList())
            {
                bool targetBehavior = false;
                // One matching ClientCredentials element is enough to mark the whole behaviour for
                // removal.
                foreach (BehaviorExtensionElement behaviorElement in endpointBehavior)
                {
                    if (behaviorElement is ClientCredentialsElement clientCredentialsElement &&
                        clientCredentialsElement.ServiceCertificate.DefaultCertificate.FindValue == certificate_SubjectName)
                    {
                        targetBehavior = true;
                        break;
                    }
                }

                if (targetBehavior)
                {
                    LogHelper.WriteWarning($"Removing behavior. Name: {endpointBehavior.Name}.");
                    behaviorsSection.EndpointBehaviors.Remove(endpointBehavior);
                }
            }
        }

        /// <summary>
        /// Leaves the section alone if a behaviour with the 2024 name exists; otherwise it adds one
        /// with an empty ClientCredentials element, whose find value is not the gateway subject, so
        /// RemoveBehaviours does not match it.
        /// </summary>
        private void ApplyBehaviours(
            Configuration configuration)
        {
            var behaviorsSection = (BehaviorsSection)configuration.GetSection("system.serviceModel/behaviors");

            foreach (var item in behaviorsSection.EndpointBehaviors)
            {
                if (((EndpointBehaviorElement)item).Name == behaviourName_DorvafenGateway_Secure_2024)
                {
                    LogHelper.WriteWarning($"Skipping ApplyBehaviours: behavior {behaviourName_DorvafenGateway_Secure_2024} already exists.");
                    return;
                }
            }

            var endpointBehaviorElement = new EndpointBehaviorElement(behaviourName_DorvafenGateway_Secure_2024);

            var credentialsElement = new ClientCredentialsElement();

            endpointBehaviorElement.Add(credentialsElement);

            behaviorsSection.EndpointBehaviors.Add(endpointBehaviorElement);
        }

        /// <summary>
        /// Removes every client endpoint whose host contains the detected host name, whatever its
        /// contract or binding; the test is containment, not equality, so longer host names that
        /// include it also match.
        /// </summary>
        private void RemoveEndpoints(Configuration configuration, string hostName)
        {
            var clientSection = (ClientSection)configuration.GetSection("system.serviceModel/client");

            foreach (ChannelEndpointElement endpoint in clientSection.Endpoints.Cast<ChannelEndpointElement>().ToList())
            {
                if (endpoint.Address.Host.Contains(hostName))
                {
                    LogHelper.WriteWarning($"Removing endpoint. Name: {endpoint.Name}, Uri:{endpoint.Address.AbsoluteUri}.");
                    clientSection.Endpoints.Remove(endpoint);
                }
            }
        }

        private void ApplyEndpoints(Configuration configuration, string fullHttpsUrl)
        {
            var clientSection = (ClientSection)configuration.GetSection("system.serviceModel/client");

            foreach (var item in clientSection.Endpoints)
            {
                if (((ChannelEndpointElement)item).Name == endpointName_DorvafenGateway_Secure_2024)
                {
                    LogHelper.WriteWarning($"Skipping ApplyEndpoints: endpoint {endpointName_DorvafenGateway_Secure_2024} already exists.");
                    return;
                }
            }

            var channelEndpointElement = new ChannelEndpointElement
            {
                Address = new Uri(fullHttpsUrl+"/2024"),
                BehaviorConfiguration = behaviourName_DorvafenGateway_Secure_2024,
                Binding = "wsHttpBinding",
                BindingConfiguration = bindingName_DorvafenGateway_Secure_2024,
                Contract = "InterfaceService.IInterfaceService",
                Name = endpointName_DorvafenGateway_Secure_2024
            };

            // Sets the identity's dns value through the element's property bag, so the client
            // expects the service identity to match the certificate subject.
            channelEndpointElement.Identity.Dns.ElementInformation.Properties["value"].Value = certificate_SubjectName;

            clientSection.Endpoints.Add(channelEndpointElement);
        }

        /// <summary>
        /// Adds the 2024 wsHttpBinding unless a binding with that name exists; an existing one is
        /// kept as it is, even if its settings differ.
        /// </summary>
        private static void ApplyBindings(Configuration configuration)
        {
            var bindingsSection = (BindingsSection)configuration.GetSection("system.serviceModel/bindings");

            foreach (var item in bindingsSection.WSHttpBinding.Bindings)
            {
                if (((WSHttpBindingElement)item).Name == bindingName_DorvafenGateway_Secure_2024)
                {
                    LogHelper.WriteWarning($"Skipping ApplyBindings: binding {bindingName_DorvafenGateway_Secure_2024} already exists.");
                    return;
                }
            }

            // With TransportWithMessageCredential, HTTPS carries the traffic and each message is
            // signed with a client certificate, while no HTTP-level client credential is sent.
            var httpBinding = new WSHttpBindingElement
            {
                Name = bindingName_DorvafenGateway_Secure_2024,
                CloseTimeout = TimeSpan.FromMinutes(1),
                OpenTimeout = TimeSpan.FromMinutes(1),
                ReceiveTimeout = TimeSpan.FromMinutes(10),
                SendTimeout = TimeSpan.FromMinutes(1),
                BypassProxyOnLocal = false,
                TransactionFlow = false,
                HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                MaxBufferPoolSize = 999999,
                MaxReceivedMessageSize = 999999,
                MessageEncoding = WSMessageEncoding.Text,
                TextEncoding = System.Text.Encoding.UTF8,
                UseDefaultWebProxy = true,
                AllowCookies = false,
                ReaderQuotas =
                {
                    MaxBytesPerRead = 999999,
                    MaxDepth = 999999,
                    MaxNameTableCharCount = 999999,
                    MaxArrayLength = 999999,
                    MaxStringContentLength = 999999
                },

                ReliableSession =
                {
                    Enabled = false,
                    Ordered = false,
                    InactivityTimeout = TimeSpan.FromMinutes(10)
                },

                Security =
                {
                    Mode = SecurityMode.TransportWithMessageCredential,
                    Message = { ClientCredentialType = MessageCredentialType.Certificate },
                    Transport = { ClientCredentialType = HttpClientCredentialType.None }
                }
            };

            bindingsSection.WSHttpBinding.Bindings.Add(httpBinding);
        }

        /// <summary>
        /// Returns true only when it changed the binding setting: a missing setting throws (the
        /// check ignores case), and a setting that already holds the 2024 binding name returns
        /// false, so Execute skips the rest.
        /// </summary>
        private bool ApplyAppSettings(Configuration configuration)
        {
            if (!configuration.AppSettings.Settings.AllKeys
                .Any(key => key.Equals(appSetting_DorvafenAdapter_DorvafenGatewayBindingName, StringComparison.InvariantCultureIgnoreCase)))
            {
                throw new Exception("Config file is corrupted. Setting DorvafenAdapter.DorvafenGatewayBindingName is missing.");
            }

            if (configuration.AppSettings.Settings[appSetting_DorvafenAdapter_DorvafenGatewayBindingName].Value == bindingName_DorvafenGateway_Secure_2024)
            {
                LogHelper.WriteWarning("Skipping this release as app settings have already been applied.");
                return false;
            }

            configuration.AppSettings.Settings[appSetting_DorvafenAdapter_DorvafenGatewayBindingName].Value = bindingName_DorvafenGateway_Secure_2024;

            // Both switches are set to "false" through the AddOrUpdateValue extension once the
            // binding name has changed.
            configuration.AppSettings.Settings.AddOrUpdateValue(appSetting_Connection_KeepAlive, "false");

            configuration.AppSettings.Settings.AddOrUpdateValue(appSetting_FeatureToggle_UseLongRunningWcfConnections, "false");

            return true;
        }

        /// <summary>
        /// Starts from the default host and URL, then overwrites them from each client endpoint
        /// that has the InterfaceService contract, an address containing InterfaceService.svc, and
        /// the binding configuration named by the current app setting; when several match, the last
        /// one wins.
        /// </summary>
        private void GetInterfaceServiceHostNameAndUrl(Configuration configuration, out string host, out string url)
        {
            host = "service2.gateway.example";
            url = "https://service2.gateway.example/InterfaceServices/InterfaceService.svc";

            try
            {
                string currentDorvafenGatewayBindingName = configuration.AppSettings.Settings[appSetting_DorvafenAdapter_DorvafenGatewayBindingName].Value;

                var clientSection = (ClientSection)configuration.GetSection("system.serviceModel/client");
                foreach (ChannelEndpointElement endpoint in clientSection.Endpoints)
                {
                    if (endpoint.Contract.Equals("InterfaceService.IInterfaceService", StringComparison.InvariantCultureIgnoreCase)
                        && endpoint.Address.ToString().IndexOf("InterfaceService.svc", StringComparison.InvariantCultureIgnoreCase) >= 0
                        && endpoint.BindingConfiguration.Equals(currentDorvafenGatewayBindingName, StringComparison.InvariantCultureIgnoreCase)
                    )
                    {
                        var index = endpoint.Address.ToString().IndexOf("InterfaceService.svc", StringComparison.InvariantCultureIgnoreCase);
                        url = endpoint.Address.ToString().Substring(0, index + "InterfaceService.svc".Length);
                        url = url.Replace("http://", "https://");

                        host = endpoint.Address.Host;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing binding-name setting, is logged, and the values
                // assigned so far are kept.
                LogHelper.WriteException(e, "Failed to detect the current configuration. Falling back to default settings.");
            }
        }

        /// <summary>
        /// Passes when 4.7.2 or later is detected, or when the bundled installer is present for
        /// Execute to run; otherwise it throws.
        /// </summary>
        public void EnsureMeetsMinRequirements()
        {
            var isInstalled = DotNetVersionHelper.IsDotNetFramework_4_7_2_Installed();
            if (!isInstalled)
            {
                var installerFilePath = GetNetInstallerFilePath();
                if (!File.Exists(installerFilePath))
                {
                    throw new NetFrameworkVersionNotRightException(
                        $"This dorvaFen utility requires .NET version 4.7.2. Please update .NET manually and re-run the utility.");
                }
            }
        }

        /// <summary>
        /// The installer is expected in a NetFrameworkInstaller folder under the application base
        /// directory.
        /// </summary>
        private string GetNetInstallerFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetFrameworkInstaller", "ndp472-kb4054530-x86-x64-allos-enu.exe");
        }
    }
}
