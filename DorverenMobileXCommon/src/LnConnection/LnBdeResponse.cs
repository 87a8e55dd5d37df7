/*
 * Pairs the transport result of a BDE call with its query response, and turns a failure of either
 * into a MessageResult that can be logged. IsSuccess needs both parts to succeed. GetMessageResult
 * returns null on success and otherwise prefers the query's error result over the connection
 * message; LogBdeResponseFailure logs and returns that same value.
 */
using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.LnConnection
{
    public class LnBdeResponse
    {
        public LnBdeResponse()
        {
            // Starts non-null so IsSuccess and GetMessageResult can read it before a caller
            // assigns a real result.
            ConnectionResult = new LnWebConnectionResult();
        }

        public bool IsSuccess
        {
            get {
                return (ConnectionResult != null && ConnectionResult.IsSuccess) 
                    && (QueryResponse != null && QueryResponse.IsSuccess);
            }
        }

        public LnWebConnectionResult ConnectionResult { get; set; }
        public BDEResponse QueryResponse { get; set; }

        /// <summary>
        /// Handles bde request error result.
        /// </summary>
        /// <returns>Returns MessageResult.</returns>
        public object LogBdeResponseFailure()
        {
            var messageResult = GetMessageResult();
            // Nothing is logged when the response succeeded, and the caller then receives null.
            LogBdeResponseFailure(messageResult);
            return messageResult;
        }

        private void LogBdeResponseFailure(MessageResult messageResult)
        {
            if (messageResult != null)
            {
                Logger.Error(messageResult.Message + " - " + messageResult.InnerMessage);
            }
        }

        /// <summary>
        /// Gets the bde failure message.
        /// </summary>
        /// <param name="allMessages">if set to <c>true</c> [all messages].</param>
        /// <returns>Returns MessageResult.</returns>
        public MessageResult GetMessageResult(bool allMessages = true)
        {
            MessageResult messageResult = null;
            if (!IsSuccess)
            {
                if (QueryResponse != null && QueryResponse.ErrorResult != null)
                {
                    messageResult = MessageResult.GetMessageResult(QueryResponse.ErrorResult, allMessages);
                }
                else if (ConnectionResult != null)
                {
                    messageResult = MessageResult.GetMessageResult(ConnectionResult.Message, allMessages);
                }
            }
            return messageResult;
        }
    }
}
