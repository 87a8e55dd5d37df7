using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Interfaces;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.BusinessRules;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class HoursListViewModel : ListViewModel
    {
        private Action<WriteResult, UpdatableEntity> _writeExeptionCallBack;

        public HoursListViewModel()
            : base()
        {
        }

        public HoursListViewModel Initialize(IHoursControllerViewModel containerViewModel)
        {
            ContainerViewModel = containerViewModel;
            // Changing the period or the data reloads the whole list. Calling Initialize more than
            // once adds these handlers again.
            ContainerViewModel.PeriodChanged += new System.EventHandler(RefreshViewModel);
            ContainerViewModel.DataChanged += new System.EventHandler(RefreshViewModel);      

            this.Refresh();

            return this;
        }        

        private void RefreshViewModel(object sender, EventArgs e)
        {
            this.Refresh();
        }

        #region Refresh

        public void Refresh()
        {
            CommonAppCore.JobQueue.AddJob("RefreshHoursList", 
                (s) =>
                {
                    return this.BeginRefresh(s);
                },
                new string[] { "Hours" });
        }
                

        private JobResult BeginRefresh(JobResult jobResult)
        {           

            // Get list of essentiall meta-data about the items to actually load
            ModelInstance = HoursListModel.GetHoursPeriod(ContainerViewModel.PeriodLocalStartDate, ContainerViewModel.PeriodLocalEndDate);

            // Do the actual items sort/filter/layout to be more efficient. this also causes all Duration and LocalDate etc data to be generated.
            ObservableCollection<HoursListItemViewModel> hoursItems = 
                                            HoursListItemViewModel.GetHoursItemViewModels(ContainerViewModel.SelectedEmployeeCode,
                                                                                            ((DateTime)ContainerViewModel.PeriodLocalStartDate).ToUniversalTime(),
                                                                                            ((DateTime)ContainerViewModel.PeriodLocalEndDate).ToUniversalTime());

            // Grouping relies on GetSortedHoursItems returning entries in start time order.
            ObservableCollection<HoursListItemViewModel> daysItems = HoursListItemViewModel.GetDaysItemViewModels(hoursItems);

            // Each day's change event feeds the period totals. Entries reach this class only
            // through their day.
            foreach (HoursListItemViewModel dayItemViewModel in daysItems)
            {
                dayItemViewModel.DurationChanged += this.dataContainer_DurationChanged;
            }

            // Finally reset the master collections and cause a UI rebind (all on UI thread have to assume following works have by reference access to prior collections!)
            HoursItems = hoursItems;
            DaysItems = daysItems;
            // This must run after DaysItems is set, because it sums over the new days.
            UpdateHoursPerPeriod();

            RefreshDerivedProperties();

            return jobResult;
        }
        #endregion


        #region Delete

        public void Delete(HoursListItemModel hoursListItemModel, Action<DeleteResult> callBack)
        {
            CommonAppCore.JobQueue.AddJob<DeleteResult>("DeleteHours",
                (s) =>
                {
                    return this.BeginDelete(s, hoursListItemModel);
                },
                (r) =>
                {
                    if (callBack != null)
                        callBack(r.Value);
                },
                new string[] { "Hours" });
        }

        private JobResult<DeleteResult> BeginDelete(JobResult<DeleteResult> jobResult, HoursListItemModel hoursListItemModel)
        {
            // When the business rule blocks a delete, an empty DeleteResult is returned and
            // nothing is deleted.
            if (Dorveren.MobileX.MobileService.Core.BusinessRules.HoursBusinessRules.CanDelete(hoursListItemModel))
                jobResult.Value = HoursModel.Delete(CommonAppCore.DataConnection, hoursListItemModel);
            else
                jobResult.Value = new DeleteResult();
            return jobResult;
        }

        /// <summary>Because the DataState really matters for delete semantics and this class is just a flattened read-only combined ModelClass (not an actual model entity), 
        /// we have to go through the hoops to round trip a new select on the real table.</summary>
        public void DeleteList(List<HoursListItemModel> deletionList)
        {
            CommonAppCore.JobQueue.AddJob("DeleteHoursList",
                (s) =>
                {
                    return this.BeginDeleteList(s, deletionList);
                },
                new string[] { "Hours" });
        }

        private JobResult BeginDeleteList(JobResult jobResult, List<HoursListItemModel> deletionList)
        {
            foreach (HoursListItemModel hoursListItem in deletionList)
            {
                int failures = 0;   // protect architect/approver from blasting all their own and lower records during delete
                // Approved entries are skipped, and the rest are deleted one at a time. One
                // refresh follows at the end, so the list shows the state after the deletes.
                if (hoursListItem.Approved)
                  failures++;
                else
                    HoursModel.Delete(CommonAppCore.DataConnection, hoursListItem);
            }
            // The refresh is called directly, not queued again, so it runs inside the same job.
            BeginRefresh(jobResult);
            return jobResult;
        }

        #endregion

        private void dataContainer_DurationChanged(object sender, EventArgs e)
        {
            UpdateHoursPerPeriod();
        }

        /// <summary>for internal use only</summary>
        internal void UpdateHoursPerPeriod()
        {
            TimeSpan tsTotal = new TimeSpan(0);
            TimeSpan tsTotalNormal = new TimeSpan(0);
            TimeSpan tsTotalOvertime = new TimeSpan(0);

            // The period totals add up the day totals, so they are only correct once each day has
            // run UpdateHoursPerDay. With no days, all three totals are zero.
            foreach (HoursListItemViewModel viewModel in this.DaysItems)
            {                
                tsTotal = tsTotal.Add(viewModel.TotalHoursPerDay);
                tsTotalNormal = tsTotalNormal.Add(viewModel.TotalNormalHoursPerDay);
                tsTotalOvertime = tsTotalOvertime.Add(viewModel.TotalOvertimeHoursPerDay);
            }
            ContainerViewModel.TotalHoursPerWeek = tsTotal;
            ContainerViewModel.TotalNormalHoursPerWeek = tsTotalNormal;
            ContainerViewModel.TotalOvertimeHoursPerWeek = tsTotalOvertime;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        #region Attributes

        [BindablePropertyView("Model")]        
        public HoursListModel ModelInstance
        {
            get { return GetValue<HoursListModel>(); }
            set { SetValue<HoursListModel>(value); }
        }

        // The actual array to be used as the source for the data items flattened structure underlying UI presentation factors.
        [BindablePropertyView]
        public ObservableCollection<HoursListItemViewModel> HoursItems
        {
            get { return GetValue<ObservableCollection<HoursListItemViewModel>>(); }
            set { SetValue<ObservableCollection<HoursListItemViewModel>>(value); }
        }

        [BindablePropertyView("Days")]
        public ObservableCollection<HoursListItemViewModel> DaysItems
        {
            get { return GetValue<ObservableCollection<HoursListItemViewModel>>(); }
            set { SetValue<ObservableCollection<HoursListItemViewModel>>(value); }
        }

        [BindablePropertyView("Container")]
        public IHoursControllerViewModel ContainerViewModel
        {
            // When no container is set, this getter returns a new HoursHeaderViewModel each time.
            // Values written to it are not kept.
            get { return GetValue<IHoursControllerViewModel>() ?? new HoursHeaderViewModel(); }
            set { SetValue<IHoursControllerViewModel>(value);
                  RefreshDerivedProperties();   // Because this is a common element setter, kinda has to be here. Is no-op unless we add @Bind("Container") to DataTemplate.xaml files
            }
        }

        private void RefreshDerivedProperties()
        {

        }
        #endregion
    }

}
