/*
 * Represents one selectable value of a measurement and loads all values stored for an inspection
 * item's measurement code. ToString returns the description, so anything that displays the model
 * as text shows that description.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
    using Dorveren.MobileX.Common;
    using Dorveren.MobileX.Common.Lib;
    using System.Collections.Generic;

    public class MeasurementValueModel : Model
    {
        public string MeasurementValueDescription
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public int MeasurementValueValue
        {
            get { return GetValue<int>(); }
            set { SetValue(value); }
        }

        public bool Default
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public override string ToString()
        {
            return MeasurementValueDescription;
        }

        internal static List<MeasurementValueModel> GetMeasurementValues(ActivityInspectionItemModel inspection)
        {
            // Default is backtick-quoted because DEFAULT is an SQL keyword. The query has no ORDER
            // BY, so values come back in whatever order the database returns them.
            string sql = @"
SELECT 
  MVL.Description AS MeasurementValueDescription
, MVL.Value AS MeasurementValueValue
, MVL.`Default` AS `Default`

FROM MeasurementValue AS MVL 
WHERE MVL.MeasurementCode = ?
";
            // The inspection must be non-null, since its MeasurementCode is read here. An unknown
            // code yields an empty list.
            return CommonAppCore.DataConnection.Query<MeasurementValueModel>(sql, inspection.MeasurementCode);
        }
    }
}
