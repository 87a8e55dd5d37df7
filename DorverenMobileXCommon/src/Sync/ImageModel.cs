/*
 * Holds an image reference for an entity: its entity name, two image UUIDs and last modification
 * date, with no logic.
 */
using Dorveren.MobileX.Common.Sync;
using System;

namespace Dorveren.MobileX.Common.Sync
{
    public class ImageModel : Model
    {
        public string Entity { get; set; }
        public string ImageUUId { get; set; }
        public string ImageStandardUUId { get; set; }
        public DateTime? ImageLastModificationDate { get; set; }
    }
}
