/*
 * Builds, loads and saves a material cost line for one activity of a service order. New queries
 * defaults from the order and activity, assigns a fresh local line number and returns the model
 * marked for insert. Read joins the cost with order, activity, item, unit, warehouse and
 * serialized-item data, captures the stored entity through Edit, and may reset the warehouse.
 * Insert and Update clear fields that the cost source or company preferences rule out, then call
 * the base MaterialCostModel writers. The explicit interface members forward to the base class so
 * validation code can reach them.
 */
namespace Dorveren.MobileX.MobileService.Core.Models
{
  using System;
  using System.Linq;
  using Dorveren.MobileX.Common;
  using Dorveren.MobileX.Common.Entities;
  using Dorveren.MobileX.Common.Interfaces;
  using Dorveren.MobileX.Common.Lib;
  using Dorveren.MobileX.MobileService.Core.App;
  using Dorveren.MobileX.MobileService.Core.BusinessRules;
  using Dorveren.MobileX.MobileService.Core.Entities;

  public class ActivityNewMaterialCostModel : MaterialCostModel, IValidatableMaterialCostModel, IValidatableModel
  {
    #region Member Variables

    private AssignmentModel _assignment;
    /// <summary>
    /// Stored entity captured by Edit. Update hands it to the base writer as the original values,
    /// and Read falls back to it when no key is given.
    /// </summary>
    private MaterialCost _originalEntityInstance;

    #endregion Member Variables

    #region Properties

    public void Initialize(
      AssignmentModel assignment)
    {
      this._assignment = assignment;
    }

    public string SoldToBusinessPartner
    {
      get { return this.GetValue<string>(nameof(this.SoldToBusinessPartner)); }
      set { this.SetValue(nameof(this.SoldToBusinessPartner), value); }
    }

    public string LocalCurrencyCode
    {
      get { return this.GetValue<string>(nameof(LocalCurrencyCode)); }
      set { this.SetValue(nameof(LocalCurrencyCode), value); }
    }

    public string ServiceOrderLocationAddressCode
    {
      get { return this.GetValue<string>(nameof(ServiceOrderLocationAddressCode)); }
      set { this.SetValue(nameof(ServiceOrderLocationAddressCode), value); }
    }

    public string ActivityLocationAddressCode
    {
      get { return this.GetValue<string>(nameof(ActivityLocationAddressCode)); }
      set { this.SetValue(nameof(ActivityLocationAddressCode), value); }
    }

    /// <summary>
    /// Read fills this from the item's IsRepairable column.
    /// </summary>
    public bool IsRepairable
    {
      get { return this.GetValue<bool>(nameof(IsRepairable)); }
      set { this.SetNewValue(value, nameof(IsRepairable)); }
    }

    public string CarWarehouse
    {
      get { return this.GetValue<string>(nameof(CarWarehouse)); }
      set { this.SetValue(nameof(CarWarehouse), value); }
    }

    public string WarehouseDescription
    {
      get { return this.GetValue<string>(nameof(WarehouseDescription)); }
      set { this.SetValue(nameof(WarehouseDescription), value); }
    }

    public double? SalesPriceValue
    {
      get { return this.GetValue<double?>(nameof(SalesPriceValue)); }
      set { this.SetValue(nameof(SalesPriceValue), value); }
    }

    public string SalesPriceCurrencyCode
    {
      get { return this.GetValue<string>(nameof(SalesPriceCurrencyCode)); }
      set { this.SetValue(nameof(SalesPriceCurrencyCode), value); }
    }

    public string SalesPriceDisplayFormat
    {
      get { return this.GetValue<string>(nameof(SalesPriceDisplayFormat)); }
      set { this.SetValue(nameof(SalesPriceDisplayFormat), value); }
    }

    public string SalesPriceUnitCode
    {
      get { return this.GetValue<string>(nameof(SalesPriceUnitCode)); }
      set { this.SetValue(nameof(SalesPriceUnitCode), value); }
    }

    public double? ServicePriceValue
    {
      get { return this.GetValue<double?>(nameof(ServicePriceValue)); }
      set { this.SetValue(nameof(ServicePriceValue), value); }
    }

    public string ServicePriceCurrencyCode
    {
      get { return this.GetValue<string>(nameof(ServicePriceCurrencyCode)); }
      set { this.SetValue(nameof(ServicePriceCurrencyCode), value); }
    }

    public string ServicePriceDisplayFormat
    {
      get { return this.GetValue<string>(nameof(ServicePriceDisplayFormat)); }
      set { this.SetValue(nameof(ServicePriceDisplayFormat), value); }
    }

    public string ServicePriceUnitCode
    {
      get { return this.GetValue<string>(nameof(ServicePriceUnitCode)); }
      set { this.SetValue(nameof(ServicePriceUnitCode), value); }
    }

    /// <summary>
    /// New fills this from the order's Carrier column through the ServiceOrderCarrier alias.
    /// </summary>
    public string ServiceOrderCarrier
    {
      get { return this.GetValue<string>(nameof(ServiceOrderCarrier)); }
      set { this.SetNewValue(value, nameof(ServiceOrderCarrier)); }
    }

    /// <summary>
    /// Read takes this from the unit matching the item's inventory unit. Because that is a left
    /// join, the value is null when no unit row matches.
    /// </summary>
    public double? RoundingFactor
    {
      get { return this.GetValue<double?>(nameof(RoundingFactor)); }
      set { this.SetValue(nameof(RoundingFactor), value); }
    }

    /// <summary>
    /// The business rules recompute this on every get. The setter ignores any assigned value, so
    /// the property always shows the rule's result.
    /// </summary>
    public double TotalUsedQuantityValue
    {
      get { return MaterialCostBusinessRules.CalculateTotalUsedQuantity(this); }
      set
      {
      }
    }

    #endregion Properties

    /// <summary>
    /// Assigns ItemCode and Source from the values the model already holds, which runs their
    /// setters again.
    /// </summary>
    public void Refresh()
    {
      this.ItemCode = this.GetValue<string>(nameof(MaterialCost.ItemCode));
      this.Source = this.GetEnum<MaterialCostSource>(nameof(MaterialCostModel.Source));
    }

    /// <summary>
    /// Queries the order and activity named by the assignment. PurchaseAmountCurrencyCode and
    /// LocalCurrencyCode both take the order's local currency. The callback runs last, after the
    /// warehouse flag is refreshed, so it sees that flag and can override any default set here.
    /// </summary>
    public ActivityNewMaterialCostModel New(AssignmentModel assignment, Action<ActivityNewMaterialCostModel> setModelFieldsCallback)
    {
      const string SELECT_STATEMENT = @"SELECT  SOR.SoldToBusinessPartner, SOR.LocalCurrencyCode AS PurchaseAmountCurrencyCode, SOR.LocalCurrencyCode, SOR.Carrier AS ServiceOrderCarrier, SOR.ServiceOrderLocationAddressCode, ACT.ActivityLocationAddressCode FROM Activity AS ACT JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = ACT.ServiceOrderCode WHERE ACT.ServiceOrderCode = ?1 AND ACT.ActivityLineNumber = ?2";

      var model = CommonAppCore.DataConnection.Query<ActivityNewMaterialCostModel>(
          SELECT_STATEMENT, assignment.ServiceOrderCode, assignment.ActivityLineNumber).FirstOrDefault();

      if (model != null)
      {
        // Fields set while Read do not count as user edits; switching to New afterwards marks
        // the record for insert with these defaults in place.
        model.EntityState = EntityState.Read;
        model.ServiceOrderCode = assignment.ServiceOrderCode;
        model.ActivityLineNumber = assignment.ActivityLineNumber;
        model.MaterialCostLineNumber = AutoLogicalKeyTranslation.GetNewLocalIntegerKey(DataConnection);
        model.EntityState = EntityState.New;
        model.State = UpdatableEntityState.Synced;
      }

      // Sets HasAuthorizedWarehouse before the callback runs.
      MaterialCostBusinessRules.RefreshHasAuthorizedWarehouse(model);

      if (setModelFieldsCallback != null)
      {
        setModelFieldsCallback(model);
      }

      return model;
    }

    /// <summary>
    /// Keeps the stored MaterialCost for the key. Update passes it as the original, and Read reuses
    /// it when no key is given. Read calls this on the model it returns, not on the instance Read
    /// was called on.
    /// </summary>
    public void Edit(IPrimaryKey primaryKey)
    {
      _originalEntityInstance = this.DataConnection.Read<MaterialCost>(primaryKey.Pk);
    }

    /// <summary>
    /// With no key, Read reloads the record this instance captured through Edit. Calling it with
    /// neither a key nor an earlier Edit leaves readPk null.
    /// </summary>
    public ActivityNewMaterialCostModel Read(IPrimaryKey primaryKey = null)
    {
      IPrimaryKey readPk = primaryKey != null ? primaryKey : _originalEntityInstance;
      // The inner joins to order, activity and item mean a cost line missing any of them returns
      // no model. Unit, warehouse and serialized item are left joins, so their fields stay null or
      // default when no row matches.
      const string SELECT_STATEMENT = @"SELECT MCT.*, SOR.SoldToBusinessPartner, SOR.LocalCurrencyCode, SOR.ServiceOrderLocationAddressCode, ACT.ActivityLocationAddressCode, ITM.IsSerialized, ITM.IsLotControlled, ITM.DeliveryType AS DefaultDeliveryType, ITM.IsRepairable, UNT.RoundingFactor, SIM.LotCode AS SerializedItemLotCode, SIM.IsServiceItem AS SerializedItemIsServiceItem, SIM.Status AS SerializedItemStatusString, WRH.Description AS WarehouseDescription FROM MaterialCost AS MCT JOIN ServiceOrder AS SOR ON SOR.ServiceOrderCode = MCT.ServiceOrderCode JOIN Activity AS ACT ON ACT.ServiceOrderCode = MCT.ServiceOrderCode AND ACT.ActivityLineNumber = MCT.ActivityLineNumber JOIN Item AS ITM ON ITM.ItemCode = MCT.ItemCode LEFT JOIN Unit AS UNT ON UNT.UnitCode = ITM.InventoryUnitCode LEFT JOIN Warehouse AS WRH ON WRH.WarehouseCode = MCT.WarehouseCode LEFT JOIN SerializedItem AS SIM ON SIM.ItemCode = MCT.ItemCode AND SIM.SerialNumber = MCT.SerialNumberCode WHERE MCT.Pk = ?";

      var model = CommonAppCore.DataConnection.Query<ActivityNewMaterialCostModel>(SELECT_STATEMENT, readPk.Pk).FirstOrDefault();

      if (model != null)
      {
        model.Edit(readPk);

        MaterialCostBusinessRules.RefreshHasAuthorizedWarehouse(model);

        // Applies to car-stocked lines, meaning lines taken from the car or ordered for delivery
        // to the service car, when nothing is used yet and no authorized warehouse exists. The
        // warehouse becomes the engineer's car warehouse if that warehouse is offered for the
        // source, and is cleared otherwise. Example: Source FromCar, used quantity 0, car
        // warehouse not in the list gives an empty WarehouseCode.
        if ((model.Source == MaterialCostSource.FromCar || (model.Source == MaterialCostSource.OnOrder && model.DeliverOrderedMaterialTo == DeliverTo.ServiceCar)) && MaterialCostBusinessRules.CalculateTotalUsedQuantity(model) == 0 && !model.HasAuthorizedWarehouse)
        {
          var serviceCarWarehouseCode = ServiceEmployeeModel.GetServiceEmployee(CommonAppCore.DataConnection, AppCore.CompanyPreferences.ServiceEngineerId).ServiceCarWarehouseCode;
          
          if (MaterialCostBusinessRules.GetWarehouses(model.Source).FirstOrDefault(x => x.Code == serviceCarWarehouseCode) == null)
          {
            model.WarehouseCode = string.Empty;
          }
          else
          {
            model.WarehouseCode = serviceCarWarehouseCode;
          }
        }
      }

      return model;
    }

    /// <summary>
    /// A purchase amount is kept only for local purchases, and ownership only when the company uses
    /// external ownership. Both are cleared on this instance before the write, so the model keeps
    /// the cleared values afterwards.
    /// </summary>
    public WriteResult Insert()
    {
      WriteResult result = new WriteResult();

      if (this.Source != MaterialCostSource.LocalPurchase)
      {
        this.PurchaseAmount = null;
      }

      if (!AppCore.CompanyPreferences.IsExternalOwnershipImplemented)
      {
        this.OwnershipString = null;
      }

      return MaterialCostModel.Insert(CommonAppCore.DataConnection, this);
    }

    /// <summary>
    /// Clears ownership the same way Insert does but leaves PurchaseAmount unchanged. It sends the
    /// original captured by Edit to the base writer.
    /// </summary>
    public WriteResult Update()
    {
      WriteResult result = new WriteResult();

      if (!AppCore.CompanyPreferences.IsExternalOwnershipImplemented)
      {
        this.OwnershipString = null;
      }

      return MaterialCostModel.Update(CommonAppCore.DataConnection, this, originalEntityInstance: _originalEntityInstance);
    }

    /// <summary>
    /// This member and the ones below forward straight to the base implementation, exposing those
    /// base members through IValidatableMaterialCostModel and IValidatableModel.
    /// </summary>
    bool IValidatableMaterialCostModel.IsChecked
    {
      get
      {
        return base.IsChecked;
      }
      set
      {
        base.IsChecked = value;
      }
    }

    string IValidatableMaterialCostModel.DirtyFields
    {
      get
      {
        return base.DirtyFields;
      }
      set
      {
        base.DirtyFields = value;
      }
    }

    UpdatableEntityState IValidatableMaterialCostModel.State
    {
      get
      {
        return base.State;
      }
      set
      {
        base.State = value;
      }
    }

    string IValidatableMaterialCostModel.HandledByCode
    {
      get
      {
        return base.HandledByCode;
      }
      set
      {
        base.HandledByCode = value;
      }
    }

    void IValidatableModel.UpdateOriginalValues()
    {
      base.UpdateOriginalValues();
    }

    System.Nullable<DateTime> IValidatableModel.LocalChangeTime
    {
      get
      {
        return base.LocalChangeTime;
      }
      set
      {
        base.LocalChangeTime = value;
      }
    }

    void IValidatableModel.AddError(string propertyName, string errorMessageName)
    {
      base.AddError(propertyName, errorMessageName);
    }

    void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1)
    {
      base.AddError(propertyName, errorMessageName, replacement1);
    }

    void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2)
    {
      base.AddError(propertyName, errorMessageName, replacement1, replacement2);
    }

    void IValidatableModel.AddError(string propertyName, string errorMessageName, object replacement1, object replacement2, object replacement3)
    {
      base.AddError(propertyName, errorMessageName, replacement1, replacement2, replacement3);
    }

    void IValidatableModel.NotifyErrorsChanged(string propertyName)
    {
      base.NotifyErrorsChanged(propertyName);
    }
  }
}
