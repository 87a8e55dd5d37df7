/*
 * Creates, loads and saves labor hours lines for an activity as HoursAccounting records with cost
 * type Labo. New fills the keys and engineer from the assignment and takes a new local line
 * number. Read joins the line with its order and any matching labor cost, then rounds the duration
 * to minutes. Insert sets the Labo type again before writing.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
  using System.Linq;
  using Dorveren.MobileX.Common;
  using Dorveren.MobileX.Common.Entities;
  using Dorveren.MobileX.Common.Interfaces;
  using Dorveren.MobileX.Common.Lib;
  using Dorveren.MobileX.MobileService.Core.BusinessRules;
  using Dorveren.MobileX.MobileService.Core.Entities;
  using Dorveren.MobileX.MobileService.Core.Interfaces;

  public class ActivityNewTaskModel : HoursAccountingModel, ITaskKey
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

    public static ActivityNewTaskModel New(AssignmentModel assignment)
    {
      return Model.New<ActivityNewTaskModel>((ActivityNewTaskModel m) =>
      {
        m.Initialize(assignment);

        m.ServiceOrderCode = assignment.ServiceOrderCode;
        m.ActivityLineNumber = assignment.ActivityLineNumber;
        m.ServiceEngineerId = assignment.ServiceEngineerId;
        m.HoursAccountingLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(CommonAppCore.DataConnection);
        // Uses the actual assignment start and falls back to the planned start when no actual
        // start is recorded.
        m.StartTime = (!assignment.AssignmentActualStartTime.HasValue) ? assignment.AssignmentPlannedStartTime : assignment.AssignmentActualStartTime;
        // A new line starts unlinked from any labor line.
        m.LaborLineNumber = null;
        m.CostType = HoursAccountingCostType.Labo;
      });
    }

    public static ActivityNewTaskModel Read(IPrimaryKey primaryKey)
    {
      // LaborText and IsEstimated come from the labor cost matching on order, activity, labor line
      // and task. With no match, COALESCE makes IsEstimated read as 0. The inner join to
      // ServiceOrder drops lines whose order is missing.
      const string SELECT_STATEMENT = @"SELECT HRA.*, HRA.Pk AS HoursAccountingPk, LRC.LaborText, COALESCE(LRC.IsEstimated, 0) AS IsEstimated FROM HoursAccounting AS HRA JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = HRA.ServiceOrderCode LEFT JOIN LaborCost AS LRC ON LRC.ServiceOrderCode = HRA.ServiceOrderCode AND LRC.ActivityLineNumber = HRA.ActivityLineNumber AND LRC.LaborLineNumber = HRA.LaborLineNumber AND LRC.ServiceTaskCode = HRA.ServiceTaskCode WHERE HRA.Pk = ?";

      ActivityNewTaskModel model = CommonAppCore.DataConnection.Query<ActivityNewTaskModel>(SELECT_STATEMENT, primaryKey.Pk).FirstOrDefault();

      if (model != null)
      {
        model.Duration = DateTimeUtils.RoundTimeSpan(model.Duration, DateTimeUtils.TimeSpanRoundingType.Minutes);
      }

      return model;
    }

    public string LaborText
    {
      get { return this.GetValue<string>(nameof(this.LaborText)); }
      set { this.SetValue(nameof(this.LaborText), value); }
    }

    /// <summary>
    /// Returns Pk under the name the query alias uses. The setter discards values, so this always
    /// equals the record's own Pk.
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

    #endregion Properties

    #region Methods

    public WriteResult Insert()
    {
      // Resets the cost type so the insert records a Labo line even if CostType was changed after
      // New.
      this.CostType = HoursAccountingCostType.Labo;
      return HoursAccountingModel.Insert(CommonAppCore.DataConnection, this);
    }

    public WriteResult Update()
    {
      return HoursAccountingModel.Update(CommonAppCore.DataConnection, this);
    }

    #endregion Methods
  }
}
