/*
 * Base list view model for notes. Initialize stores the current user's code and calls Refresh;
 * Refresh, Update and Insert are empty virtual members that subclasses override to load and change
 * notes. Editing is allowed unless the selected note was created by another user.
 */
namespace Dorveren.MobileX.Common.ViewModels
{
    using System.Collections.ObjectModel;

    public class NotesViewModel : ListViewModel
    {
        private string _Title;
        private NoteViewModel _SelectedNote;

        public NotesViewModel()
            : base()
        {
        }

        #region Public methods
        public void Initialize(string currentUserCode)
        {
            this.CurrentUserCode = currentUserCode;

            this.Refresh();
        }

        public virtual void Refresh()
        {
        }

        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion

        #region Properties
        public string Title
        {
            get
            {
                return _Title;
            }

            set
            {
                // Raises the change notification only when the value differs; assigning null
                // always raises it.
                if (value == null ||
                    !value.Equals(_Title))
                {
                    this._Title = value;
                    this.RaisePropertyChanged("Title");
                }
            }
        }

        public string CurrentUserCode
        {
            get
            {
                return this.GetValue<string>(() => this.CurrentUserCode);
            }

            set
            {
                this.SetValue(() => this.CurrentUserCode, value);
            }
        }

        public ObservableCollection<NoteViewModel> Notes
        {
            get
            {
                return this.GetValue<ObservableCollection<NoteViewModel>>(() => this.Notes);
            }

            set
            {
                this.SetValue(() => this.Notes, value);
            }
        }

        /// <summary>
        /// Reads the feature flag on every access.
        /// </summary>
        public bool IsExternalNoteApplicable => FeatureActive.Instance.IsActive("ExternalNotes");

        public NoteViewModel SelectedNote
        {
            get
            {
                return _SelectedNote;
            }

            set
            {
                // Changing the selection also notifies IsNoteEditable, because that value depends
                // on the selected note.
                if (value == null ||
                    !value.Equals(_SelectedNote))
                {
                    _SelectedNote = value;
                    this.RaisePropertyChanged("SelectedNote");
                    this.RaisePropertyChanged("IsNoteEditable");
                }
            }
        }

        /// <summary>
        /// True when no note is selected. Example: a selected note created by another user, while
        /// the current user is someone else, gives false.
        /// </summary>
        public bool IsNoteEditable
        {
            get
            {
                bool isNoteEditable = true;

                if (this.SelectedNote != null && this.SelectedNote.Note.CreatedByCode != this.CurrentUserCode)
                {
                    isNoteEditable = false;
                }

                return isNoteEditable;
            }

            // Ignores the assigned value and only raises a change notification for
            // IsUpdatingSelectedNoteAllowed.
            set
            {
                this.RaisePropertyChanged("IsUpdatingSelectedNoteAllowed");
            }
        }
        #endregion

        #region Interaction methods
        public virtual void Update(NoteViewModel noteViewModel, string text, bool isExternalNote)
        {
        }

        public virtual void Insert(string text, bool isExternalNote)
        {
        }
        #endregion
    }
}
