/*
 * Pings a local WCF adapter endpoint, either in general or for a given site, and returns the
 * adapter's ping results. Every call builds a fresh ChannelFactory from the stored URL, creates a
 * channel, makes one call, and closes or aborts the factory in a finally block, so no connection
 * outlives the call. Failures are logged and then rethrown unchanged to the caller.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Dorvafen.ScriptExchange.DataContracts;
using PrineRel.Helpers;
using PrineRel.Helpers.ErxAdapterHelper.Contracts;

namespace PrineRel.Helpers.DorvafenAdapterHelper
{
    public class DorvafenStandardAdapterService : IDorvafenAdapterService, IErxStandardAdapterService
    {
        private readonly string _dorvafenAdapterServiceUrl;

        /// <summary>
        /// The URL needs a path after the host, because the DNS identity is taken from the text
        /// before the first slash that follows the scheme.
        /// </summary>
        public DorvafenStandardAdapterService(string dorvafenAdapterServiceUrl = "http://localhost:3440/StandardAdapterService.svc/outbound")
        {
            _dorvafenAdapterServiceUrl = dorvafenAdapterServiceUrl;
        }

        public List<PingResult> Ping()
        {
            var dorvafenAdapterServiceFactory = DorvafenAdapterServiceChannel();

            try
            {
                // Closing the factory in the finally block also closes the channel created here.
                return dorvafenAdapterServiceFactory.CreateChannel().Ping();
            }
            catch (Exception ex)
            {
                LogHelper.WriteException(ex, ex.Message);
                throw;
            }
            finally
            {
                CloseChannel(dorvafenAdapterServiceFactory);
            }
        }

        public List<PingResult> Ping(string site)
        {
            var dorvafenAdapterServiceFactory = DorvafenAdapterServiceChannel();

            try
            {
                return dorvafenAdapterServiceFactory.CreateChannel().PingWithSenderId(site);
            }
            catch (Exception ex)
            {
                LogHelper.WriteException(ex, ex.Message);
                throw;
            }
            finally
            {
                CloseChannel(dorvafenAdapterServiceFactory);
            }
        }

        private ChannelFactory<IScriptExchangeAdapterOutbound> DorvafenAdapterServiceChannel()
        {
            // Worked example: the default URL loses its scheme and becomes
            // localhost:3440/StandardAdapterService.svc/outbound, and the text before the first
            // slash is localhost:3440; a URL with no slash after the host makes IndexOf return -1,
            // and Substring then throws.
            var hostAndPort = _dorvafenAdapterServiceUrl.Replace("http://", "").Replace("https://", "").Substring(0, _dorvafenAdapterServiceUrl.Replace("http://", "").Replace("https://", "").IndexOf('/'));
            // Drops the port, so localhost:3440 gives localhost, which becomes the expected DNS
            // identity of the endpoint.
            var hostName = hostAndPort.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[0];
            var dorvafenAdapterAddressHeaders = new AddressHeader[] { };

            var dorvafenAdapterEndpointAddress = new EndpointAddress(new Uri(_dorvafenAdapterServiceUrl),
                new DnsEndpointIdentity(hostName), dorvafenAdapterAddressHeaders);

            var dorvafenAdapterContractDescription = ContractDescription.GetContract(typeof(IScriptExchangeAdapterOutbound));

            // No transport or message security, which fits a plain http URL; replies larger than
            // 999999 bytes fail.
            var dorvafenAdapterBinding = new WSHttpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = 999999
            };

            var dorvafenAdapterServiceEndpoint = new ServiceEndpoint(dorvafenAdapterContractDescription, dorvafenAdapterBinding, dorvafenAdapterEndpointAddress);

            return new ChannelFactory<IScriptExchangeAdapterOutbound>(dorvafenAdapterServiceEndpoint);
        }

        /// <summary>
        /// Close is used only on a factory that has not faulted, and a faulted one is aborted
        /// instead; a null factory is ignored. An error while closing is logged and rethrown, and
        /// when this runs from the finally block in Ping, it replaces any exception already in
        /// flight.
        /// </summary>
        private void CloseChannel(ChannelFactory<IScriptExchangeAdapterOutbound> dorvafenAdapterServiceFactory)
        {
            try
            {
                if (dorvafenAdapterServiceFactory == null)
                {
                    return;
                }

                if (dorvafenAdapterServiceFactory.State != CommunicationState.Faulted)
                {
                    dorvafenAdapterServiceFactory.Close();
                }
                else
                {
                    dorvafenAdapterServiceFactory.Abort();
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteException(ex, ex.Message);
                throw;
            }
        }
    }
}
