/*
 * Submits diagnosis notes and checks whether any can be submitted, delegating both to the shared
 * Note entity.
 */
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class DiagnosesNoteModel : Model
    {
        /// <summary>
        /// Posts the Notes for registered asset diagnoses.
        /// </summary>
        public static void Submit(IDataConnection connection, object entity = null)
        {
            // Each note is identified through its activity, with the line reference parsed by
            // int.Parse, which throws on a non-numeric value.
            Common.Entities.Note.Submit(connection, entity, (con, note) => Activity.GetReadableIdentifier(con, note.BusinessObject, int.Parse(note.BusinessObjectLineReference)));
        }

        public static bool SubmitExists(IDataConnection connection)
        {
            return Common.Entities.Note.SubmitExists(connection);
        }
    }
}
