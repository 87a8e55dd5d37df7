/*
 * An XML-serializable request, typed MFS_LatestChangesLog in XML, that adds an employee id to the
 * inherited LatestChangesLog fields; GetOrderedMaterials always reads true.
 */
using System;
using System.Xml.Serialization;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.SyncService
{
    [Serializable]
    [XmlType("MFS_LatestChangesLog")]
    public class LatestChangesLogParameters : LatestChangesLog
    {
        public String EmployeeId { get; set; }

        public Boolean GetOrderedMaterials
        {
            get
            {
                // Any value assigned, including one set during deserialization, is discarded.
                return true;
            }
            set
            {
                // exposed with a setter only so it can be serialized
            }
        }
    }
}
