/*
 * Contract that sends a request stream and asynchronously returns a result stream.
 */
using System.IO;
using System.Threading.Tasks;

namespace Dorveren.LN.WebClient {
	public interface IDLLProvider
	{
		Task<Stream> ExecuteDLLAsync(Stream requestStream);
	}
}
