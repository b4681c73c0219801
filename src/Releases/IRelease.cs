/*
 * Describes a release step that reports its number and whether admin rights are needed, executes
 * against a Configuration, can roll back, and checks minimum requirements.
 */
using System.Configuration;
using System.ServiceModel;
using System.ServiceProcess;
using PrineRel.Helpers;
using PrineRel.Helpers.DorvafenAdapterHelper;
using log4net;

namespace PrineRel.Releases
{
    internal interface IRelease
    {
        bool IsAdminRequired { get; }
        string Number { get; }
        ExecutionResult Execute(Configuration configuration);
        void Rollback();
        void EnsureMeetsMinRequirements();
    }
}
