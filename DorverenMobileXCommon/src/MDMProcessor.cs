/*
 * Applies MDM settings from an IMDMRetriever to the stored app settings and the stored managed
 * server list. The constructor registers OnSettingsUpdated as the retriever's update callback and
 * then processes the current settings once, so both paths go through ProcessSetting.
 * ProcessSetting compares the incoming values with CommonAppCore.AppSettings and the stored
 * servers, and only when something differs it queues a "ProcessSettings" job. That job runs
 * BeginProcessSettings, which writes the changes and then either publishes a sign-out or reports
 * impacted environments. The lock and _processesingSettings stop ProcessSetting from queuing a
 * second job until the first job's completion callback clears the flag.
 */
using System.Collections.Generic;
using System.Linq;
using Dorveren.MobileX.Common.BusinessRules;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.Lib;

namespace Dorveren.MobileX.Common
{
    public class MDMProcessor
	{
		CommonAppCore _commonAppCore;
		IMDMRetriever _mDMRetriever;
		/// <summary>
		/// Set to true under _processSettingsLock when a job is queued, and set back to false by
		/// that job's completion callback.
		/// </summary>
		private bool _processesingSettings = false;
		private object _processSettingsLock = new object();

		public MDMProcessor(CommonAppCore commonAppCore, IMDMRetriever mDMRetriever)
		{
			_commonAppCore = commonAppCore;
			_mDMRetriever = mDMRetriever;

			// Updates delivered after this call take the same ProcessSetting path as the initial
			// read below.
			_mDMRetriever.SetUpdatedSettingsAction(OnSettingsUpdated);

			ProcessSetting(_mDMRetriever.GetSettings());
		}

		private void OnSettingsUpdated(MDMSettings mDMSettings)
		{
			ProcessSetting(mDMSettings);
		}

		private void ProcessSetting(MDMSettings mDMSettings)
		{
			// Settings whose Read is false are ignored, so nothing is queued until the retriever
			// has filled them in.
			if (!mDMSettings.Read)
				return;

			lock (_processSettingsLock)
			{
				// While a job is pending, this update is dropped rather than deferred, and the
				// queued job keeps the settings it was given.
				if (_processesingSettings)
					return;

				bool jobRequired = false;

				// A null AllowCustomServerList counts as allowed. A change is therefore found when
				// a set value differs from the stored flag, or when the value is null and the
				// stored flag is false. For example, null against a stored false queues a job, and
				// BeginProcessSettings then resets the flag to true.
				if (mDMSettings.AllowCustomServerList.HasValue && mDMSettings.AllowCustomServerList.Value != CommonAppCore.AppSettings.AllowCustomServerList
					|| (!mDMSettings.AllowCustomServerList.HasValue && !CommonAppCore.AppSettings.AllowCustomServerList))
				{
					Logger.Info("MDM", "AllowCustomServerList has changed");

					jobRequired = true;
				}

				// A null ForcePasscode counts as off, so a null value against a stored true is a
				// change.
				if (mDMSettings.ForcePasscode.HasValue && mDMSettings.ForcePasscode.Value != CommonAppCore.AppSettings.ForcePasscode
					|| (!mDMSettings.ForcePasscode.HasValue && CommonAppCore.AppSettings.ForcePasscode))
				{
					Logger.Info("MDM", "ForcePasscode has changed");

					jobRequired = true;
				}

				var storedManagedServers = ManagedServer.GetManagedServers(CommonAppCore.PreferencesDataConnection);

				// Servers are matched by Name. A change is a name present only in MDM, a shared
				// name with a different Server, or a stored name that MDM no longer lists.
				if (mDMSettings.ManagedServersList.Any(x => !storedManagedServers.Any(stored => stored.Name == x.Name))
					|| mDMSettings.ManagedServersList.Any(x => storedManagedServers.Any(stored => stored.Name == x.Name && stored.Server != x.Server))
					|| storedManagedServers.Any(stored => !mDMSettings.ManagedServersList.Any(x => x.Name == stored.Name)))
				{
					Logger.Info("MDM", "ManagedServersList has changed");

					jobRequired = true;
				}

				if (jobRequired)
				{
					// Set before queuing, so later updates are skipped while this job is pending.
					_processesingSettings = true;

					// The completion callback ignores the job result r and always clears the flag.
					CommonAppCore.JobQueue.AddJob("ProcessSettings",
						s => BeginProcessSettings(s, mDMSettings),
						r => 
						{
							_processesingSettings = false;
						},
						new string[] { "AppSetting", "ManagedServers", JobQueue.GENERAL_FLAG });
				}
			}
		}

		/// <summary>
		/// Runs as the job body and returns jobResult unchanged. It applies the two flags, persists
		/// AppSettings, applies server adds, updates and removals, and then picks between sign-out
		/// and the environment check.
		/// </summary>
		public JobResult BeginProcessSettings(JobResult jobResult, MDMSettings mDMSettings)
		{
			string changedSettings = "MDM Settings changed (AllowCustomServerList: " + mDMSettings.AllowCustomServerList + " ForcePasscode: " + mDMSettings.ForcePasscode + " Managed Servers:";

			foreach (var managedServer in mDMSettings.ManagedServersList)
			{
				changedSettings += " " + managedServer.Name + " " + managedServer.Server;
			}

			changedSettings += ")";

			Logger.Info("MDM", changedSettings);

			if (Logger.IsInfoEnabled())
			{
				LogSettings(mDMSettings);
			}

			// settingsUpdated drives the environment check at the end. The three signout flags
			// record reasons to sign the current user out.
			bool settingsUpdated = false;
			bool signoutRequiredEnvriomentChange = false;
			bool signoutRequiredOnActiveEnvironmentChange = false;
			bool signoutRequiredForcePasscodeChange = false;

			if (mDMSettings.AllowCustomServerList.HasValue)
			{
				if (mDMSettings.AllowCustomServerList.Value != CommonAppCore.AppSettings.AllowCustomServerList)
				{
					// Allowing custom servers only sets the flag and leaves settingsUpdated false.
					if (mDMSettings.AllowCustomServerList.Value)
					{
						CommonAppCore.AppSettings.AllowCustomServerList = true;
					}
					else
					{
						CommonAppCore.AppSettings.AllowCustomServerList = false;

						settingsUpdated = true;

						// Once initialized, an active environment without a managed server uses a custom server,
						// which is no longer allowed.
						if (_commonAppCore.IsInitializationComplete && string.IsNullOrEmpty(CommonAppCore.CommonProfileEnvironmentSettings.ManagedServer))
						{
							signoutRequiredOnActiveEnvironmentChange = true;
						}
					}
				}
			}
			else if (!CommonAppCore.AppSettings.AllowCustomServerList)
			{
				// A null MDM value restores custom servers to allowed.
				CommonAppCore.AppSettings.AllowCustomServerList = true;
			}

			if (mDMSettings.ForcePasscode.HasValue)
			{
				if (mDMSettings.ForcePasscode.Value != CommonAppCore.AppSettings.ForcePasscode)
				{
					if (mDMSettings.ForcePasscode.Value)
					{
						CommonAppCore.AppSettings.ForcePasscode = true;

						// After initialization, forcing a passcode signs out a user whose profile
						// has no password, which is the same condition that Login's
						// HasRequiredProtection rejects.
						if (_commonAppCore.IsInitializationComplete && !CommonAppCore.Profile.IsPasswordProtected)
						{
							signoutRequiredForcePasscodeChange = true;
						}
					}
					else
					{
						CommonAppCore.AppSettings.ForcePasscode = false;
					}
				}
			}
			else if (CommonAppCore.AppSettings.ForcePasscode)
			{
				// A null MDM value clears a stored ForcePasscode.
				CommonAppCore.AppSettings.ForcePasscode = false;
			}

			// The flags are written before any server changes, so they are stored even when the
			// sign-out path is taken.
			CommonAppCore.AppSettings.Write(CommonAppCore.PreferencesDataConnection);

			var storedManagedServers = ManagedServer.GetManagedServers(CommonAppCore.PreferencesDataConnection);

			// These Where queries are deferred, so each Count() and foreach below evaluates them
			// again against storedManagedServers.
			var addManagedServers = mDMSettings.ManagedServersList.Where(x => !storedManagedServers.Any(stored => stored.Name == x.Name));
			var updateManagedServers = mDMSettings.ManagedServersList.Where(x => storedManagedServers.Any(stored => stored.Name == x.Name && stored.Server != x.Server));
			var removeManagedServers = storedManagedServers.Where(stored => !mDMSettings.ManagedServersList.Any(x => x.Name == stored.Name));

			foreach (var managedServer in addManagedServers)
			{
				ManagedServer.WriteManagedServer(CommonAppCore.PreferencesDataConnection, managedServer.Name, managedServer.Server);
			}

			// Additions alone do not set settingsUpdated; only updates and removals lead to the
			// environment check.
			if (updateManagedServers.Count() > 0 || removeManagedServers.Count() > 0)
			{
				settingsUpdated = true;
			}

			foreach (var managedServer in updateManagedServers)
			{
				ManagedServer.WriteManagedServer(CommonAppCore.PreferencesDataConnection, managedServer.Name, managedServer.Server);

				// An update to the active environment's server signs the user out whatever
				// AllowCustomServerList is. A removal below signs out only when custom servers are
				// not allowed.
				if (_commonAppCore.IsInitializationComplete && CommonAppCore.CommonProfileEnvironmentSettings.ManagedServer == managedServer.Name)
				{
					// signout since the server has changed
					signoutRequiredEnvriomentChange = true;
				}
			}

			foreach (var managedServer in removeManagedServers)
			{
				ManagedServer.RemoveManagedServer(CommonAppCore.PreferencesDataConnection, managedServer.Name);

				if (!CommonAppCore.AppSettings.AllowCustomServerList && _commonAppCore.IsInitializationComplete && CommonAppCore.CommonProfileEnvironmentSettings.ManagedServer == managedServer.Name)
				{
					// signout since the server has been deleted
					signoutRequiredOnActiveEnvironmentChange = true;
				}
			}

			// A sign-out takes precedence and skips the environment check. If a sign-out reason
			// exists but the user is not signed in, or initialization is not complete, control
			// falls through to the settingsUpdated branch.
			if ((signoutRequiredOnActiveEnvironmentChange || signoutRequiredEnvriomentChange || signoutRequiredForcePasscodeChange) && CommonAppCore.CommonProfileEnvironmentSettings.IsUserSignedIn && _commonAppCore.IsInitializationComplete)
			{
				CommonAppCore.EventBus.Publish(new CommenceSignout(this));
			}
			else if (settingsUpdated)
			{
				ManagedServerBusinessRules.CheckEnvironmentServers(out List<ProfileEnvironment> activeEnvironmentsImpacted, out List<ProfileEnvironment> environmentslImpacted);

				ManagedServerBusinessRules.MessageEnvironmentServers(activeEnvironmentsImpacted, environmentslImpacted);
			}


			return jobResult;
		}

		/// <summary>
		/// Unlike the summary in BeginProcessSettings, this prints "Null" for unset flags, and
		/// "Null" or "None" for a null or empty server list.
		/// </summary>
		private void LogSettings(MDMSettings mDMSettings)
		{
			string results = "MDM Settings changed (AllowCustomServerList: " +
				(mDMSettings.AllowCustomServerList.HasValue ? mDMSettings.AllowCustomServerList.ToString() : "Null") +
				" ForcePasscode: " + (mDMSettings.ForcePasscode.HasValue ? mDMSettings.ForcePasscode.ToString() : "Null") + " Managed Servers:";

			if (mDMSettings.ManagedServersList == null)
			{
				results += " Null";
			}
			else if (mDMSettings.ManagedServersList.Count == 0)
			{
				results += " None";
			}
			else
			{
				foreach (var managedServer in mDMSettings.ManagedServersList)
				{
					results += " " + managedServer.Name + " " + managedServer.Server;
				}
			}

			results += ")";

			Logger.Info("MDM", results);
		}
	}
}
