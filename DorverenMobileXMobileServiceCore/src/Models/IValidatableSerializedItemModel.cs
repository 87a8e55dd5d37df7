/*
 * Declares the item code, serial number, description and lock flag a serialized item exposes for
 * validation.
 */
using Dorveren.MobileX.Common;

namespace Dorveren.MobileX.MobileService.Core.Models
{
    public interface IValidatableSerializedItemModel : IValidatableModel
    {
        string ItemCode { get; set; }
        string SerialNumber { get; set; }
        string Description { get; set; }
        bool HasLock { get; set; }
    }
}
