/*
 * Starts travel for a visit: the constructor decides once whether travel may start and picks the
 * first assignment whose status is at least Accepted. StartTravel then builds a travel model from
 * that assignment and queues a job that saves it, marks the visit as travelling and passes the
 * WriteResult to the stored callback.
 */
#region Using Directives

using System;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core.BusinessRules;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;

#endregion

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
    public class VisitStartTravelViewModel : DetailViewModel
    {
        #region Dispose, Fields

        private VisitAssignmentItemViewModel _acceptedAssignment;

        private Action<WriteResult> _callBack;
        /// <summary>
        /// Computed once in the constructor, so later changes to the visit do not affect
        /// StartTravel.
        /// </summary>
        private readonly bool _isStartTravelAllowed;

        private VisitModel _visit;

        public VisitStartTravelViewModel(VisitModel visit)
        {
            _visit = visit;
            _isStartTravelAllowed = VisitBusinessRules.IsStartTravelAllowed(visit);
            if (_isStartTravelAllowed)
            {
                // Compares status values by order, keeping statuses at or above Accepted; null
                // when no such assignment exists.
                _acceptedAssignment = VisitAssignmentItemViewModel.GetVisitActivityListItemViewModels(visit, false)
                                          .Where(x => x.Assignment.AssignmentStatus >= Assignment.Status.Accepted)
                                          .FirstOrDefault();
            }
        }

        #endregion Dispose, Fields

        #region Visit Travel

        public void StartTravel(Action<WriteResult> callBack = null)
        {
            _callBack = callBack;
            // When travel is not allowed, the callback receives a new WriteResult and no job is
            // queued.
            if (_isStartTravelAllowed)
            {
                // Needs the assignment found in the constructor.
                ModelInstance = VisitTravelModel.GetNewVisitTravelModel(CommonAppCore.DataConnection, _acceptedAssignment.Assignment, _visit);
                StartTravel();
            }
            else
            {
                if (callBack != null)
                {
                    callBack(new WriteResult());
                }
            }
        }

        public VisitTravelModel ModelInstance
        {
            get { return GetValue<VisitTravelModel>(); }
            set { SetValue(value); }
        }

        private void StartTravel()
        {
            CommonAppCore.JobQueue.AddJob<WriteResult>(
                "StartTravel",
                s => BeginStartTravel(s),
                r => { _callBack?.Invoke(r.Value); },
                "HoursAccounting"
               );
        }

        /// <summary>
        /// A NotWritten failure shows the database-inconsistency message; success sets
        /// IsTravelStarted on the visit given to the constructor.
        /// </summary>
        private JobResult<WriteResult> BeginStartTravel(JobResult<WriteResult> jobResult)
        {
            WriteResult result = ModelInstance.StartTravel();
            if (!result.IsSuccessful && result.WriteState == WriteState.NotWritten)
            {
                CommonAppCore.EventBus.Publish(new ShowMessage(this, CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText, CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText));
            }

            if (result.IsSuccessful)
            {
                _visit.IsTravelStarted = true;
            }
            jobResult.Value = result;

            return jobResult;
        }

        #endregion Visit Travel
    }
}
