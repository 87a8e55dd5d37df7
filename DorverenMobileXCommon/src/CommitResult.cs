/*
 * Base outcome of a commit, carrying its key, id, validation result and processed-record count;
 * subclasses define IsSuccessful.
 */
namespace Dorveren.MobileX.Common
{
    public abstract class CommitResult
    {
        private string _pk;
        public string Pk { get => _pk; set => _pk = value; }
        public int Id { get; set; }
        
        private ValidationResult _validationResult;
        public ValidationResult ValidationResult { get => _validationResult; set => _validationResult = value; }

        /// <summary>
        /// Abstract, so each subclass decides how success is stored.
        /// </summary>
        public abstract bool IsSuccessful { get; set; }
        public int ProcessedRecords { get; set; }
    }
}
