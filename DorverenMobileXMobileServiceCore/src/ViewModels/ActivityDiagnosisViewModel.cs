/*
 * Backs the diagnosis screen of one assignment's activity. It loads the diagnosis model, fills
 * display text for the reported and expected codes from the app caches, and tracks the chosen
 * actual problem and solution. It also keeps the note count current and writes edits back.
 * Loading, saving and submitting run as jobs on CommonAppCore.JobQueue under the "Activity"
 * category. Messenger subscriptions made in the constructor rebuild lists, reload, recount notes
 * or rekey the assignment. Initialize must run first, because calls without an assignment fall
 * back to the stored one.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;

using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Models;
using Dorveren.MobileX.MobileService.Core.BusinessRules;

using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;

using TinyMessenger;

namespace Dorveren.MobileX.MobileService.Core.ViewModels
{
	public class ActivityDiagnosisViewModel : DetailViewModel
	{
		/// <summary>
		/// Set by Initialize. It is the fallback assignment for BeginRefresh and is read by the
		/// note and key-translation handlers.
		/// </summary>
		private Dorveren.MobileX.MobileService.Core.Models.AssignmentModel _assignment;
		/// <summary>
		/// Entity read from the diagnosis key at the last reload. SubmitDiagnosis passes it to
		/// BeginSubmitDiagnosis as the earlier-read copy.
		/// </summary>
		private Dorveren.MobileX.MobileService.Core.Entities.Activity _activity;

		private TinyMessenger.WeakSubscription<Dorveren.MobileX.Common.Lib.CacheCleared> _cacheClearedSubscription;
		private TinyMessenger.WeakSubscription<Dorveren.MobileX.MobileService.Core.App.SelectedServiceOrderSynced> _selectedServiceOrderSyncedSubscription;
		private TinyMessenger.WeakSubscription<Dorveren.MobileX.Common.Lib.AddedNote> _addedNoteSubscription;
		private TinyMessenger.WeakSubscription<Dorveren.MobileX.Common.Lib.AutoLogicalKeyTranslationExecuted> _autoLogicalKeyTranslatedSubscription;

		/// <summary>
		/// Resolved from the model's actual codes through ActivityDiagnosisModel. These back the
		/// Selected…DisplayText properties.
		/// </summary>
		private Dorveren.MobileX.MobileService.Core.Entities.Problem selectedActualProblem;
		private Dorveren.MobileX.MobileService.Core.Entities.Solution selectedActualSolution;


		public ActivityDiagnosisViewModel() : base()
		{
			// The cleared list's name is passed through, so only that list is rebuilt.
			_cacheClearedSubscription = new TinyMessenger.WeakSubscription<Dorveren.MobileX.Common.Lib.CacheCleared>((x) => RefreshCachedLists(x.Content));
			// Refresh with no assignment reloads for the stored assignment and keeps unsaved
			// edits.
			_selectedServiceOrderSyncedSubscription = new TinyMessenger.WeakSubscription<Dorveren.MobileX.MobileService.Core.App.SelectedServiceOrderSynced>((x) => Refresh());
			_addedNoteSubscription = new TinyMessenger.WeakSubscription<Dorveren.MobileX.Common.Lib.AddedNote>((x) => AddedNoteHandler(x));
            _autoLogicalKeyTranslatedSubscription = new TinyMessenger.WeakSubscription<Dorveren.MobileX.Common.Lib.AutoLogicalKeyTranslationExecuted>((x) => UpdateWithNewKey(x));
		}

		public void Initialize(AssignmentModel assignment)
		{

			_assignment = assignment;
			// Editability is set at once, before either queued job runs.
			SetIsChangingAllowed(AssignmentBusinessRules.CanAssignmentBeEdited(assignment));
			CommonAppCore.JobQueue.AddJobs(new Job("ActivityDiagnosisInitialize", (s) => { return BeginInitialize(s, assignment); }, "Activity"), new Job("ActivityDiagnosisRefresh", (s) => { return BeginRefresh(s, assignment); }, "Activity"));
		}

		public JobResult BeginInitialize(JobResult jobResult, AssignmentModel assignment)
		{

			RefreshCachedLists();

			return jobResult;
		}

		public void Refresh(AssignmentModel assignment = null)
		{

			// forceRefresh is false, so a model with unsaved changes is kept and only the note
			// count is updated.
			CommonAppCore.JobQueue.AddJob("ActivityDiagnosisRefresh", (s) => { return BeginRefresh(s, assignment, forceRefresh: false); }, "Activity");
		}

		public JobResult BeginRefresh(JobResult jobResult, AssignmentModel assignment = null, bool forceRefresh = false)
		{

			if (assignment == null)
			{
				assignment = _assignment;
			}

			// Reloads only when forced, when nothing is loaded yet, or when the current model has
			// no unsaved changes. This keeps a sync event from discarding edits.
			if (forceRefresh || ModelInstance == null || !ModelInstance.IsDirty())
			{
				var activityDiagnosis = ActivityDiagnosisModel.GetDiagnosis(assignment);
				// If no diagnosis exists, the method returns early: the model and selections stay
				// as they were and the note count is not updated.
				if (activityDiagnosis == null)
					return jobResult;
				_activity = CommonAppCore.DataConnection.Read<Activity>(activityDiagnosis.Pk);

				// Each code takes the DisplayText of the first cache entry with the same Code. If
				// no entry matches, the loaded display text stays.
				if (!string.IsNullOrWhiteSpace(activityDiagnosis.ReportedProblemCode))
				{
					var existingProblem = MobileService.Core.App.AppCore.ActivityProblemsCache.FirstOrDefault(x => x.Code == activityDiagnosis.ReportedProblemCode);
					if (existingProblem != null)
						activityDiagnosis.ReportedProblemDisplayText = existingProblem.DisplayText;
				}

				if (!string.IsNullOrWhiteSpace(activityDiagnosis.ExpectedProblemCode))
				{
					var existingProblem = MobileService.Core.App.AppCore.ActivityProblemsCache.FirstOrDefault(x => x.Code == activityDiagnosis.ExpectedProblemCode);
					if (existingProblem != null)
						activityDiagnosis.ExpectedProblemDisplayText = existingProblem.DisplayText;
				}

				if (!string.IsNullOrWhiteSpace(activityDiagnosis.ExpectedSolutionCode))
				{
					var existingSolution = MobileService.Core.App.AppCore.ActivitySolutionsCache.FirstOrDefault(x => x.Code == activityDiagnosis.ExpectedSolutionCode);
					if (existingSolution != null)
						activityDiagnosis.ExpectedSolutionDisplayText = existingSolution.DisplayText;
				}

				// Actual codes are resolved through ActivityDiagnosisModel, not through the caches
				// used above.
				selectedActualProblem = ActivityDiagnosisModel.GetProblem(activityDiagnosis.ActualProblemCode);

				selectedActualSolution = ActivityDiagnosisModel.GetSolution(activityDiagnosis.ActualSolutionCode);

				// The model is assigned only after all display text is filled. The derived
				// properties are then re-raised so the labels follow ActivityCall.
				ModelInstance = activityDiagnosis;

				RefreshDerivedBindings();
			}

			NumberOfNotes = ActivityNoteModel.GetNumberOfNotes(CommonAppCore.DataConnection, assignment.ServiceOrderCode, assignment.ActivityLineNumber, true);

			return jobResult;
		}

		public void UndoChanges()
		{

			// forceRefresh true reloads even a dirty model, which drops unsaved edits. With no
			// assignment it uses the stored one.
			CommonAppCore.JobQueue.AddJob("ActivityDiagnosisRefresh", (s) => { return BeginRefresh(s, forceRefresh: true); }, "Activity");
		}

		public void RefreshCachedLists(string listName = null)
		{

			// A null name rebuilds both lists, "Problem" or "Solution" rebuilds one, and any other
			// name rebuilds neither. Only entries whose Filter1 is "1" are offered. For example, a
			// cache of three problems with one such entry gives ActualProblems one item.
			if (listName == null || listName == "Problem")
			{
				ActualProblems = MobileService.Core.App.AppCore.ActivityProblemsCache.Where(x => x.Filter1 == "1").ToList();

			}

			if (listName == null || listName == "Solution")
			{
				ActualSolutions = MobileService.Core.App.AppCore.ActivitySolutionsCache.Where(x => x.Filter1 == "1").ToList();

			}
		}

		public override void Dispose()
		{

			// Subscriptions are released before the base disposes.
			_cacheClearedSubscription?.Dispose();
			_selectedServiceOrderSyncedSubscription?.Dispose();
			_addedNoteSubscription?.Dispose();
			_autoLogicalKeyTranslatedSubscription?.Dispose();

			base.Dispose();
		}

		public List<CodeDescriptionEntity> ActualProblems
		{

			get { return GetValue<List<CodeDescriptionEntity>>(); }
			set { SetValue(value); }
		}

		public List<CodeDescriptionEntity> ActualSolutions
		{

			get { return GetValue<List<CodeDescriptionEntity>>(); }
			set { SetValue(value); }
		}

		public ActivityDiagnosisModel ModelInstance
		{

			get { return GetValue<ActivityDiagnosisModel>(); }
			set { SetValue(value); }
		}

		public bool IsLinkedToCall
		{

			// True only when a model is loaded and its ActivityCall is not blank. The setter
			// ignores values, and change notice comes from RefreshDerivedBindings.
			get
			{
				return ModelInstance != null && !string.IsNullOrWhiteSpace(ModelInstance.ActivityCall);
			}
			set
			{
			}
		}

		public string SelectedActualProblemDisplayText
		{
			get
			{
				// An empty string is returned when no actual problem is resolved.
				var returnString = "";
				if (selectedActualProblem != null)
				{

					returnString = Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(nameof(Inspection), selectedActualProblem.Code, selectedActualProblem.Description);
				}
				return returnString;
			}
			set
			{
			}
		}

		public string SelectedActualSolutionDisplayText
		{
			get
			{
				var returnString = "";
				if (selectedActualSolution != null)
				{

					returnString = Dorveren.MobileX.Common.Model.ComposeReadableIdentifier(nameof(Inspection), selectedActualSolution.Code, selectedActualSolution.Description);
				}
				return returnString;
			}
			set
			{
			}
		}

		public int NumberOfNotes
		{

			get { return GetValue<int>(); }
			set { SetValue(value); }
		}

		public bool IsDirty
		{

			get
			{
				// False when no model is loaded.
				return ModelInstance?.IsDirty() ?? false;
			}
		}

		public string ActualProblemLabelText
		{

			get
			{
				// Linked activities use the "ActualProblem" label key, and others use "Problem".
				if (IsLinkedToCall)
					return CommonAppCore.LabelDictionary["ActualProblem"].LabelText;

				return CommonAppCore.LabelDictionary["Problem"].LabelText;
			}
		}

		public string ActualSolutionLabelText
		{

			get
			{
				if (IsLinkedToCall)
					return CommonAppCore.LabelDictionary["ActualSolution"].LabelText;

				return CommonAppCore.LabelDictionary["Solution"].LabelText;
			}
		}

		public void Update(Action<WriteResult> callBack = null)
		{
			// When there are no unsaved changes, nothing is queued and the callback runs at once
			// with a new WriteResult. Otherwise it runs with the job's result once the queued
			// update finishes.
			if (ModelInstance?.IsDirty() ?? false)
			{
				CommonAppCore.JobQueue.AddJob<WriteResult>("UpdateDiagnosis", (s) => { return BeginUpdate(s); },
					(r) =>
					{
						if (callBack != null)
						{
							callBack(r.Value);
						}
					}, "Activity");
			}
			else
			{
				callBack?.Invoke(new WriteResult());
			}
		}

		private JobResult<WriteResult> BeginUpdate(JobResult<WriteResult> jobResult)
		{
			// On success the derived bindings are raised again. An Inconsistent write state also
			// publishes a warning message. Other failures are only returned to the caller.
			WriteResult updateResult = ActivityDiagnosisModel.Update(CommonAppCore.DataConnection, ModelInstance);

			if (updateResult.IsSuccessful)
			{
				RefreshDerivedBindings();
			}
			else
			{
				if (updateResult.WriteState == WriteState.Inconsistent)
				{
					CommonAppCore.EventBus.Publish<ShowMessage>(new ShowMessage(this,
						CommonAppCore.LabelDictionary["RecordNotSavedDueToDatabaseInconsistency"].LabelText,
						CommonAppCore.LabelDictionary["RecordNotSaved"].LabelText,
						type: ShowMessage.Type.Warning));
				}
			}

			jobResult.Value = updateResult;
			return jobResult;
		}

		public void RefreshDerivedBindings()
		{

			RaisePropertyChanged(nameof(IsLinkedToCall));
			RaisePropertyChanged(nameof(SelectedActualProblemDisplayText));
			RaisePropertyChanged(nameof(SelectedActualSolutionDisplayText));
			RaisePropertyChanged(nameof(ActualProblemLabelText));
			RaisePropertyChanged(nameof(ActualSolutionLabelText));
			RaisePropertyChanged(nameof(IsDirty));
		}


		public void SubmitDiagnosis()
		{
			// The lambda reads _activity and ModelInstance when the job runs, not when it is
			// queued.
			CommonAppCore.JobQueue.AddJob("ActivityDiagnosisSubmit", (s) => { return BeginSubmitDiagnosis(s, _activity, ModelInstance); }, "Activity");
		}
		public JobResult BeginSubmitDiagnosis(JobResult jobResult, Activity readDiagnosis, ActivityDiagnosisModel updatedDiagnosis)
		{
			// Reads the stored activity again by key and passes it to Update on the earlier-read
			// entity. It then applies the edited model to the fresh entity through UpdateOnlyDirty
			// and saves it.
			var activity = CommonAppCore.DataConnection.Read<Activity>(updatedDiagnosis.Pk);
			readDiagnosis.Update(activity);
			readDiagnosis.IsDirty();
			activity.UpdateOnlyDirty(updatedDiagnosis);
			activity.Save(CommonAppCore.DataConnection, true);

			return jobResult;
		}

		public void OnActualProblemSelected()
		{
			// Expects a loaded model: it reads ModelInstance.ActualProblemCode directly.
			selectedActualProblem = ActivityDiagnosisModel.GetProblem(ModelInstance.ActualProblemCode);
			RefreshDerivedBindings();
		}

		public void OnActualSolutionSelected()
		{
			selectedActualSolution = ActivityDiagnosisModel.GetSolution(ModelInstance.ActualSolutionCode);
			RefreshDerivedBindings();
		}

		private void AddedNoteHandler(AddedNote addedNote)
		{
			// Recounts with the same arguments as BeginRefresh, using the assignment stored by
			// Initialize.
			NumberOfNotes = ActivityNoteModel.GetNumberOfNotes(CommonAppCore.DataConnection, _assignment.ServiceOrderCode, _assignment.ActivityLineNumber, true);
		}

		private void UpdateWithNewKey(AutoLogicalKeyTranslationExecuted x)
		{
			var translations = x.Content;
			// Passes the key translations to the stored assignment, so later reloads use the
			// translated keys.
			_assignment.UpdateWithNewKey(translations);
		}


	}
}
