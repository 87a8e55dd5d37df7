using Dorveren.LN.WebClient.Bde;
using Dorveren.MobileX.Common.Lib;
using System;
using System.Text;


namespace Dorveren.MobileX.Common.LnConnection
{
    public class LnBdeResponseData<T>
    {
        public LnBdeResponseData()
        {
            ConnectionResult = new LnWebConnectionResult();
            DiscardResponseData = true;
        }

        public bool IsSuccess
        {
            get {
                var successStatus = (ConnectionResult != null && ConnectionResult.IsSuccess) // #MX-4818 Ln middle layerconnection
                    && (QueryResponse != null && QueryResponse.IsSuccess);
                // When data is kept, an empty RawXml counts as a failure even if the connection
                // and the query both report success.
                if (!DiscardResponseData && string.IsNullOrEmpty(RawXml))
                {
                    successStatus = false;
                }
                return successStatus;
            }
        }

        public LnWebConnectionResult ConnectionResult { get; set; }
        public BDEResponseData<T> QueryResponse { get; set; }

        /// <summary>
        /// Discards "QueryRepsonse.Data" returned by method CallForwardXml.<br/>
        /// Data is automatically deserialized to a native object. This property allows to control if Data should be discarded.<br/>
        /// By default all Data is discarded since in all circumstances required data can be found in QueryResponseXml.<br/>
        /// Till codebase is refactored to use QueryResponseXml from BDE this property needs to be TRUE
        /// </summary>
        public bool DiscardResponseData { get; set; }

        /// <summary>
        /// Returns xml part that holds list property and items in element, to be work solely on instead of full xml. 
        /// If 'DiscardResponseData' is false 'RawXml' is automatically calculated and is available. If 'DiscardResponseData' is true RawXml needs to be set by developer.
        /// </summary>
        public string RawXml { get; set; }

        /// <summary>
        /// Handles bde response failure and show the mandatory error dialog.
        /// </summary>
        public void ShowStandardBdeResponseFailure(object sender, string requestedObjectsLabel)
        {
            var messageResult = GetMessageResult();

            if (messageResult != null)
            {
                if (QueryResponse != null && QueryResponse.ErrorResult != null)
                {
                    // A query error shows its message as detail under a "failed to load" title,
                    // with default dialog options.
                    CommonAppCore.EventBus.Publish(new ShowMessage(sender, MessageResult.GetFailedToLoadMessage(requestedObjectsLabel), null, messageResult.Message, null, null, ShowMessage.Type.Error, null));
                }
                else
                {
                    var dialogOptions = new MessageReplyOptions();
                    // A connection failure gets an explicit OK option labelled from the
                    // dictionary, which shows the key itself when the label is missing.
                    dialogOptions.Options.Add(new MessageReplyOption(CommonAppCore.LabelDictionary["OK"].LabelText, OptionType.Ok, null, null, true)); //#MX-3766
                    CommonAppCore.EventBus.Publish(new ShowMessage(sender, messageResult.Message + Environment.NewLine + messageResult.InnerMessage, MessageResult.GetFailedToLoadMessage(requestedObjectsLabel), null, null, null, ShowMessage.Type.Error, dialogOptions));
                }
            }

        }

        /// <summary>
        /// Handles bde request error result without showing any dialog.
        /// </summary>
        /// <returns>Returns MessageResult.</returns>
        public object GetBdeResponseFailureMessage()
        {
            return GetMessageResult();
        }

        /// <summary>
        /// Log bde response failure 
        /// </summary>
        /// <returns>Returns MessageResult.</returns>
        public object LogBdeResponseFailure()
        {
            var messageResult = GetMessageResult();
            LogBdeResponseFailure(messageResult);
            return messageResult;
        }
        private void LogBdeResponseFailure(MessageResult messageResult)
        {
            if (messageResult != null)
            {
                var logText = new StringBuilder();
                logText.Append(messageResult.Message).AppendLine().Append(messageResult.InnerMessage);
                Logger.Error(logText.ToString());
            }
        }

        /// <summary>
        /// Gets the bde failure message.
        /// </summary>
        /// <returns>Returns MessageResult.</returns>
        private MessageResult GetMessageResult()
        {
            MessageResult messageResult = null;
            if (!IsSuccess)
            {
                // If IsSuccess is false only because RawXml is empty, neither branch applies and
                // null is returned, so no dialog is shown and nothing is logged.
                if (QueryResponse != null && !QueryResponse.IsSuccess && QueryResponse.ErrorResult != null)
                {
                    messageResult = MessageResult.GetMessageResult(QueryResponse.ErrorResult, true);
                }
                else if (!ConnectionResult.IsSuccess)
                {
                    messageResult = MessageResult.GetMessageResult(ConnectionResult.Message, true);
                }
            }
            return messageResult;
        }
    }
}
