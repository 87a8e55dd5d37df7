/*
 * Lists, adds and edits the notes of one activity, identified by the service order code and
 * activity line number of the assignment passed to Initialize. Initialize must be called before
 * any other member. After each insert or update the class publishes an event on the event bus and
 * then calls Refresh, which rebuilds Notes from the database.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.ViewModels;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// The notes of an activity (not its diagnosis notes): new ones are added, and the user's own
    /// are edited; each change goes to LN with the activity's service order.
    /// </summary>
    public class ActivityNotesViewModel : NotesViewModel
    {
        /// <summary>
        /// Null until Initialize runs, and Refresh, Insert and Update all dereference it.
        /// </summary>
        private AssignmentModel _assignment;

        public void Initialize(AssignmentModel assignment)
        {
            _assignment = assignment;
            Initialize(CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId);
        }

        public override void Refresh()
        {
            Notes = new ObservableCollection<NoteViewModel>(ActivityNoteModel.GetNotes(CommonAppCore.DataConnection, _assignment.ServiceOrderCode, _assignment.ActivityLineNumber)
                .Select(note => new NoteViewModel { Note = note }));
        }

        public override void Insert(string text, bool isExternalNote)
        {
            // The fourth argument is false for every note added here, and only isExternalNote
            // varies.
            ActivityNoteModel.Insert(new ActivityNoteInsertInfo(_assignment.ServiceOrderCode, _assignment.ActivityLineNumber, text, false, isExternalNote));
            CommonAppCore.EventBus.Publish(new AddedNote(this, "ServiceOrder", _assignment.ServiceOrderCode, _assignment.ActivityLineNumber));
            Refresh();
        }

        public override void Update(NoteViewModel noteViewModel, string text, bool isExternalNote)
        {
            // The cast expects a note loaded by Refresh as an ActivityNoteModel, and any other
            // note type throws InvalidCastException.
            var note = (ActivityNoteModel)noteViewModel.Note;
            note.Update(note.Pk, text, isExternalNote);
            CommonAppCore.EventBus.Publish(new UpdatedNote(this, NoteBusinessObjectInfo.GetNoteBusinessObjectOfActivty("ServiceOrder", _assignment)));
            Refresh();
        }
    }
}
