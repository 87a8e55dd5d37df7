/*
 * Logical And or Or that joins field conditions.
 */
namespace Dorveren.MobileX.Common.Sync
{
    public enum FieldOperator
    {
        And,
        Or
    }
}
