/*
 * Exposes a PropertyBag with whole-object and per-property dirty checks plus the EntityState.
 */
namespace Dorveren.MobileX.Common
{
    public interface IPropertyBagContainer
    {
        PropertyBag PropertyBag { get; }

        bool IsDirty();

        bool IsDirty(string propertyName);

        Property Property(string propertyName);

        EntityState EntityState { get; }
    }
}
