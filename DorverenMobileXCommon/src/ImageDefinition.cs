using System.Collections.Generic;
using System.Linq;

namespace Dorveren.MobileX.Common
{
#pragma warning disable CA1819 // Properties should not return arrays
#pragma warning disable CA2225 // Operator overloads have named alternates


    /// <summary>
    ///     Image definition class, used to manage images.
    /// </summary>
    public class ImageDefinition
	{
        #region Constructors

        public ImageDefinition()
        {
            ImageStandardUUIds = new List<string>();
        }

        /// <summary>
        ///		Constructor for the image definition class.
        /// </summary>
        /// <param name="entity">Entity name.</param>
        /// <param name="imageStandardUUIds">Image Standard UUIds.</param>
        public ImageDefinition(string entity, params string[] imageStandardUUIds) 
            : this()
		{
			// Defaults to the images path of the shared FileSystem, so FileSystem.Initialize must
			// have been called before this constructor runs.
			this.ImagesPath = FileSystem.Current.ImagesPath;
            this.Entity = entity;
            this.ImageStandardUUIds = imageStandardUUIds.ToList();

			// The first id becomes the primary one; with no ids the primary id stays null.
			if (imageStandardUUIds.Count() > 0)
            {
				this.ImageStandardUUId = imageStandardUUIds[0];
            }
		}

        /// <summary>
        /// Copies only the lookup fields; the result fields (FullFileName, IsOnFileSystem and the
        /// like) start cleared, and only the primary id goes into the list.
        /// </summary>
        public ImageDefinition(ImageDefinition imageDefinition)
            :this()
		{
			// A null source gives an empty definition instead of throwing.
			if (imageDefinition != null)
			{
				this.Entity = imageDefinition.Entity;
                this.ImagesPath = imageDefinition.ImagesPath;
                this.ImageStandardUUId = imageDefinition.ImageStandardUUId;
                this.ImageStandardUUIds.Add(imageDefinition.ImageStandardUUId);
            }
		}

        #endregion

        #region Public properties

        /// <summary>
        ///     Gets and Sets Entity info.
        /// </summary>
        public string Entity { get; set; }

        /// <summary>
        ///     Gets and Sets the images path.
        /// </summary>
        public string ImagesPath { get; set; }

        /// <summary>
        ///     Gets and Sets the primary ImageStandardUUId.
        /// </summary>
		public string ImageStandardUUId { get; set; }

        /// <summary>
        ///     Gets and Sets the list of ImageStandardUUId.
        /// </summary>
        public List<string> ImageStandardUUIds { get; set; }

		/// <summary>
		///     Gets and Sets the full image file name.
		/// </summary>
		public string FullFileName { get; set; }

		/// <summary>
		///     Gets and Sets a flag if the file exists on the file system.
		/// </summary>
		public bool IsOnFileSystem { get; set; }

        /// <summary>
        ///     Gets and Sets a flag if an alternative size of the image was used.
        /// </summary>
        public bool IsAlternativeSizeUsed { get; set; }

        /// <summary>
        ///     Gets and Sets a alternative size of the image was used.
        /// </summary>
        public SizeInt AlternativeSize { get; set; }

		#endregion
	}
}
