using PrineRel.Helpers.DorvafenAdapterHelper;

namespace PrineRel.Helpers.ErxAdapterHelper.Contracts
{
    public static class IErxStandardAdapterServiceCreator
    {
        public static IErxStandardAdapterService CreateErxStandardAdapterServiceService(string endpoint)
        {
            return new DorvafenStandardAdapterService(endpoint);
        }
    }
}
