/*
 * How an item identifier is shown: code, description, their combinations, or the part and serial
 * number forms.
 */
namespace Dorveren.MobileX.Common.Lib
{
    public enum ReadableIdentifierType
    {
        Undefined,
        DescriptionDefaultToCode,
        DescriptionAndCode,
        Code,
        CodeAndDescription,
        OraclePartNumber,
        OracleSerialNumber
    }
}
