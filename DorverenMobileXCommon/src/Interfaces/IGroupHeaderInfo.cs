/*
 * Lets a grouped item hide its group header.
 */
namespace Dorveren.MobileX.Common.Interfaces
{
    public interface IGroupHeaderInfo
    {
        bool HideHeader { get; set; }
    }
}
