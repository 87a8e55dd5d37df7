namespace Dorveren.MobileX.Common
{
    /// <summary>
    /// Id is nullable, so it can stay unset before a row is stored.
    /// </summary>
    public interface IEntity
    {
        int? Id { get; set; }
    }
}
