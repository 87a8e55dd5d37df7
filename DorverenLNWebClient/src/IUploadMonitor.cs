/*
 * Progress sink that receives an upload's total and its running uploaded amount.
 */
namespace Dorveren.LN.WebClient {
	public interface IUploadMonitor {
		long Maximum { set; }
		long Uploaded { get; set; }
	};
}
