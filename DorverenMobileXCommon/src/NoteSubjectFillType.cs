/*
 * Ways a note subject is filled; Subject is the zero default.
 */
namespace Dorveren.MobileX.Common
{
    public enum NoteSubjectFillType
    {
        Subject,
        Text,
        PrefixAndText,
        None,
        Virtual,
        Accessory,
        Diagnosis
    }
}
