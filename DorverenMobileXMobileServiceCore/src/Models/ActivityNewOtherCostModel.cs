/*
 * Loads, creates and saves other cost lines for an activity of a service order. Read joins the
 * cost with its order and maps the order's service department to Office. New builds a model
 * through Model.New, filling the keys from the assignment and setting defaults that depend on the
 * cost type. Insert writes the model as is, while Update first clears IsChecked.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
  using System.Linq;
  using Dorveren.MobileX.Common;
  using Dorveren.MobileX.Common.Entities;
  using Dorveren.MobileX.Common.Lib;
  using Dorveren.MobileX.MobileService.Core.BusinessRules;
  using Dorveren.MobileX.MobileService.Core.Entities;

  #region OtherCostModel Extension

      public class ActivityNewOtherCostModel : OtherCostModel
      {
      #region Member Variables

        private AssignmentModel _assignment;

      #endregion Member Variables

      #region Properties

        public void Initialize(AssignmentModel assignment)
        {
            this._assignment = assignment;
        }

        public string LocalCurrencyCode
           {
                 get { return this.GetValue<string>(nameof(LocalCurrencyCode)); }
          set { this.SetValue(nameof(LocalCurrencyCode), value); }
           }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The left join keeps a cost line whose order is missing, and the order fields then come
        /// back null. The result is null when no row has this key.
        /// </summary>
        public static ActivityNewOtherCostModel Read(string primaryKey)
        {
          const string SELECT_STATEMENT = @"SELECT  OTC.* ,SOR.LocalCurrencyCode ,SOR.ServiceDepartment AS Office ,SOR.Site ,SOR.SoldToBusinessPartner FROM OtherCost AS OTC LEFT JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = OTC.ServiceOrderCode WHERE OTC.Pk = ?1";
          return CommonAppCore.DataConnection.Query<ActivityNewOtherCostModel>(SELECT_STATEMENT, primaryKey).FirstOrDefault();
        }

        public static ActivityNewOtherCostModel New(AssignmentModel assignment, OtherCost.CostType costType, OtherCost.TravelType travelType)
        {
          return Model.New<ActivityNewOtherCostModel>(m =>
          {
            m.Initialize(assignment);

            m.OtherCostType = costType;
            m.ActualFrequency = 1;
            m.OtherCostLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(CommonAppCore.DataConnection);
            m.ServiceOrderCode = assignment.ServiceOrderCode;
            // Office comes from the assignment's service department, the same value Read maps from
            // the order.
            m.Office = assignment.ServiceDepartmentCode;
            m.ActivityLineNumber = assignment.ActivityLineNumber;

            switch (m.OtherCostType)
            {
              // Only the Other type copies currency, site and sold-to party from the order; Read
              // returns null for a missing order, and these fields then stay unset.
              case OtherCost.CostType.Other:
              {
                m.OtherCostTravelType = OtherCost.TravelType.NotApp;
                var serviceOrder = CommonAppCore.DataConnection.Read<ServiceOrder>(assignment.ServiceOrderCode);
                if (serviceOrder != null)
                {
                  m.LocalCurrencyCode = serviceOrder.LocalCurrencyCode;
                  m.Site = serviceOrder.Site;
                  m.SoldToBusinessPartner = serviceOrder.SoldToBusinessPartner;
                }
                break;
              }
              // Tool costs get the NotApp travel type. The travelType argument is used only in the
              // Travel case.
              case OtherCost.CostType.Tool:
                m.OtherCostTravelType = OtherCost.TravelType.NotApp;
                break;
              case OtherCost.CostType.Travel:
                m.OtherCostTravelType = travelType;
                break;
              // Subcontracting, HelpDesk and any type not listed leave the travel type unset here.
              case OtherCost.CostType.Subcontracting:
              case OtherCost.CostType.HelpDesk:
                break;
            }
          });
        }

        public WriteResult Insert()
        {
          return OtherCostModel.Insert(CommonAppCore.DataConnection, this);
        }

        public WriteResult Update()
        {
          // Every update resets IsChecked to false before writing.
          this.IsChecked = false;

          return OtherCostModel.Update(CommonAppCore.DataConnection, this);
        }
        #endregion Methods
      }

  #endregion OtherCostModel Extension
}
