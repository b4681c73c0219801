/*
 * Declares a single operation that pings a given site and returns ping results.
 */
using System.Collections.Generic;
using Dorvafen.ScriptExchange.DataContracts;

namespace PrineRel.Helpers.DorvafenAdapterHelper
{
    public interface IDorvafenAdapterService
    {
        List<PingResult> Ping(string site);
    }
}
