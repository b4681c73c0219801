/*
 * Declares the service contracts the release updater is built on: reading and saving a
 * Configuration for an application directory, stopping and starting services, finding releases by
 * number and locating their directories, copying directories, creating and restoring backups,
 * running pre-update checks, and a runner that takes the release numbers to apply.
 */
using PrineRel.Releases;
using System.Collections.Generic;

namespace PrineRel
{
    
    internal interface IConfigurationService
    {
        System.Configuration.Configuration GetConfiguration(string appDirectory);
        void SaveConfiguration(System.Configuration.Configuration configuration);
    }
    
    internal interface IServiceControllerService
    {
        string GetAppDirectory();
        void StopServices();
        void StartServices();
    }
    
    internal interface IReleaseFinder
    {
        List<IRelease> Find(string[] numbers);
        string GetDirectory(IRelease release);
    }

    internal interface IIOService
    {
        void CopyDirectory(string source, string destination, bool copyFolder = false);
    }
    
    internal interface IBackupService
    {
        string Create(string appDirectory, string number);
        void Restore(string backupDirectory, string appDirectory);
    }
    
    internal interface IUpdateValidationService
    {
        void PingErx();
        void ThrowIfNotAdmin();
    }
    
    internal interface IReleaseRunner
    {
        void Run(string[] numbers);
    }
}
