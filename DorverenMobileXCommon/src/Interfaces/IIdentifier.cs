/*
 * Nullable integer identifier, the same shape as IEntity.Id.
 */
namespace Dorveren.MobileX.Common.Interfaces
{
    public interface IIdentifier
    {
        int? Id { get; set; }
    }
}
