// Stand-in for the Erx Standard Adapter Windows service, another product, which can't be had.
// It hosts the adapter's outbound contract where the updater pings it; its ping checks the gateway
// settings of its own .exe.config. Run with "storeandforward" it stands in for the Store & Forward
// service, with no endpoint. It prints one line once it runs, then waits until it is stopped.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using Dorvafen.ScriptExchange.DataContracts;
using PrineRel.Helpers.DorvafenAdapterHelper;

namespace Erx.ScriptExchangeAdapter.StandardAdapter
{
    public class StandardAdapter : IScriptExchangeAdapterOutbound
    {
        public static void Main(string[] args)
        {
            if (!args.Contains("storeandforward"))
            {
                var host = new ServiceHost(typeof(StandardAdapter));
                host.AddServiceEndpoint(typeof(IScriptExchangeAdapterOutbound), new WSHttpBinding(SecurityMode.None),
                    "http://localhost:3440/StandardAdapterService.svc/outbound");
                host.Open();
            }

            Console.WriteLine("Running");
            Thread.Sleep(Timeout.Infinite);
        }

        public List<PingResult> Ping()
        {
            return CheckGateway("");
        }

        public List<PingResult> PingWithSenderId(string senderId)
        {
            return CheckGateway(senderId + ": ");
        }

        private static List<PingResult> CheckGateway(string prefix)
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var bindingName = configuration.AppSettings.Settings["DorvafenAdapter.DorvafenGatewayBindingName"].Value;
            var bindings = (BindingsSection)configuration.GetSection("system.serviceModel/bindings");
            var behaviors = (BehaviorsSection)configuration.GetSection("system.serviceModel/behaviors");
            var endpoint = ((ClientSection)configuration.GetSection("system.serviceModel/client")).Endpoints
                .Cast<ChannelEndpointElement>().FirstOrDefault(e => e.BindingConfiguration == bindingName);

            return new List<PingResult>
            {
                new PingResult { Name = prefix + "Gateway binding " + bindingName, IsSuccessful = bindings.WSHttpBinding.Bindings.ContainsKey(bindingName) },
                new PingResult { Name = prefix + "Gateway endpoint", IsSuccessful = endpoint != null },
                new PingResult { Name = prefix + "Gateway behaviour", IsSuccessful = endpoint != null && behaviors.EndpointBehaviors.ContainsKey(endpoint.BehaviorConfiguration) }
            };
        }

        public string GenerateSCID()
        {
            throw new NotSupportedException();
        }

        public string GenerateSCIDWithSenderId(string senderid)
        {
            throw new NotSupportedException();
        }

        public AdapterVersion GetAdapterVersion()
        {
            throw new NotSupportedException();
        }
    }
}
