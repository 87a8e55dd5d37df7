/*
 * Represents one assignment row in a visit's activity list. Each row combines assignment,
 * activity, service order, serialized item, installation group and lock data loaded by a single
 * SQLite query. Each property reads and writes a named value through the inherited
 * GetValue/SetValue store. The split amount properties let that query fill the LnAmount values one
 * column at a time. ReadAssignments builds and runs the query for either a whole visit or one
 * assignment, and its rows are limited to the service engineer held in AppCore.CompanyPreferences,
 * which must be set before any call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.ComplexTypes;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using SQLite;

namespace Dorveren.MobileX.MobileService.Core.Models
{
  /// <summary>
  /// Rows are built by sqlite-net's Query&lt;T&gt;, which matches each selected column alias to a
  /// property of this type or its base by name, so an alias in the SQL and its property name must
  /// stay in step.
  /// </summary>
  public class VisitActivityListItemModel : AssignmentModel
  {
    // Assignment

    public TimeSpan AssignmentDuration
    {
      // Filled from ASS.AssignmentDuration by ReadAssignments.
      get
      {
        return GetValue<TimeSpan>("AssignmentDuration");
      }
      set
      {
        SetValue("AssignmentDuration", value);
      }
    }

    public int VisitAssignmentLineNumber
    {
      get
      {
        return GetValue<int>("VisitAssignmentLineNumber");
      }
      // Unlike the other setters here, this one stores through SetNewValue, with the value passed
      // before the key; it is filled from VTA.VisitAssignmentLineNumber.
      set
      {
        SetNewValue(value, "VisitAssignmentLineNumber");
      }
    }

    // Activity

    public string ActivityItemDescription
    {
      get
      {
        return GetValue<string>("ActivityItemDescription");
      }
      set
      {
        SetValue("ActivityItemDescription", value);
      }
    }

    public string SerialNumber
    {
      // The activity's own serial number (ACT.SerialNumber); ServiceOrderSerialNumber holds the
      // service order's, and TopItemSerialNumber the serial of the serialized item's top item.
      get
      {
        return GetValue<string>("SerialNumber");
      }
      set
      {
        SetValue("SerialNumber", value);
      }
    }

    public string ItemDescription
    {
      // Description from the Item table for the activity's item code, whereas
      // ActivityItemDescription is the description stored on the activity row itself.
      get
      {
        return GetValue<string>("ItemDescription");
      }
      set
      {
        SetValue("ItemDescription", value);
      }
    }

    public string TopItem
    {
      // Top item fields come from SIM and from the second SerializedItem join (STI), matched on
      // SIM.TopItem and SIM.TopSerialNumber; because both are left joins, these fields stay null
      // when the activity has no serialized item or that item has no top item.
      get
      {
        return GetValue<string>("TopItem");
      }
      set
      {
        SetValue("TopItem", value);
      }
    }

    public string TopItemSerialNumber
    {
      get
      {
        return GetValue<string>("TopItemSerialNumber");
      }
      set
      {
        SetValue("TopItemSerialNumber", value);
      }
    }

    public string TopItemDescription
    {
      get
      {
        return GetValue<string>("TopItemDescription");
      }
      set
      {
        SetValue("TopItemDescription", value);
      }
    }

    public string TopAlternateSerialNumber
    {
      get
      {
        return GetValue<string>("TopAlternateSerialNumber");
      }
      set
      {
        SetValue("TopAlternateSerialNumber", value);
      }
    }

    public string SerializedItemDescription
    {
      // Needs a SerializedItem row matching both ACT.Item and ACT.SerialNumber; it is null when
      // there is none, while ItemDescription needs only the item code.
      get
      {
        return GetValue<string>("SerializedItemDescription");
      }
      set
      {
        SetValue("SerializedItemDescription", value);
      }
    }

    public string AlternateSerialNumber
    {
      get
      {
        return GetValue<string>("AlternateSerialNumber");
      }
      set
      {
        SetValue("AlternateSerialNumber", value);
      }
    }

    // Service order

    public string ServiceOrderItemDescription
    {
      get
      {
        return GetValue<string>("ServiceOrderItemDescription");
      }
      set
      {
        SetValue("ServiceOrderItemDescription", value);
      }
    }

    public string ServiceOrderSerialNumber
    {
      get
      {
        return GetValue<string>("ServiceOrderSerialNumber");
      }
      set
      {
        SetValue("ServiceOrderSerialNumber", value);
      }
    }

    public string InstallationGroup
    {
      get
      {
        return GetValue<string>("InstallationGroup");
      }
      set
      {
        SetValue("InstallationGroup", value);
      }
    }

    public string InstallationGroupDescription
    {
      // Comes through the left join on InstallationGroup, so it is null when the service order's
      // group code has no matching row.
      get
      {
        return GetValue<string>("InstallationGroupDescription");
      }
      set
      {
        SetValue("InstallationGroupDescription", value);
      }
    }

    /// <summary>
    /// String form of the pricing method, stored under the key and column PricingMethod; the enum
    /// property below reads and writes that same key, so both views share one stored value.
    /// </summary>
    [Column("PricingMethod")]
    public string PricingMethodString
    {
      get
      {
        return GetValue<string>("PricingMethod");
      }
      set
      {
        SetValue("PricingMethod", value);
      }
    }

    /// <summary>
    /// [Ignore] keeps sqlite-net from mapping the enum itself. GetEnum and SetEnum convert between
    /// the enum and the string under PricingMethod, and the string property's name is passed as the
    /// third argument.
    /// </summary>
    [Ignore]
    public PricingMethod PricingMethod
    {
      get
      {
        return GetEnum<PricingMethod>("PricingMethod");
      }
      set
      {
        SetEnum<PricingMethod>("PricingMethod", value, "PricingMethodString");
      }
    }

    /// <summary>
    /// Exposes the numeric part of FixedPriceAmount as a flat property, so the query column
    /// ACT.FixedPriceAmountValue can be loaded through this setter.
    /// </summary>
    public double? FixedPriceAmountValue
    {
      get
      {
        return FixedPriceAmount == null ? (double?)null : FixedPriceAmount.Value;
      }
      set
      {
        // The write is skipped only when the incoming value is null and no amount exists yet, so a
        // null column leaves FixedPriceAmount null instead of creating an LnAmount; otherwise a
        // new LnAmount is built from the current one plus the new value.
        if (value.HasValue || FixedPriceAmount != null)
        {
          FixedPriceAmount = new LnAmount(FixedPriceAmount, value);
        }
      }
    }

    public string FixedPriceAmountCurrencyCode
    {
      get
      {
        return FixedPriceAmount == null ? null : FixedPriceAmount.Currency;
      }
      set
      {
        // Passes only the currency next to the current amount, with value and display format given
        // as null; the same null guard applies as for the value.
        if (value != null || FixedPriceAmount != null)
        {
          FixedPriceAmount = new LnAmount(FixedPriceAmount, (double?)null, value, null);
        }
      }
    }

    public string FixedPriceAmountDisplayFormat
    {
      get
      {
        return FixedPriceAmount == null ? null : FixedPriceAmount.DisplayFormat;
      }
      set
      {
        if (value != null || FixedPriceAmount != null)
        {
          FixedPriceAmount = new LnAmount(FixedPriceAmount, (double?)null, null, value);
        }
      }
    }

    /// <summary>
    /// Backing value for the three flat properties above. Each of their setters replaces this
    /// object, so any one non-null column is enough to create an amount when a row is loaded.
    /// </summary>
    public LnAmount FixedPriceAmount
    {
      get
      {
        return GetValue<LnAmount>("FixedPriceAmount");
      }
      set
      {
        SetValue("FixedPriceAmount", value);
      }
    }

    public double? TaxAmountValue
    {
      // Tax counterpart of the fixed price properties, fed by ACT.TaxAmountValue,
      // ACT.TaxAmountCurrencyCode and ACT.TaxAmountDisplayFormat with the same null guard.
      get
      {
        return TaxAmount == null ? (double?)null : TaxAmount.Value;
      }
      set
      {
        if (value.HasValue || TaxAmount != null)
        {
          TaxAmount = new LnAmount(TaxAmount, value);
        }
      }
    }

    public string TaxAmountCurrencyCode
    {
      get
      {
        return TaxAmount == null ? null : TaxAmount.Currency;
      }
      set
      {
        if (value != null || TaxAmount != null)
        {
          TaxAmount = new LnAmount(TaxAmount, (double?)null, value, null);
        }
      }
    }

    public string TaxAmountDisplayFormat
    {
      get
      {
        return TaxAmount == null ? null : TaxAmount.DisplayFormat;
      }
      set
      {
        if (value != null || TaxAmount != null)
        {
          TaxAmount = new LnAmount(TaxAmount, (double?)null, null, value);
        }
      }
    }

    public LnAmount TaxAmount
    {
      get
      {
        return GetValue<LnAmount>("TaxAmount");
      }
      set
      {
        SetValue("TaxAmount", value);
      }
    }

    /// <summary>
    /// The service order pricing fields repeat the string/enum pairing and amount flattening used
    /// for the activity fields, under their own keys.
    /// </summary>
    [Column("ServiceOrderPricingMethod")]
    public string ServiceOrderPricingMethodString
    {
      get
      {
        return GetValue<string>("ServiceOrderPricingMethod");
      }
      set
      {
        SetValue("ServiceOrderPricingMethod", value);
      }
    }

    [Ignore]
    public PricingMethod ServiceOrderPricingMethod
    {
      get
      {
        return GetEnum<PricingMethod>("ServiceOrderPricingMethod");
      }
      set
      {
        SetEnum<PricingMethod>("ServiceOrderPricingMethod", value, "ServiceOrderPricingMethodString");
      }
    }

    public double? ServiceOrderFixedPriceAmountValue
    {
      get
      {
        return ServiceOrderFixedPriceAmount == null ? (double?)null : ServiceOrderFixedPriceAmount.Value;
      }
      set
      {
        if (value.HasValue || ServiceOrderFixedPriceAmount != null)
        {
          ServiceOrderFixedPriceAmount = new LnAmount(ServiceOrderFixedPriceAmount, value);
        }
      }
    }

    public string ServiceOrderFixedPriceAmountCurrencyCode
    {
      get
      {
        return ServiceOrderFixedPriceAmount == null ? null : ServiceOrderFixedPriceAmount.Currency;
      }
      set
      {
        if (value != null || ServiceOrderFixedPriceAmount != null)
        {
          ServiceOrderFixedPriceAmount = new LnAmount(ServiceOrderFixedPriceAmount, (double?)null, value, null);
        }
      }
    }

    public string ServiceOrderFixedPriceAmountDisplayFormat
    {
      get
      {
        return ServiceOrderFixedPriceAmount == null ? null : ServiceOrderFixedPriceAmount.DisplayFormat;
      }
      set
      {
        if (value != null || ServiceOrderFixedPriceAmount != null)
        {
          ServiceOrderFixedPriceAmount = new LnAmount(ServiceOrderFixedPriceAmount, (double?)null, null, value);
        }
      }
    }

    public LnAmount ServiceOrderFixedPriceAmount
    {
      get
      {
        return GetValue<LnAmount>("ServiceOrderFixedPriceAmount");
      }
      set
      {
        SetValue("ServiceOrderFixedPriceAmount", value);
      }
    }

    public double? ServiceOrderTaxAmountValue
    {
      get
      {
        return ServiceOrderTaxAmount == null ? (double?)null : ServiceOrderTaxAmount.Value;
      }
      set
      {
        if (value.HasValue || ServiceOrderTaxAmount != null)
        {
          ServiceOrderTaxAmount = new LnAmount(ServiceOrderTaxAmount, value);
        }
      }
    }

    public string ServiceOrderTaxAmountCurrencyCode
    {
      get
      {
        return ServiceOrderTaxAmount == null ? null : ServiceOrderTaxAmount.Currency;
      }
      set
      {
        if (value != null || ServiceOrderTaxAmount != null)
        {
          ServiceOrderTaxAmount = new LnAmount(ServiceOrderTaxAmount, (double?)null, value, null);
        }
      }
    }

    public string ServiceOrderTaxAmountDisplayFormat
    {
      get
      {
        return ServiceOrderTaxAmount == null ? null : ServiceOrderTaxAmount.DisplayFormat;
      }
      set
      {
        if (value != null || ServiceOrderTaxAmount != null)
        {
          ServiceOrderTaxAmount = new LnAmount(ServiceOrderTaxAmount, (double?)null, null, value);
        }
      }
    }

    public LnAmount ServiceOrderTaxAmount
    {
      get
      {
        return GetValue<LnAmount>("ServiceOrderTaxAmount");
      }
      set
      {
        SetValue("ServiceOrderTaxAmount", value);
      }
    }

    public bool HasLock
    {
      // Set by ReadAssignments to 1 when a LockIndicator row of object type ServiceOrder exists
      // for this activity (EntityType Activity) or for this assignment (EntityType Assignment),
      // otherwise 0.
      get
      {
        return GetValue<bool>("HasLock");
      }
      set
      {
        SetValue("HasLock", value);
      }
    }

    public bool HasChildLock
    {
      // Set to 1 when the same service order has any lock whose EntityType is neither Activity nor
      // Assignment and whose EntityPk begins with the activity Pk; for an activity Pk P, any
      // EntityPk starting with P counts.
      get
      {
        return GetValue<bool>("HasChildLock");
      }
      set
      {
        SetValue("HasChildLock", value);
      }
    }

    /// <summary>
    /// Looks up one assignment by service order code, activity line and assignment line for the
    /// current engineer. Returns null when nothing matches, and the first row when the joins yield
    /// several.
    /// </summary>
    public static VisitActivityListItemModel GetAssignment(string serviceOrderCode, int activityLineNumber, int assignmentLineNumber)
    {
      return ReadAssignments(serviceOrderCode: serviceOrderCode, activityLineNumber: activityLineNumber, assignmentLineNumber: assignmentLineNumber).FirstOrDefault();
    }

    /// <summary>
    /// Loads every list row of the given visit for the current engineer; visitModel must not be
    /// null, since its Id is read directly.
    /// </summary>
    public static List<VisitActivityListItemModel> GetAssignments(VisitModel visitModel)
    {
      return ReadAssignments(visitId: visitModel.Id);
    }

    /// <summary>
    /// The WHERE filter depends on the arguments: visitId wins when given, otherwise
    /// serviceOrderCode, activityLineNumber and assignmentLineNumber must all be set. If neither
    /// set is complete, no query runs and an empty list is returned.
    /// </summary>
    public static List<VisitActivityListItemModel> ReadAssignments(int? visitId = null, string serviceOrderCode = null, int? activityLineNumber = null, int? assignmentLineNumber = null)
    {
      var items = new List<VisitActivityListItemModel>();
      // Placeholders are numbered: ?1 is the engineer id, ?2 the lock object type (reused by both
      // lock joins and the subquery), and ?3 onward the chosen filter values. Rows whose
      // assignment or activity line number is -1 are always excluded. The inner joins drop
      // assignments lacking a visit link, activity or service order, while item, installation
      // group and lock data come from optional left joins.
      var sql = @"SELECT
            ASS.Pk AS AssignmentPk, ASS.AssignmentLineNumber AS AssignmentLineNumber, ASS.ServiceEngineerId AS ServiceEngineerId, 
            ASS.AssignmentStatus, ASS.AssignmentPlannedStartTime AS AssignmentPlannedStartTime, 
            ASS.AssignmentPlannedFinishTime AS AssignmentPlannedFinishTime, ASS.PlannedTravelStartTime AS PlannedTravelStartTime, 
            ASS.ActualStartTime AS AssignmentActualStartTime, ASS.ActualFinishTime AS AssignmentActualFinishTime, ASS.TravelDuration AS TravelDuration, 
            ASS.AssignmentText AS AssignmentText, ASS.AssignmentDuration AS AssignmentDuration,
            ACT.Pk AS ActivityPk, ACT.ActivityLineNumber AS ActivityLineNumber, ACT.Description AS ActivityDescription, 
            ACT.Item AS Item, ACT.ItemDescription AS ActivityItemDescription, ACT.SerialNumber AS SerialNumber, 
            ACT.FixedPriceAmountValue, ACT.FixedPriceAmountCurrencyCode, ACT.FixedPriceAmountDisplayFormat, 
            ACT.TaxAmountValue, ACT.TaxAmountCurrencyCode, ACT.TaxAmountDisplayFormat, 
            ACT.State, ACT.ActivityStatus, ACT.Appointment, ACT.IsRental,
            SOR.ServiceOrderCode AS ServiceOrderCode, SOR.SerialNumber AS ServiceOrderSerialNumber, 
            SOR.ItemDescription AS ServiceOrderItemDescription,
            SOR.InstallationGroup AS InstallationGroup, SOR.ServiceDepartment as ServiceDepartmentCode, 
            ITM.Description AS ItemDescription,
            SIM.Description AS SerializedItemDescription, SIM.AlternateSerialNumber AS AlternateSerialNumber, 
            SIM.TopItem AS TopItem, 
            SIM.TopSerialNumber AS TopItemSerialNumber, STI.Description AS TopItemDescription, 
            STI.AlternateSerialNumber AS TopAlternateSerialNumber, 
            VST.ActivityStates as VisitActivityStates,
            VTA.VisitAssignmentLineNumber,
            ING.Description as InstallationGroupDescription,
            CASE WHEN (LIR.Id IS NULL AND LIR2.Id IS NULL) THEN 0 ELSE 1 END AS HasLock,
            CASE WHEN EXISTS(SELECT LIR3.Id FROM LockIndicator AS LIR3
              WHERE LIR3.ObjectType = ?2 AND LIR3.ObjectPk = ACT.ServiceOrderCode
              AND LIR3.EntityType <> 'Activity' AND LIR3.EntityType <> 'Assignment' AND LIR3.EntityPk LIKE ACT.Pk || '%') 
              THEN 1 ELSE 0 END AS HasChildLock
            FROM Visit AS VST
            JOIN VisitAssignment AS VTA ON VST.Id = VTA.VisitId
            JOIN Assignment AS ASS ON VTA.AssignmentPk = ASS.Pk
            JOIN Activity AS ACT ON ASS.ServiceOrderCode = ACT.ServiceOrderCode 
              AND ASS.ActivityLineNumber = ACT.ActivityLineNumber
            JOIN ServiceOrder AS SOR ON ACT.ServiceOrderCode = SOR.ServiceOrderCode
            LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = ACT.Item
              AND SIM.SerialNumber = ACT.SerialNumber
            LEFT JOIN SerializedItem AS STI ON STI.ItemCode = SIM.TopItem
              AND STI.SerialNumber = SIM.TopSerialNumber
            LEFT JOIN Item AS ITM ON ACT.Item = ITM.ItemCode 
            LEFT JOIN Item AS TIM ON SIM.TopItem = TIM.ItemCode
            LEFT JOIN InstallationGroup AS ING ON SOR.InstallationGroup = ING.InstallationGroupCode
            LEFT JOIN LockIndicator AS LIR ON LIR.ObjectType = ?2 AND LIR.ObjectPk = ACT.ServiceOrderCode
              AND LIR.EntityType = 'Activity' AND LIR.EntityPk = ACT.Pk
            LEFT JOIN LockIndicator AS LIR2 ON LIR2.ObjectType = ?2 AND LIR2.ObjectPk = ACT.ServiceOrderCode
              AND LIR2.EntityType = 'Assignment' AND LIR2.EntityPk = ASS.Pk
            WHERE " +
            (visitId != null ? "VST.Id = ?3" :
            (serviceOrderCode != null && activityLineNumber != null && assignmentLineNumber != null ?
            "ASS.ServiceOrderCode = ?3 AND ASS.ActivityLineNumber == ?4 AND ASS.AssignmentLineNumber == ?5" : "")) + @" AND VTA.ServiceEngineerId = ?1
              AND ASS.ActivityLineNumber <> -1 AND ASS.AssignmentLineNumber <> -1";

      // Each argument list must match the placeholders chosen above: the visit branch binds three
      // values, the assignment branch five.
      if (visitId != null)
      {
        items = CommonAppCore.DataConnection.Query<VisitActivityListItemModel>(sql, AppCore.CompanyPreferences.ServiceEngineerId, "ServiceOrder", visitId);
      }
      else if (serviceOrderCode != null && activityLineNumber != null && assignmentLineNumber != null)
      {
        items = CommonAppCore.DataConnection.Query<VisitActivityListItemModel>(sql, AppCore.CompanyPreferences.ServiceEngineerId, "ServiceOrder", serviceOrderCode, activityLineNumber, assignmentLineNumber);
      }
      return items;
    }

    /// <summary>
    /// Finds the visit that holds the assignment identified by the model's ServiceOrderCode,
    /// ActivityLineNumber and AssignmentLineNumber, then loads all rows of that visit.
    /// </summary>
    public static List<VisitActivityListItemModel> GetAssignmentsByAssignment(VisitModel visitModel)
    {
      var sql = @"SELECT VTA.VisitId FROM VisitAssignment AS VTA
          JOIN Assignment AS ASS ON VTA.AssignmentPk = ASS.Pk
          WHERE ASS.ServiceOrderCode = ? AND ActivityLineNumber = ? AND AssignmentLineNumber = ?";
      var items = new List<VisitActivityListItemModel>();
      // This lookup is not limited to the current engineer; the engineer filter applies only in
      // the later ReadAssignments call.
      var visitAssignmentList = CommonAppCore.DataConnection.Query<VisitAssignment>(sql, visitModel.ServiceOrderCode, visitModel.ActivityLineNumber, visitModel.AssignmentLineNumber);
      if (visitAssignmentList.Count != 0)
      {
        // Overwrites the caller's visitModel.Id with the first matching VisitId, changing the
        // passed model; when several visits match, the first returned row decides, and the query
        // has no ORDER BY.
        visitModel.Id = visitAssignmentList[0].VisitId;
        items = GetAssignments(visitModel);
      }
      // Empty when the assignment belongs to no visit, in which case visitModel.Id is left
      // unchanged.
      return items;
    }
  }
}
