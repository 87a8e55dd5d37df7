/*
 * Lifecycle of an entity (New, Read or Deleted), defaulting to Undetermined.
 */
namespace Dorveren.MobileX.Common
{
    public enum EntityState
    {
        Undetermined,
        New,
        Read,
        Deleted
    }
}
