namespace Dorveren.MobileX.Common.Sync
{
    /// <summary>
    /// Definition of image standard and modification date fields for an image UUID property
    /// </summary>
    public class ImageFieldDefinition
    {
        /// <summary>
        /// Gets or sets the image uu identifier field.
        /// </summary>
        /// <value>
        /// The image uu identifier field.
        /// </value>
        public string ImageUUIdField { get; set; }

        /// <summary>
        /// Gets or sets the image standard uu identifier field.
        /// </summary>
        /// <value>
        /// The image standard uu identifier field.
        /// </value>
        public string ImageStandardUUIdField { get; set; }

        /// <summary>
        /// Gets or sets the image modification date field.
        /// </summary>
        /// <value>
        /// The image modification date field.
        /// </value>
        public string ImageModificationDateField { get; set; }
    }
}
