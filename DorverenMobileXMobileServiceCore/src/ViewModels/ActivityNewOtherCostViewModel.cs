using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    /// <summary>
    /// Base of the screens that add an other cost line to an activity (other, rental, tooling and
    /// travel). A subclass sets the cost type in its constructor; Refresh then creates the new line
    /// of that type for the assignment (or reads the edited one), and Insert saves it.
    /// </summary>
    public abstract class ActivityNewOtherCostViewModel : DetailViewModel
    {
        private bool _saving;

        protected ActivityNewOtherCostViewModel()
        {
            SerializedItems = new ObservableCollection<CodeDescriptionEntity>();
        }

        public virtual void Initialize(AssignmentModel assignment)
        {
        }

        public ActivityNewOtherCostModel ModelInstance
        {
            get { return GetValue<ActivityNewOtherCostModel>(nameof(ModelInstance)); }
            set { SetValue(nameof(ModelInstance), value); }
        }

        public OtherCost.CostType SelectedCostType
        {
            get { return GetValue<OtherCost.CostType>(nameof(SelectedCostType)); }
            set { SetValue(nameof(SelectedCostType), value); }
        }

        /// <summary>
        /// Also written to the line when it exists; a line created later takes it from here.
        /// </summary>
        public OtherCost.TravelType SelectedTravelType
        {
            get { return GetValue<OtherCost.TravelType>(nameof(SelectedTravelType)); }
            set
            {
                SetValue(nameof(SelectedTravelType), value);
                if (ModelInstance != null)
                {
                    ModelInstance.OtherCostTravelType = value;
                    RefreshDerivedProperties(false);
                }
            }
        }

        public List<CodeDescriptionEntity> Units
        {
            get { return GetValue<List<CodeDescriptionEntity>>(nameof(Units)); }
            set { SetValue(nameof(Units), value); }
        }

        public ObservableCollection<CodeDescriptionEntity> SerializedItems
        {
            get { return GetValue<ObservableCollection<CodeDescriptionEntity>>(nameof(SerializedItems)); }
            set { SetValue(nameof(SerializedItems), value); }
        }

        /// <summary>
        /// Whether choosing another type or item may replace values on the line by their defaults.
        /// A new line has no values of the user yet, so Refresh sets it.
        /// </summary>
        public bool OverwriteDefaults
        {
            get { return GetValue<bool>(nameof(OverwriteDefaults)); }
            set { SetValue(nameof(OverwriteDefaults), value); }
        }

        /// <summary>
        /// The stored line (its Pk) the screen edits, set before Initialize; none for a new line.
        /// </summary>
        public string EditedOtherCostPk { get; set; }

        /// <summary>
        /// Creates the new line of the selected cost and travel type (or reads the edited one) on
        /// the job queue; afterRefresh runs when the line is there.
        /// </summary>
        protected void Refresh(AssignmentModel assignment, Action afterRefresh)
        {
            CommonAppCore.JobQueue.AddJob("RefreshActivityNewOtherCost",
                s =>
                {
                    ModelInstance = EditedOtherCostPk == null ? ActivityNewOtherCostModel.New(assignment, SelectedCostType, SelectedTravelType)
                        : ActivityNewOtherCostModel.Read(EditedOtherCostPk);
                    OverwriteDefaults = EditedOtherCostPk == null;
                    return s;
                },
                r =>
                {
                    RefreshDerivedProperties();
                    afterRefresh?.Invoke();
                }, "OtherCost");
        }

        /// <summary>
        /// The serial numbers of the chosen item.
        /// </summary>
        protected void RefreshSerializeItems()
        {
            SerializedItems = new ObservableCollection<CodeDescriptionEntity>(AppCore.GetCodeDescriptions<SerializedItemCodeDescriptionEntity>(ModelInstance.ItemCode));
        }

        public void Insert(Action<WriteResult> callBack = null)
        {
            // A second tap while the insert is queued is ignored.
            if (_saving)
                return;

            if (ModelInstance.IsDirty())
            {
                _saving = true;
                CommonAppCore.JobQueue.AddJob<WriteResult>("InsertActivityNewOtherCost",
                    s => BeginInsert(s),
                    r =>
                    {
                        callBack?.Invoke(r.Value);
                        _saving = false;
                    }, "OtherCost");
                return;
            }

            callBack?.Invoke(new WriteResult());
        }

        public JobResult<WriteResult> BeginInsert(JobResult<WriteResult> jobResult)
        {
            SetWarnings(CommonAppCore.DataConnection, ModelInstance);
            jobResult.Value = EditedOtherCostPk == null ? ModelInstance.Insert() : ModelInstance.Update();
            return jobResult;
        }

        /// <summary>
        /// Warnings shown before a save; none unless a subclass adds them.
        /// </summary>
        protected virtual void SetWarnings(IDataConnection connection, IValidatableOtherCostModel validatableModel)
        {
        }

        protected virtual void RefreshDerivedProperties(bool includeModelInstance = true)
        {
            if (includeModelInstance)
            {
                RaisePropertyChanged(nameof(ModelInstance));
            }
            RaisePropertyChanged(nameof(SelectedCostType));
            RaisePropertyChanged(nameof(SelectedTravelType));
        }
    }
}
