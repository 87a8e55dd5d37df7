using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Sync;
using System;

namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// Defines the file upload status. In combination of Jobresult, defines the success state of a file upload job
    /// </summary>
    public class UploadResult
    {  
        public FileUploadStatus FileUploadStatus { get; set; }

        public Boolean Error { get; set; }

        public string ErrorMessage { get; set; }

        public Object Message { get; set; }

        public UploadResult()
        {
        }     

        public MessageResult GetMessageResult()
        {
            return MessageResult.GetMessageResult(Message);
        }

        /// <summary>
        /// Statuses ordered up to Success count as success, so the enum order of
        /// FileUploadStatus matters.
        /// </summary>
        public bool IsSuccessful
        {
            get { return !this.Error && String.IsNullOrEmpty(this.ErrorMessage) && this.FileUploadStatus <= FileUploadStatus.Success; }
            // EMPTY SETTER - so that Json parsers don't fail when attempting to parse the result of this method
            set { }
        }
    }
}
