/*
 * Sync direction: UpDown or Up only.
 */
namespace Dorveren.MobileX.Common.Sync
{
    public enum Direction
    {
        UpDown,
        Up
    }
}
