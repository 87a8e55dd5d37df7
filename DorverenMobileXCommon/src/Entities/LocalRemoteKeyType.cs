/*
 * Kind of key value: Integer, Guid or Code.
 */
namespace Dorveren.MobileX.Common.Entities
{
    public enum LocalRemoteKeyType
    {
        Integer,
        Guid,
        Code
    }
}
