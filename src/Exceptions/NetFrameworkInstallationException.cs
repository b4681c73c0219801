/*
 * Exception raised by Release_2024_1 when the bundled .NET installer is missing or fails, usually
 * wrapping the underlying cause.
 */
using System;

namespace PrineRel.Exceptions
{
    internal class NetFrameworkInstallationException : Exception
    {
        public NetFrameworkInstallationException()
        {

        }

        public NetFrameworkInstallationException(string msg)
            : base(msg)
        {
        }

        public NetFrameworkInstallationException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
}
