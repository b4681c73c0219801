/*
 * Wraps one log4net logger named AdapterLogger in static methods, so every caller writes to the
 * same logger. Configure loads the log4net settings from the application's XML configuration, and
 * messages written before it runs do not reach the configured appenders.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;

namespace PrineRel.Helpers
{
    public class LogHelper
    {
        private static readonly ILog _adapterLog = LogManager.GetLogger("AdapterLogger");

        public static void Configure()
        {
            XmlConfigurator.Configure();
        }

        public static void WriteInfo(string msg)
        {
            _adapterLog.Info(msg);
        }

        public static void WriteError(string msg)
        {
            _adapterLog.Error(msg);
        }

        public static void WriteWarning(string msg)
        {
            _adapterLog.Warn(msg);
        }

        public static void WriteException(Exception ex)
        {
            _adapterLog.Error(ex.Message, ex);
        }

        public static void WriteException(Exception ex, string extraInfo)
        {
            _adapterLog.Error(extraInfo, ex);
        }

        /// <summary>
        /// Produces text such as "Installing .Net - InstallDotNetFramework_4_7_2 in:
        /// 00:02:05.1234567", using TimeSpan's default format.
        /// </summary>
        public static void WriteTiming(string operation, string subject, TimeSpan ts)
        {
            _adapterLog.Info($"{operation} - {subject} in: {ts}");
        }

        /// <summary>
        /// Writes the content straight to the given file, replacing any existing file, without
        /// going through the logger.
        /// </summary>
        public static void LogIncomingMessage(string content, string fullFilename)
        {
            using (var stream = new StreamWriter(fullFilename))
            {
                stream.Write(content);
            }
        }
    }
}
