/*
 * Pairs an entity name with a UUID string; the constructor takes the entity name first.
 */
using System;

namespace Dorveren.MobileX.MobileService.Core.helpers
{
    public class ImageUUID
    {
        public String UUID { get; set; }
        public String EntityName { get; set; }

        public ImageUUID(String entityName, String uuid)
        {
            UUID = uuid;
            EntityName = entityName;
        }
    }
}
