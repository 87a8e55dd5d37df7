/*
 * Comparison operators for sync filters, from Like to GreaterOrEqual.
 */
namespace Dorveren.MobileX.Common.Sync
{
    public enum ComparerOperator
    {
        Like,
        Equal,
        NotEqual,
        Less,
        LessOrEqual,
        Greater,
        GreaterOrEqual
    }
}
