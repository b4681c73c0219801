/*
 * Thin wrapper that builds an adapter service client for one endpoint at construction and forwards
 * Ping calls to it, returning the per-check results unchanged.
 */
using System.Collections.Generic;
using Dorvafen.ScriptExchange.DataContracts;
using PrineRel.Helpers.ErxAdapterHelper.Contracts;

namespace PrineRel.Helpers.ErxAdapterHelper
{
    public class ErxStandardAdapterService
    {
        IErxStandardAdapterService _service;

        public ErxStandardAdapterService(string endpoint)
        {
            _service = ErxStandardAdapterServiceCreator.CreateErxStandardAdapterService(endpoint);
        }

        public List<PingResult> Ping()
        {
            return _service.Ping();
        }
    }
}
