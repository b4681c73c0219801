/*
 * Serializable ApplicationException with empty and message constructors, thrown by
 * ConsoleCommandProcessor when a process cannot start.
 */
using System;


namespace PrineRel.Exceptions
{
    [Serializable()]
    public class InstallerException : ApplicationException
    {

        public InstallerException()
        {

        }

        public InstallerException(string msg)
            : base(msg)
        {
        }

    }
}
