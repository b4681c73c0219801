/*
 * Gives callers an IErxStandardAdapterService for an endpoint, backed by a new
 * DorvafenStandardAdapterService.
 */
using PrineRel.Helpers.DorvafenAdapterHelper;

namespace PrineRel.Helpers.ErxAdapterHelper.Contracts
{
    public static class ErxStandardAdapterServiceCreator
    {
        public static IErxStandardAdapterService CreateErxStandardAdapterService(string endpoint)
        {
            return new DorvafenStandardAdapterService(endpoint);
        }
    }
}
