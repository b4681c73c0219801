/*
 * Reads the .NET Framework 4.x release number from the machine registry, maps it to a version
 * string and reports whether that string is 4.7.2. Any release number at or above the 4.7.2
 * threshold maps to 4.7.2, so later frameworks also count as installed.
 */
using System;
using Microsoft.Win32;

namespace PrineRel.Helpers
{
    public class DotNetVersionHelper
    {
        /// <summary>
        /// Returns false instead of throwing when the key or value is missing or below the lowest
        /// threshold, after logging the error.
        /// </summary>
        public static bool IsDotNetFramework_4_7_2_Installed()
        {
            try
            {
                var currentVersion = GetDotNetFrameworkVersion();

                var isInstalled = "4.7.2".Equals(currentVersion, StringComparison.InvariantCultureIgnoreCase);

                if (isInstalled)
                {
                    LogHelper.WriteInfo(".NET Framework Version 4.7.2 or later is detected. Skipping install.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteException(ex, $"Failed to detect installed .Net version. Error: {ex.Message}");
            }

            return false;
        }

        public static string GetDotNetFrameworkVersion()
        {
            // Reads the Release value under the v4 Full setup key; a missing key or value throws,
            // and so does a non-integer value at the int cast.
            using (var ndpKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    return CheckFor45PlusVersion((int)ndpKey.GetValue("Release"));
                }

                throw new Exception(".NET Framework Version 4.5 or later is not detected.");
            }
        }

        /// <summary>
        /// Thresholds are checked from highest to lowest, so the first match is the highest version
        /// reached: 461310 fails the 461808 test, passes 461308 and gives 4.7.1, while anything
        /// below 378389 throws.
        /// </summary>
        private static string CheckFor45PlusVersion(int releaseKey)
        {
            if (releaseKey >= 461808)
                return "4.7.2";
            if (releaseKey >= 461308)
                return "4.7.1";
            if (releaseKey >= 460798)
                return "4.7";
            if (releaseKey >= 394802)
                return "4.6.2";
            if (releaseKey >= 394254)
                return "4.6.1";
            if (releaseKey >= 393295)
                return "4.6";
            if (releaseKey >= 379893)
                return "4.5.2";
            if (releaseKey >= 378675)
                return "4.5.1";
            if (releaseKey >= 378389)
                return "4.5";

            throw new Exception(
                $"No 4.5 or later version detected");
        }
    }
}
