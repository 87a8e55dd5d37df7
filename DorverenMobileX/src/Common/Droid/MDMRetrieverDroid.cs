/*
 * Reads managed-app restrictions set by a device management provider and turns them into an
 * MDMSettings object. It does so on demand and each time Android broadcasts that the restrictions
 * changed. Each new instance unsubscribes the previous one, becomes the static Instance and
 * registers its broadcast receiver. While it is subscribed, a change broadcast reprocesses the
 * restrictions and passes the result to the action given to SetUpdatedSettingsAction. When it is
 * not subscribed, GetSettings returns a fresh default MDMSettings.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Interfaces;
using System.Collections.Generic;

namespace Dorveren.MobileX.Common.Droid
{
	public class MDMRetrieverDroid : IMDMRetriever
	{
		private static MDMRetrieverDroid _instance = null;
		private const string MDM_MANAGED_SERVER = "Managed Server";
		private const string MDM_MANAGED_SERVER_NAME = "Name";
		private const string MDM_MANAGED_SERVER_SERVER = "Server";
		private const string MDM_ALLOW_CUSTOM_SERVER_LIST = "Allow Custom Server List";
		private const string MDM_FORCE_PASSCODE = "Force Passcode";
		private const string MDM_FORCE_ANALYTICS = "Force Analytics";

		private RestrictionsManager _mRestrictionsManager;
		private Application _mApplication;
		private bool _mSubscribed;
		private BroadcastReceiver _mBroadcastReceiver;
		private Action<MDMSettings> _settingsUpdated;
		private object _subscribeLock = new object();

		public MDMRetrieverDroid()
		{
			_mRestrictionsManager = (RestrictionsManager)Module.MainActivity.Application.GetSystemService(Context.RestrictionsService);
			_mApplication = Module.MainActivity.Application;
			_mBroadcastReceiver = new MDMBroadcastReceiver(this);

			// One instance listens at a time: the earlier one's receiver is unregistered before
			// this one takes over.
			if (_instance != null)
			{
				_instance.Unsubscribe();
			}

			_instance = this;
			// Skipping processing loses nothing: _settingsUpdated is still null here, so there is
			// no one to notify.
			_instance.Subscribe(true);
		}

		public static MDMRetrieverDroid Instance
		{
			get { return _instance; }
		}

		public MDMSettings GetSettings()
		{
			return ProcessMDMRestrictionsInternal();
		}

		public void SetUpdatedSettingsAction(Action<MDMSettings> settingsUpdated)
		{
			_settingsUpdated = settingsUpdated;
		}

		private void OnApplicationRestrictionsChanged()
		{
			_settingsUpdated?.Invoke(ProcessMDMRestrictionsInternal());
		}

		MDMSettings ProcessMDMRestrictionsInternal()
		{
			MDMSettings instance = new MDMSettings();

			var bundle = _mRestrictionsManager?.ApplicationRestrictions;

			// Unsubscribed, missing bundle and pending restrictions all return the default
			// settings without setting Read.
			if (_mSubscribed == false)
			{
				return instance;
			}

			if (bundle == null)
			{
				// MDM related keys are set by MDM provider to false if empty
				return instance;
			}

			if (bundle.GetBoolean("restrictions_pending", false))
			{
				Logger.Error("MDM Error: wrong configuration");
				return instance;
			}

			Dictionary<string, string> readServerPairs = new Dictionary<string, string>();
			bool validServerToAdd = false;

			// Reads the keys "Managed Server 1", "Managed Server 2" and so on. Gaps are allowed up
			// to 9; from 10 on, the first missing key ends the loop. Example: with keys 1, 3 and
			// 12 present, servers 1 and 3 are read, and the loop stops at the missing key 10.
			// Empty values are skipped.
			for (int index = 1; ; ++index)
			{
				string serverListItemName = MDM_MANAGED_SERVER + " " + index;

				if (!bundle.ContainsKey(serverListItemName))
				{
					if (index > 9)
					{
						break;
					}

					continue;
				}

				var serverListItem = bundle.GetString(serverListItemName);

				if (string.IsNullOrEmpty(serverListItem))
				{
					continue;
				}

				readServerPairs[serverListItemName] = serverListItem;
			}



			if (readServerPairs != null && readServerPairs.Count > 0)
			{
				foreach (var pair in readServerPairs)
				{
					var serverListItemName = pair.Key;
					var serverListItem = pair.Value;

					// The bundle key, such as "Managed Server 3", becomes the server's Name; the
					// string value becomes Server.
					instance.ManagedServersList.Add(new ManagedServer() { Name = serverListItemName, Server = serverListItem });
				}
			}

			// Absent keys leave the MDMSettings defaults untouched.
			if (bundle.ContainsKey(MDM_ALLOW_CUSTOM_SERVER_LIST))
			{
			   instance.AllowCustomServerList = bundle.GetBoolean(MDM_ALLOW_CUSTOM_SERVER_LIST);
			}

			if (bundle.ContainsKey(MDM_FORCE_PASSCODE))
			{
			  instance.ForcePasscode = bundle.GetBoolean(MDM_FORCE_PASSCODE);
			}

			// Read marks that a restriction bundle was actually processed.
			instance.Read = true;

			return instance;
		}

		public void Subscribe(bool skipProcess = false)
		{
			lock (_subscribeLock)
			{
				if (_mSubscribed)
				{
					return;
				}

				// Set before processing, because ProcessMDMRestrictionsInternal returns defaults
				// while unsubscribed.
				_mSubscribed = true;

				if (!skipProcess)
				{
					_settingsUpdated?.Invoke(ProcessMDMRestrictionsInternal());
				}

                // The receiver fires on each restrictions change for as long as the subscription
                // lasts.
                _mApplication.RegisterReceiver(
                    _mBroadcastReceiver,
                    new IntentFilter(Intent.ActionApplicationRestrictionsChanged));
			}
		}

		public void Unsubscribe()
		{
			lock (_subscribeLock)
			{
				if (!_mSubscribed)
				{
					return;
				}

				_mSubscribed = false;

				_mApplication.UnregisterReceiver(_mBroadcastReceiver);
			}
		}

		private class MDMBroadcastReceiver : BroadcastReceiver
		{
			private MDMRetrieverDroid _mDMProcessor;

			public MDMBroadcastReceiver(MDMRetrieverDroid mDMProcessor)
			{
				_mDMProcessor = mDMProcessor;
			}

			public override void OnReceive(Context context, Intent intent)
			{
				if (intent.Action == Intent.ActionApplicationRestrictionsChanged)
				{
					// Forwards to the owning retriever, which reprocesses the bundle and calls the
					// update action if one is set.
					_mDMProcessor.OnApplicationRestrictionsChanged();
				}
			}
		}
	}
}
