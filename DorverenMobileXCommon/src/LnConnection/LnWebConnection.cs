/*
 * Abstract base with a protected constructor; only derived types can be instantiated.
 */
namespace Dorveren.MobileX.Common.LnConnection
{
    public abstract class LnWebConnection
    {
        protected LnWebConnection() { }
    }
}
