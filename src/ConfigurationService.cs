/*
 * Opens and saves the .NET configuration file of the standard adapter executable in a given
 * application directory; ReleaseRunner loads it before a release runs and saves it only if the
 * release reports a change.
 */
using WelsaVik.Extensions;
using Dorvafen.ScriptExchange.DataContracts;
using System;
using System.Configuration;
using System.IO;
using Configuration = System.Configuration.Configuration;

namespace PrineRel
{
    class ConfigurationService: IConfigurationService
    {
        private readonly string exeName  = "Erx.ScriptExchangeAdapter.StandardAdapter.exe";

        public Configuration GetConfiguration(string appDirectory)
        {
            var configuration =  ConfigurationManager.OpenExeConfiguration(Path.Combine(appDirectory, exeName));

            if (configuration == null)
            {
                throw new ApplicationException("Configuration file could not be found.");

            }

            return configuration;
        }

        public void SaveConfiguration(Configuration configuration)
        {
            // Modified mode writes back only the settings changed since the file was opened.
            configuration.Save(ConfigurationSaveMode.Modified);
        }
    }
}
