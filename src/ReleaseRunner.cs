/*
 * Applies releases one at a time to the installed adapter: for each, it checks prerequisites,
 * stops the adapter services, backs up and overwrites the application folder, lets the release
 * edit the configuration, then restarts and pings the services. A failure after the prerequisite
 * checks triggers a rollback that restores the backup, calls the release's own Rollback, restarts
 * and pings again, then rethrows, so later releases never run.
 */
using System;
using System.Linq;
using PrineRel.Releases;
using PrineRel.Exceptions;
using PrineRel.Helpers;
using WelsaVik.Exceptions;

namespace PrineRel
{
    class ReleaseRunner : IReleaseRunner
    {
        private readonly IServiceControllerService serviceControllerService;
        private readonly IReleaseFinder releaseFinder;
        private readonly IIOService ioService;
        private readonly IConfigurationService configurationService;
        private readonly IBackupService backupService;
        private readonly IUpdateValidationService updateValidationService;

        /// <summary>
        /// Set by OnBeforeExecuteRelease and read by OnFailedExecuteRelease, so it carries the
        /// backup path from the forward path to the rollback path.
        /// </summary>
        private string backupDirectory;

        public ReleaseRunner(IServiceControllerService serviceControllerService,
            IReleaseFinder releaseFinder,
            IIOService ioService,
            IConfigurationService configurationService,
            IBackupService backupService,
            IUpdateValidationService updateValidationService)
        {
            this.serviceControllerService = serviceControllerService;
            this.releaseFinder = releaseFinder;
            this.ioService = ioService;
            this.configurationService = configurationService;
            this.backupService = backupService;
            this.updateValidationService = updateValidationService;
        }

        public void Run(string[] numbers)
        {
            var releases = releaseFinder.Find(numbers);

            // Throws only if none of the numbers matched; if some matched, the unmatched ones are
            // skipped without notice.
            if (!releases.Any())
            {
                throw new ApplicationException("Release(s) " + string.Join(", ", numbers) + " not found.");
            }

            foreach (var release in releases)
            {
                ExecuteRelease(release);
            }
        }

        private void ExecuteRelease(IRelease release)
        {
            var releaseDirectory = releaseFinder.GetDirectory(release);
            // Resolved outside the try, so a failure to find the app directory propagates without
            // any rollback attempt.
            var appDirectory = serviceControllerService.GetAppDirectory();

            try
            {
                OnBeforeExecuteRelease(release, releaseDirectory, appDirectory);

                var configuration = configurationService.GetConfiguration(appDirectory);

                LogHelper.WriteInfo("Installing release " + release.Number + "...");
                var executionResult = release.Execute(configuration);
                LogHelper.WriteInfo("Successfully installed release " + release.Number + ".");

               
                // Saving only on a reported change leaves the configuration file untouched by
                // releases that edit nothing.
                if (executionResult.ConfigurationChanged)
                {
                    configurationService.SaveConfiguration(configuration);
                }

                OnAfterExecuteRelease(release);
            }
            catch (Exception ex) when (!IsExcludedException(ex))
            {
                // Excluded exceptions skip this handler because they come from checks made before
                // services are stopped or files are copied, so there is nothing to roll back.
                LogHelper.WriteInfo("Error with release " + release.Number + ". Rolling back release. " + ex.Message + ". " + ex.InnerException?.Message + " " + ex.StackTrace);
                LogHelper.WriteException(ex, "Error with release " + release.Number + ". Rolling back release. " + ex.Message + ". " + ex.InnerException?.Message + " " + ex.StackTrace);

                OnFailedExecuteRelease(release, appDirectory);

                // The bare throw keeps the original exception and stack trace so Program can
                // choose the exit code; an exception raised during rollback replaces it instead,
                // so a failed final ping becomes exit code 2.
                throw;
            }
        }

        private void OnBeforeExecuteRelease(IRelease release, string releaseDirectory, string appDirectory)
        {
            // The admin and minimum-requirement checks come first so that their exceptions leave
            // the system unchanged.
            if (release.IsAdminRequired)
            {
                updateValidationService.ThrowIfNotAdmin();
            }

            release.EnsureMeetsMinRequirements();

            LogHelper.WriteInfo("Stopping adapter services...");
            serviceControllerService.StopServices();
            LogHelper.WriteInfo("Adapter services stopped.");

            LogHelper.WriteInfo("Creating backup before release " + release.Number + "...");
            // The backup is taken after the services stop and before the release binaries are
            // copied, so it holds the pre-release files.
            backupDirectory = backupService.Create(appDirectory, release.Number);
            LogHelper.WriteInfo("Backup created.");

            LogHelper.WriteInfo("Copying binaries for release " + release.Number + "...");
            // Only the top-level files of the release package are copied; subfolders in the
            // package are not.
            ioService.CopyDirectory(releaseDirectory, appDirectory, false);
            LogHelper.WriteInfo("Binaries are copied.");
        }

        private void OnAfterExecuteRelease(IRelease release)
        {
            LogHelper.WriteInfo("Starting updated services.");
            serviceControllerService.StartServices();
            LogHelper.WriteInfo("Services started.");
            LogHelper.WriteInfo("Starting Ping test.");
            // A failed ping here throws into ExecuteRelease's handler, so a service that is
            // unhealthy after install still triggers rollback.
            updateValidationService.PingErx();
            LogHelper.WriteInfo("Starting Ping finished.");
        }

        private void OnFailedExecuteRelease(IRelease release, string appDirectory)
        {
            LogHelper.WriteInfo("Stopping adapter services...");
            serviceControllerService.StopServices();
            LogHelper.WriteInfo("Adapter services stopped.");

            LogHelper.WriteInfo("Restoring from back for release " + release.Number + ".");
            // Restore copies the backup files over the app folder but does not delete files the
            // release added.
            backupService.Restore(backupDirectory, appDirectory);
            LogHelper.WriteInfo("Backup restored.");

            LogHelper.WriteInfo("Rolling back release specific change " + release.Number + ".");
            // The release-specific undo runs after the files are restored and while the services
            // are still stopped.
            release.Rollback();
            LogHelper.WriteInfo("Released specific changes rolled back.");


            LogHelper.WriteInfo("Starting restored services.");
            serviceControllerService.StartServices();
            LogHelper.WriteInfo("Services started.");

            LogHelper.WriteInfo("Starting Ping test.");
            updateValidationService.PingErx();
            LogHelper.WriteInfo("Starting Ping finished.");
        }

        private static bool IsExcludedException(Exception ex)
        {
            if (ex is UserNotAdminException || ex is NetFrameworkVersionNotRightException )
            {
                return true;
            }

            return false;
        }
    }
}
