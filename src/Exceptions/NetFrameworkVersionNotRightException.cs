/*
 * Signals that the installed .NET Framework is too old; Program maps it to exit code 1, and
 * ReleaseRunner lets it pass without rolling back.
 */
using System;
namespace WelsaVik.Exceptions
{
    class NetFrameworkVersionNotRightException : Exception
    {
        public NetFrameworkVersionNotRightException()
        {
        }

        public NetFrameworkVersionNotRightException(string msg) : base(msg)
        {
        }

        public NetFrameworkVersionNotRightException(string msg, Exception innerException) : base(msg, innerException)
        {
        }
    }
}
