// Stand-in for the Standard Adapter's data contracts (Dorvafen.ScriptExchange.DataContracts),
// which ship with the adapter product and can't be had: only the members the updater uses.
using System.Runtime.Serialization;

namespace Dorvafen.ScriptExchange.DataContracts
{
    [DataContract]
    public class PingResult
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsSuccessful { get; set; }
    }

    [DataContract]
    public class ServiceFault
    {
    }

    [DataContract]
    public class AdapterVersion
    {
    }
}
