/*
 * Defines an exception type with the usual three constructors: none, a message, or a message with
 * an inner exception.
 */
using System;

namespace PrineRel.Exceptions
{
    internal class DorvafenPingException : Exception
    {
        public DorvafenPingException()
        {

        }

        public DorvafenPingException(string msg)
            : base(msg)
        {
        }

        public DorvafenPingException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
}
