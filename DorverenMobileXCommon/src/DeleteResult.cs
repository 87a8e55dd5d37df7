
/*
 * Extends CommitResult with a delete state that starts as NotDeleted; IsSuccessful is true only
 * when that state is Deleted, and setting IsSuccessful does nothing.
 */
namespace Dorveren.MobileX.Common
{
    public class DeleteResult : CommitResult
    {
        public DeleteResult()
            : base()
        {
            DeleteState = Common.DeleteState.NotDeleted;
        }

        public DeleteResult(DeleteState deleteState)
            : this()
        {
            this.DeleteState = deleteState;
        }

        public DeleteState DeleteState { get; set; }        

        public override bool IsSuccessful { get => (DeleteState == DeleteState.Deleted); set { } }

    }
}
