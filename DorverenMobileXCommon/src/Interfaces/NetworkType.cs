/*
 * Kind of data connection, or NotConnected when there is none.
 */
namespace Dorveren.MobileX.Common.Interfaces
{
    public enum NetworkType
    {
        Mobile,
        WifiOrEthernet,
        NotConnected
    }
}
