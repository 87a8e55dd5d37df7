/*
 * Holds the outcome of a location call as a connection result plus a nullable integer reply.
 * Success needs a good connection and a reply of zero or more. A failure message is built from the
 * connection message, and LogLocnResponseFailure logs and returns it.
 */
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.LnConnection
{
    public class LnLocnResponse
    {
        public LnLocnResponse()
        {
            ConnectionResult = new LnWebConnectionResult();
        }

        public bool IsSuccess
        {
            get
            {
                return
                    ConnectionResult != null && ConnectionResult.IsSuccess && // #MX-4818 Ln middle layer connection
                    this.LocnResponse != null && this.LocnResponse >= 0;
            }
        }
        
        public LnWebConnectionResult ConnectionResult { get; set; }
        public int? LocnResponse { get; set; }

        /// <summary>
        /// Handles bde request error result.
        /// </summary>
        /// <returns>Returns MessageResult.</returns>
        public object LogLocnResponseFailure()
        {
            var messageResult = GetMessageResult();
            LogLocnResponseFailure(messageResult);
            return messageResult;
        }

        private void LogLocnResponseFailure(MessageResult messageResult)
        {
            if (messageResult != null)
            {
                Logger.Error(messageResult.Message + " - " + messageResult.InnerMessage);
            }
        }

        /// <summary>
        /// Gets the failure message.
        /// </summary>
        /// <returns>Returns MessageResult.</returns>
        public MessageResult GetMessageResult()
        {
            MessageResult messageResult = null;
            if (!IsSuccess)
            {
                // A message is built only for a missing reply; a reply of -1, or a failed
                // connection with reply 5, leaves the result null, so nothing is logged.
                if (LocnResponse == null)
                {
                    // ConnectionResult may have been set to null, hence the null-conditional
                    // access.
                    messageResult = MessageResult.GetMessageResult(ConnectionResult?.Message, true);
                }

            }
            return messageResult;
        }
    }
}
