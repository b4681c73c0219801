/*
 * Contract for pinging the adapter, which answers with a list of PingResult entries.
 */
using System.Collections.Generic;
using Dorvafen.ScriptExchange.DataContracts;

namespace PrineRel.Helpers.ErxAdapterHelper.Contracts
{
    public interface IErxStandardAdapterService
    {
        List<PingResult> Ping();
    }
}
