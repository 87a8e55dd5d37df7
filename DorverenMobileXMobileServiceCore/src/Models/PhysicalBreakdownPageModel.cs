/*
 * Serialized item model type that adds no members of its own.
 */
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public class PhysicalBreakdownPageModel : SerializedItemModel
    {
    }
}
