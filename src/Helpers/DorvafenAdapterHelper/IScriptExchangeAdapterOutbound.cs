/*
 * Defines a WCF service contract for an outbound adapter endpoint that generates SCIDs, pings, and
 * reports the adapter version; SCID generation and ping each have a variant taking a sender id.
 * Every operation sets explicit request and reply Action URIs and declares ServiceFault as its
 * typed fault.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Dorvafen.ScriptExchange.DataContracts;

namespace PrineRel.Helpers.DorvafenAdapterHelper
{
    /// <summary>
    /// The contract namespace becomes part of the message and metadata identity, so client and
    /// service must use the same value.
    /// </summary>
    [ServiceContract(Namespace = "http://scriptexchange.example/integration/v1")]
    public interface IScriptExchangeAdapterOutbound
    {
        /// <summary>
        /// Messages are dispatched by these Action URIs, so they must match the endpoint exactly;
        /// the declared ServiceFault reaches clients as FaultException&lt;ServiceFault&gt;.
        /// </summary>
        [OperationContract(Action = "urn:Dorvafen:Adapter:Outbound:GenerateSCID:v1:Request",
            ReplyAction = "urn:Dorvafen:Adapter:Outbound:GenerateSCID:v1:Response")]
        [FaultContract(typeof(ServiceFault))]
        string GenerateSCID();

        [OperationContract(Action = "urn:Dorvafen:Adapter:Outbound:GenerateSCIDWithSenderId:v1:Request",
            ReplyAction = "urn:Dorvafen:Adapter:Outbound:GenerateSCIDWithSenderId:v1:Response")]
        [FaultContract(typeof(ServiceFault))]
        string GenerateSCIDWithSenderId(string senderid);

        [OperationContract(Action = "urn:Dorvafen:Adapter:Outbound:Ping:v1:Request",
            ReplyAction = "urn:Dorvafen:Adapter:Outbound:Ping:v1:Response")]
        [FaultContract(typeof(ServiceFault))]
        List<PingResult> Ping();

        [OperationContract(Action = "urn:Dorvafen:Adapter:Outbound:PingWithSenderId:v1:Request",
            ReplyAction = "urn:Dorvafen:Adapter:Outbound:PingWithSenderId:v1:Response")]
        [FaultContract(typeof(ServiceFault))]
        List<PingResult> PingWithSenderId(string senderId);

        [OperationContract(Action = "urn:Dorvafen:Adapter:Outbound:GetAdapterVersion:v1:Request",
            ReplyAction = "urn:Dorvafen:Adapter:Outbound:GetAdapterVersion:v1:Response")]
        [FaultContract(typeof(ServiceFault))]
        AdapterVersion GetAdapterVersion();
    }
}
