/*
 * Exception type whose three constructors pass any message and inner exception straight to
 * System.Exception.
 */
using System;

namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// No access modifier is given, so this type is internal to its assembly.
    /// </summary>
    class SyncCancelledByUserException : Exception
    {
        public SyncCancelledByUserException()
        {
        }

        public SyncCancelledByUserException(string message) : base(message)
        {
        }

        public SyncCancelledByUserException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
