/*
 * Minimal disposal contract, separate from System.IDisposable.
 */
namespace Dorveren.MobileX.Common.Interfaces
{
    public interface IDispose
    {
        void Dispose();
    }
}
