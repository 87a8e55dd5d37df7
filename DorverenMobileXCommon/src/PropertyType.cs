/*
 * Role of a property: regular, primary key, logical key or auto logical key.
 */
namespace Dorveren.MobileX.Common
{
    public enum PropertyType
    {
        Regular,
        PrimaryKey,
        LogicalKey,
        AutoLogicalKey
    }
}
