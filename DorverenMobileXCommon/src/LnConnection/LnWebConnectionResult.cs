using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Models;
using Serilog;
using System;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common.LnConnection
{
    /// <summary>
    /// This class is used as results object returned when calling StartupOnline or LoginOnline
    /// </summary>
    public class LnWebConnectionResult
    {
        public LnWebConnectionResult()
        {
            // Defaults to true so a result only reports a wrong backend when the connection code
            // explicitly sets this to false.
            HasCorrectBackend = true;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is successful.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is success; otherwise, <c>false</c>.
        /// </value>
        public bool IsSuccess
        {
            get
            {
                // Success needs all three: no message of any kind, no error level, and either no
                // initialize data or initialize data that reports Success. A non-null Message
                // alone makes the result a failure, even when ErrorLevel is None.
                return (Message == null &&
                   (ErrorLevel == LnWebConnectionErrorLevel.None) &&
                   (InitializeDataParameters == null ||
                   InitializeDataParameters.InitializeDataParametersResult == InitializeDataParameters.InitializeDataParametersResultType.Success));
            }
        }

        /// <summary>
        /// Level of the error if there is one
        /// </summary>
        public LnWebConnectionErrorLevel ErrorLevel { set; get; }

        /// <summary>
        /// The initialize data parameters
        /// </summary>
        public InitializeDataParameters InitializeDataParameters { set; get; }

        /// <summary>
        /// The message. Can be of types: String, JSON Object, Exception, MessageResult, or MessageResult[]
        /// </summary>
        public object Message { set; get; }

        /// <summary>
        /// Gets the message result.
        /// </summary>
        /// <returns></returns>
        public MessageResult GetMessageResult()
        {
            // Message can hold several shapes (string, JSON, exception, MessageResult or an
            // array), so the conversion is left to MessageResult.GetMessageResult.
            return MessageResult.GetMessageResult(Message, false);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the referenced has incorrect credentials error
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has incorrect credentials; otherwise, <c>false</c>.
        /// </value>
        public bool HasIncorrectCredentials { set; get; }

        /// <summary>
        /// Gets or sets a value indicating whether the result has the correct base url.
        /// If the base url uri is different from what was provided, in some cases it may not be the same backend.
        /// Gets or sets a value indicating whether this instance has correct backend.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has correct backend; otherwise, <c>false</c>.
        /// </value>
        public bool HasCorrectBackend { set; get; }
    }
}
