/*
 * Result a release returns; a true ConfigurationChanged makes ReleaseRunner save the
 * configuration.
 */
namespace PrineRel
{
    class ExecutionResult
    {
        public bool ConfigurationChanged { get; set; }
    }
}
