/*
 * Kind of write requested; Default is zero.
 */
namespace Dorveren.MobileX.Common
{
    public enum WriteAction
    {
        Default,
        Insert,
        Update,
        Delete,
        Login,
        Submit
    }
}
