/*
 * Defines an exception type with three constructors: none, a message, or a message with an inner
 * exception.
 */
using System;

namespace PrineRel.Exceptions
{
    internal class UserNotAdminException : Exception
    {
        public UserNotAdminException()
        {

        }

        public UserNotAdminException(string msg)
            : base(msg)
        {
        }

        public UserNotAdminException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
}
