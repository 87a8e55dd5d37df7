/*
 * Five states a local-remote key record can hold; Created is zero.
 */
namespace Dorveren.MobileX.Common.Entities
{
    public enum LocalRemoteKeyState
    {
        Created,
        Used,
        Completed,
        Error,
        KeepLocal
    }
}
