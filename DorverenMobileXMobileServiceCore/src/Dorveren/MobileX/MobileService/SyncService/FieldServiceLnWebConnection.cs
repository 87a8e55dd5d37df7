using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Dorveren.LN.WebClient.Dll;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.LnConnection;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Localization;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;

namespace Dorveren.MobileX.MobileService.SyncService
{
	public class FieldServiceLnWebConnection : LnWebConnection<InitializeDataParameters>
	{
		#region LnConnection Methods and Properties

		public override InitializeDataParameters InitializeDataParametersProvider(string activity = null)
		{
			InitializeDataParameters initializeDataParameters = null;
			// No handshake is prepared while signing out. A null result means no initialize call
			// is made.
			if (CommonAppCore.IsSigningOut)
			{
				return initializeDataParameters;
			}
			// Any activity that starts with "syncservice" gets parameters. A null activity returns
			// null.
			if (activity != null && activity.StartsWith("syncservice"))
			{
				initializeDataParameters = new InitializeDataParameters()
				{
					BdeName = "MFS_Initialize",
					InitializePostProcessor = InitializePostProcess,
					ServiceEngineerId = AppCore.ProfileEnvironmentSettings.SettingsServiceEngineerId,
					AppProtocolVersion = 1,
				};
			}
			return initializeDataParameters;
		}

		/// <summary>
		/// Executes domain specific code on the result data returned from the "Inialize" functions
		/// on LN.
		/// </summary>
		/// <param name="initializationResult">The result structure returned by the "Initialize" function</param>
		/// <param name="errorMessage">Optional error message if invocation of "Initialize" function fails</param>
		/// <param name="activity">Optional activity initiating call to "Initialize" functions</param>
		/// <returns>A task evaluating to model containing the results from the "Initialize" functions</returns>
		private async Task<InitializeDataParameters> InitializePostProcess(InitializeDataParameters initializationResult, object errorMessage, string activity = null)
		{
			if (errorMessage == null)
			{
				// A null feature set takes the incompatible branch below and skips every
				// feature-migration step.
				Dictionary<string, bool> backendFeatures = initializationResult.BackendFeatures?.GetDictionary();
				if ((backendFeatures != null) &&
					 backendFeatures.ContainsKey("InitialFeature") &&
					 backendFeatures["InitialFeature"])
				{
					// The app protocol version is registered on the backend only when it reports
					// the initial feature.
					await InitAppVersionDLL();
				}
				else
				{
					initializationResult.InitializeDataParametersResult = InitializeDataParameters.InitializeDataParametersResultType.IncompatibleWithBackend;
					initializationResult.FieldServiceDataParametersResult = InitializeDataParameters.FieldServiceDataParametersResultType.OnlyInternalSessionAllowed;
					initializationResult.Message = CommonAppCore.MessageDictionary["MobileServiceNotSupportedByLn"];
				}

				// The engineer, company and multi-site checks run only for the exact activity
				// "syncservice", not for sub-activities such as "syncservice.initialload".
				if (activity == "syncservice")
				{
					// during and after an initial download/migration setting ProfileEnvironmentSetting.BackendCompany
					// has not had its Backend companies class invariant property set yet,
					// we need to check BackendCompany property before preceeding, otherwise we may throw an exception
					if (AppCore.ProfileEnvironmentSettings.BackendCompany != null)
					{
						// if after initial download ProfileEnvironmentSetting.BackendCompany was set has its
						// Backend company class invariant value set and do not match profile2 Company
						// then we ensure the profile2 SettingsServiceEngineerId is cleared so the
						// user can provide a service engineer that is valid to the 2nd company
						if (AppCore.ProfileEnvironmentSettings.BackendCompany != AppCore.ProfileEnvironmentSettings.Company)
						{
							AppCore.ProfileEnvironmentSettings.SettingsServiceEngineerId = null;
						}
					}

					// verify service engineer has not changed since last initial upload
					if (!String.IsNullOrEmpty(AppCore.CompanyPreferences.BackendServiceEngineerId) &&
						AppCore.CompanyPreferences.BackendServiceEngineerId != initializationResult.ServiceEngineerId)
					{
						initializationResult.InitializeDataParametersResult = InitializeDataParameters.InitializeDataParametersResultType.IncompatibleWithBackendDownSyncQueue;
						initializationResult.FieldServiceDataParametersResult = InitializeDataParameters.FieldServiceDataParametersResultType.ChangedServiceEngineer;
						initializationResult.Message = CommonAppCore.MessageDictionary["ServiceEngineerHasChanged", initializationResult.ServiceEngineerId, AppCore.CompanyPreferences.BackendServiceEngineerId] + Environment.NewLine + CommonAppCore.LabelDictionary["SyncOnlyInitialLoadIsPossible", "SyncServiceStatus"].LabelText;
					}

					// verify that MultiSiteActive has not change since last initial upload
					if (AppCore.CompanyPreferences.IsMultiSiteActive() != AppCore.CompanyPreferences.IsMultiSiteActive(initializationResult.MultiSiteActive))
					{
						Common.Logger.Info("MultiSiteActive changed. Disconnecting from LN. A full data download is needed.");
						FullDataDownload.SetFullDataDownloadNeeded(CommonAppCore.DataConnection, "MultiSiteActive");
						// Notify that a full data download is required
						CommonAppCore.EventBus.Publish(new FullDataDownloadRequired(this, CommonAppCore.MessageDictionary["MultiSiteIsActivated"]));
					}
				}

				// keep some legacey data migration features
				if (backendFeatures != null && !backendFeatures.ContainsKey("InstallationGroups")) // for legacy data migration
				{
					backendFeatures.Add("InstallationGroups", true);
				}
				if (backendFeatures != null && !backendFeatures.ContainsKey("BenchStock")) // for legacy data migration
				{
					backendFeatures.Add("BenchStock", true);
				}

				// Runs only when the recorded feature set differs from the received one. The two
				// legacy keys above are already added, so a backend that omits them still compares
				// equal to a store that has them set to true.
				if (backendFeatures != null && BackendFeature.AnyBackendFeaturesChanges(CommonAppCore.DataConnection,backendFeatures))
				{
					// Check if data migration needed..
					bool dataMigrationNeeded = DownSyncQueue.HasObjectsToProcess(CommonAppCore.DataConnection) ||
											   FullDataDownload.IsFullDataDownloadNeeded(CommonAppCore.DataConnection);

					CommonAppCore.MigrateTransactionData(backendFeatures);
					CommonAppCore.EventBus.Publish(new RefreshDownSyncJobTemplates(this, null)); // trigger refresh of down sync job templates

					// If we don't need transaction migration (e.g. data has been fully down synched once, new incremental feature on backend)
					// check if it is possible to enable relevant features for existing data or possible to migrate some data.
					if (!dataMigrationNeeded && DownSyncQueue.HasObjectsToProcess(CommonAppCore.DataConnection) && BackendFeature.GetBackendFeatures(CommonAppCore.DataConnection).Count > 0 && activity != "syncservice.initialload")
					{
						MobileService.Core.App.AppCore.Instance.NotifyMigrationDataUpdateAvailable = true;
					}
				}

				// This is reached only while the result is still Success. The incompatible-backend
				// and service-engineer-changed branches above leave the stored preferences
				// untouched. That keeps the old BackendServiceEngineerId so the mismatch is
				// detected again on the next start.
				if (initializationResult.InitializeDataParametersResult == InitializeDataParameters.InitializeDataParametersResultType.Success)
				{
					// After initial upload the "BackendServiceEngineerId" properties must be updated - this is just to detect service engineer changes later.
                    AppCore.CompanyPreferences.BackendServiceEngineerId = initializationResult.ServiceEngineerId;
                    AppCore.CompanyPreferences.FinancialCompany = initializationResult.FinancialCompany;
                    AppCore.CompanyPreferences.LocalCurrency = initializationResult.LocalCurrency;
                    AppCore.CompanyPreferences.LocalCurrencyDisplayFormat = initializationResult.LocalCurrencyDisplayFormat;
                    AppCore.CompanyPreferences.UserLanguageCode = initializationResult.UserLanguageCode;
                    AppCore.CompanyPreferences.MultiSiteActive = initializationResult.MultiSiteActive;
                    AppCore.CompanyPreferences.ItemsByBusinessPartnerImplemented = initializationResult.ItemsByBusinessPartnerImplemented;
                    if (AppCore.ProfileEnvironmentSettings.UseUserLanguage)
                    {
                        AppCore.ProfileEnvironmentSettings.ApplicationLanguageCode = initializationResult.UserLanguageCode;
                    }
                    Language.UpdateLanguages(initializationResult.Languages);
					// A non-empty engineer id is overwritten with the backend's id. A null id
					// stays null, including one cleared above for a different backend company, so
					// the user still has to pick one.
					if (!string.IsNullOrEmpty(AppCore.ProfileEnvironmentSettings.SettingsServiceEngineerId))
						AppCore.ProfileEnvironmentSettings.SettingsServiceEngineerId = initializationResult.ServiceEngineerId;
					// Settings are saved before the local tables are cleared, so the new
					// preferences are persisted even if one of the deletions throws.
					AppCore.Instance.SaveAllProfileSettings(false);
					// Removed Item data (supply chain 1) warehouse item state when backend server is enabled
					WarehouseItem.DeleteAllIfApplicable(CommonAppCore.DataConnection);
					ServiceInventoryOrder.DeleteAllIfApplicable(CommonAppCore.DataConnection);
					OrderedMaterialServiceCar.DeleteAllIfApplicable(CommonAppCore.DataConnection);
					OrderedMaterialServiceOrder.DeleteAllIfApplicable(CommonAppCore.DataConnection);
					WarehouseItemInventory.DeleteAllIfApplicable(CommonAppCore.DataConnection);
					Installation.DeleteAllIfApplicable(CommonAppCore.DataConnection);
					InstallationGroup.DeleteAllIfApplicable(CommonAppCore.DataConnection);
					PhysicalBreakdown.DeleteAllIfApplicable(CommonAppCore.DataConnection);
				}
			}
			else // errorMessage != null
			{
				// On a failed call, the raw error object becomes the message and only an internal
				// session is allowed.
				initializationResult.InitializeDataParametersResult = InitializeDataParameters.InitializeDataParametersResultType.IncompatibleWithBackend;
				initializationResult.FieldServiceDataParametersResult = InitializeDataParameters.FieldServiceDataParametersResultType.OnlyInternalSessionAllowed;
				initializationResult.Message = errorMessage;
			}

			return initializationResult;
		}

		private async Task InitAppVersionDLL()
		{
			DLLCall dllCallInitAppVersion = new DLLCall();
			dllCallInitAppVersion.DllName = "otssocdll8304";
			dllCallInitAppVersion.Function = "tssoc.dll8304.set.app.protocol.version";
			// This value matches AppProtocolVersion in InitializeDataParametersProvider, so both
			// should change together.
			dllCallInitAppVersion.Parameters = new DLLType[] { new IntParameter() { Value = 1 } };
			await LnDllWebClient.ExecuteDLLAsync(dllCallInitAppVersion);
		}

		#endregion
	}
}
