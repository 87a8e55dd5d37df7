/*
 * Describes a batch of changes for synchronization: a time window, an initial-load flag and the
 * list of changed objects. These are read by XML serialization, and BdeName is set in code.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dorveren.MobileX.Common.Entities
{
    public class LatestChangesLog
    {
        #region Constructors

        public LatestChangesLog()
        {
            // Starts with an empty list, so SyncObjects is not null unless a caller assigns null.
            SyncObjects = new List<SyncObject>();
        }

        #endregion
        #region Properties

        [XmlIgnore]
        public String BdeName { get; set; }

        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public Boolean? InitialLoad { get; set; }
        /// <summary>
        /// XmlElement with no wrapper means each entry appears as a repeated Object element
        /// directly under the log.
        /// </summary>
        [XmlElement("Object")]
        public List<SyncObject> SyncObjects { get; set; }

        public Boolean GetInitialLoad()
        {
            // Treats a missing InitialLoad as false.
            return (InitialLoad.GetValueOrDefault());
        }
        #endregion
    }
}
