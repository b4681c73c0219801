/*
 * Entry point of the updater: builds the services by hand, picks which releases to run from the
 * command line and turns the outcome into a process exit code.
 */
using PrineRel.Exceptions;
using PrineRel.Helpers;
using PrineRel.Releases;
using WelsaVik.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrineRel
{
    class Program
    {
        static int Main(string[] args)
        {
            LogHelper.Configure();
            LogHelper.WriteInfo("Updater started ... ");

            // Every release the updater knows about; a new release must be added to this list to
            // be runnable.
            var releases = new List<IRelease>{new Release_2024_1()};

            var ioService = new IOService();
            var updateValidationService = new UpdateValidationService();
            var backupService = new BackupService(ioService);
            var releaseFinder = new ReleaseFinder(releases);
            var configurationService = new ConfigurationService();
            var releaseRunner = new ReleaseRunner(
                new ServiceControllerService(configurationService),
                releaseFinder,
                ioService,
                configurationService,
                backupService,
                updateValidationService
                );

            // Exit codes are 0 for success, 1 for a .NET Framework problem, 2 for a failed ping
            // after install or rollback, 3 for missing admin rights and 99 for anything else; the
            // general Exception handler comes last so the specific ones take precedence.
            try
            {
                string[] releaseNumbers;
                if (args.Length > 0)
                {
                    LogHelper.WriteInfo("Arguments were: " + args[0]);
                    // Only the first argument is read, as a comma-separated list of release
                    // numbers; the parts are not trimmed, so "1, 2" yields " 2", which matches no
                    // release number.
                    releaseNumbers = args[0].Split(',');
                }
                else
                {
                    LogHelper.WriteInfo("No arguments were provided. Running all releases.");
                    // With no arguments every known release runs, in Number order.
                    releaseNumbers = releases.OrderBy(r => r.Number).Select(r => r.Number).ToArray();
                }

               
                releaseRunner.Run(releaseNumbers);
            }
            catch(DorvafenPingException exception)
            {
                LogHelper.WriteException(exception, "Updater couldn't Ping updated service.");
                LogHelper.WriteInfo("Updater exiting with code 2");
                return 2;
            }
            catch(UserNotAdminException exception)
            {
                LogHelper.WriteException(exception, "Updater requires admin privileges.");
                LogHelper.WriteInfo("Updater exiting with code 3");
                return 3;
            }
            catch(Exception exception) when (exception is NetFrameworkInstallationException || exception is NetFrameworkVersionNotRightException)
            {
                // Both framework exception types share exit code 1 through the when filter.
                LogHelper.WriteException(exception, $"Updater could not find or update .Net Framework 4.7.2 or higher. Please install manually.");
                LogHelper.WriteInfo("Updater exiting with code 1");
                return 1;
            }
            catch (Exception exception)
            {
                LogHelper.WriteException(exception, $"Updater failed with message: {exception.Message}");
                LogHelper.WriteInfo("Updater exiting with code 99");
                return 99;
            }

            // Reached only when every selected release installed and passed its ping.
            LogHelper.WriteInfo("Finished ... ");
            LogHelper.WriteInfo("Updater exiting with code 0");
            return 0;
        }
    }
}
