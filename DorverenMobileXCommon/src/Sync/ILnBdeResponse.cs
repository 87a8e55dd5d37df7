/*
 * Lets a result carry a settable LnBdeResponse.
 */
namespace Dorveren.MobileX.Common.Sync
{
    using LN.WebClient;
    using LN.WebClient.Bde;
    using LnConnection;
    
    public interface ILnBdeResponse
    {
        LnBdeResponse LnBdeResponse { get; set; }
    }
}
