/*
 * Plain data holder for an image path and its default and error image filenames.
 */
namespace Dorveren.MobileX.Common
{
	public class LocalImage
	{
		public string ImagePath { get; set; }
		public string ImageStandardUUId { get; set; }
		public string DefaultImageFilename { get; set; }
		public string ErrorImageFilename { get; set; }

		public LocalImage()
		{
		}
	}
}
