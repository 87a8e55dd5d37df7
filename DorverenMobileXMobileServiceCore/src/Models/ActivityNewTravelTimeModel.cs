/*
 * Creates and saves travel time lines for an activity as HoursAccounting records with cost type
 * Trav. New fills the keys from the assignment and takes the travel task and default labor type
 * for the assignment's service department from company preferences. It then sets the start time
 * and duration. StartDisplayTime shows StartTime in display time and stores edits back as UTC.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
  using Dorveren.MobileX.Common;
  using Dorveren.MobileX.Common.Entities;
  using Dorveren.MobileX.Common.Interfaces;
  using Dorveren.MobileX.Common.Lib;
  using Dorveren.MobileX.MobileService.Core.App;
  using Dorveren.MobileX.MobileService.Core.BusinessRules;
  using Dorveren.MobileX.MobileService.Core.Entities;
  using Dorveren.MobileX.MobileService.Core.Interfaces;

  public class ActivityNewTravelTimeModel : HoursAccountingModel, ITravelTimeKey, IOtherCostKey
  {
    #region Member Variables

    private AssignmentModel _assignment;

    #endregion Member Variables

    #region Properties

    public void Initialize(
      AssignmentModel assignment)
    {
      this._assignment = assignment;
    }

    public static ActivityNewTravelTimeModel New(AssignmentModel assignment)
    {
      ActivityNewTravelTimeModel model = Model.New<ActivityNewTravelTimeModel>((ActivityNewTravelTimeModel m) =>
      {
        m.Initialize(assignment);

        m.ServiceOrderCode = assignment.ServiceOrderCode;
        m.ActivityLineNumber = assignment.ActivityLineNumber;
        m.ServiceEngineerId = assignment.ServiceEngineerId;
        m.HoursAccountingLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(CommonAppCore.DataConnection);
        m.CostType = HoursAccountingCostType.Trav;
        m.ServiceTaskCode = AppCore.CompanyPreferences.GetTravelTaskCode(assignment.ServiceDepartmentCode);
        m.LaborTypeCode = AppCore.CompanyPreferences.GetDefaultLaborType(assignment.ServiceDepartmentCode);
      });

      // These are set after Model.New returns, outside the callback. The start falls back to the
      // current UTC time when no planned travel start exists.
      model.StartTime = assignment.PlannedTravelStartTime ?? DateTimeUtils.GetUtcNow();
      model.Duration = assignment.TravelDuration;

      return model;
    }

    public System.DateTime? StartDisplayTime
    {
      get { return this.GetDisplayDateTime(nameof(this.StartTime)); }
      set { this.SetUtcDateTime(nameof(this.StartTime), value); }
    }

    public int OtherCostLineNumber
    {
      get { return this.GetValue<int>(nameof(this.OtherCostLineNumber)); }
      set { this.SetValue(nameof(this.OtherCostLineNumber), value); }
    }

    /// <summary>
    /// Returns Pk, and any assigned value is ignored.
    /// </summary>
    public string HoursAccountingPk
    {
      get
      {
        return this.Pk;
      }

      set
      {
      }
    }

    public string OtherCostText
    {
      get { return this.GetValue<string>(nameof(this.OtherCostText)); }
      set { this.SetValue(nameof(this.OtherCostText), value); }
    }

    #endregion Properties

    #region Methods

    public WriteResult Insert()
    {
      // Forces the Trav type so the insert records travel even if CostType was changed after New.
      this.CostType = HoursAccountingCostType.Trav;
      return HoursAccountingModel.Insert(CommonAppCore.DataConnection, this);
    }

    public WriteResult Update()
    {
      return HoursAccountingModel.Update(CommonAppCore.DataConnection, this);
    }

    #endregion Methods
  }
}
