/*
 * Contract that runs a named method of a named BDE on a request stream and asynchronously returns
 * a BDEResponse.
 */
using Dorveren.LN.WebClient.Bde;
using System.IO;
using System.Threading.Tasks;

namespace Dorveren.LN.WebClient{
    public interface IBDEProvider {
        Task<BDEResponse> ExecuteBDEAsync(string bdeName, string bdeMethod, Stream requestStream);
    }
}
