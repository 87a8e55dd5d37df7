namespace Dorveren.MobileX.Common.ViewModels
{
    using Dorveren.MobileX.Common.Interfaces;

    /// <summary>
    /// Wraps a single note for display in the notes list.
    /// </summary>
    public class NoteViewModel : DetailViewModel
    {
        public INoteModel _note;

        public INoteModel Note
        {
            get
            {
                return this.GetValue<INoteModel>(() => this.Note);
            }

            set
            {
                this.SetValue(() => this.Note, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current note was updated by another user.
        /// </summary>
        public virtual bool IsModifiedByOtherUser => (this.Note.CreatedByCode != this.Note.LastModifiedByCode);
    }
}
