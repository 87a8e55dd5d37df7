/*
 * Defines an exception type with the three standard constructors, passing any message and inner
 * exception straight to Exception.
 */
using System;

namespace Dorveren.MobileX.Common
{
    public class AppCloseException : Exception
    {
        public AppCloseException()
        {
        }

        public AppCloseException(string message) : base(message)
        {
        }

        public AppCloseException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
