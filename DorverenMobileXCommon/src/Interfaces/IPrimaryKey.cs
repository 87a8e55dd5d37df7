/*
 * Gives a model a settable string primary key.
 */
namespace Dorveren.MobileX.Common.Interfaces
{
    public interface IPrimaryKey
    {
        string Pk { get; set; }
    }
}
