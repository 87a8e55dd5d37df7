/*
 * Exception for a failed query that keeps the query text and prefixes the inner exception's
 * message with a hint about its formatting.
 */
using System;

namespace Dorveren.MobileX.Common.Sync
{
    public class SyncException : Exception
    {
        public string Query { get; private set; }

        public SyncException(string query, Exception inner) : base("Query is probably not formatted in the right way. " + inner.Message, inner)
        {
            Query = query;
        }
    }
}
