/*
 * Why pages changed: initial load, or pages added before or after.
 */
namespace Dorveren.MobileX.Common
{
    public enum PagesChangeAction
    {
        Initial,
        AddedBefore,
        AddedAfter
    }
}
