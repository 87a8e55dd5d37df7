using System;
using System.Linq;
using Dorveren.MobileX.Common;
using Dorveren.MobileX.Common.Authentication;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.MobileService.Core;
using Dorveren.MobileX.MobileService.Core.App;
using Dorveren.MobileX.MobileService.Core.Entities;
using Dorveren.MobileX.MobileService.Core.Migration;
using Dorveren.MobileX.MobileService.Forms;
using Dorveren.MobileX.MobileService.Forms.MXNotificationService;
using Dorveren.MobileX.MobileService.SyncService;
using Dorveren.MobileX.MobileService.Views;
using Xamarin.Forms;

namespace Dorveren.MobileX.MobileService
{
    /// <summary>
    /// The program's start on every platform: sets the core going before login, shows the login
    /// page, runs the start-up after login and shows what the core publishes for the view layer.
    /// </summary>
    public class App : Application
    {
        /// <summary>Screen size in density-independent units, set by the platform before the App is created.</summary>
        public static double DisplayScreenWidth { get; set; }

        public static double DisplayScreenHeight { get; set; }

        public static double DisplayScaleFactor { get; set; }

        private bool _isStartingAfterLogin;

        public App()
        {
            MainThreadHelper.Initialize(Device.BeginInvokeOnMainThread);
            SubscribeToCoreMessages();
            InitializeCoreBeforeLogin();
            // The ION API sign-in: the code flow's page in the app's web view.
            AuthorizationCodeLoginWebViewCallback.LoginWebViewCallback = (url, redirectUri, loginDone)
                => OnMainThread(() => MainPage.Navigation.PushModalAsync(new LoginWebViewPage(url, redirectUri, loginDone)));
            ShowLogin();
        }

        /// <summary>
        /// The core's start before login, with the Mobile Service parts.
        /// </summary>
        public static void InitializeCoreBeforeLogin()
        {
            var syncService = (FieldServiceSyncService)AppCore.SyncService;
            AppCore.Instance.InitializeBeforeLogin(new InitializationObject
            {
                ApplicationName = Globals.ApplicationName,
                AppDatabaseMaintenance = new AppDatabaseMaintenance(),
                PreLoginLabels = new FieldServicePreLoginLabels(),
                LnWebConnection = new FieldServiceLnWebConnection(),
                SyncService = syncService,
                DownSyncJobTemplatesProvider = syncService.DownSyncJobTemplateProvider,
                DocumentTypeTemplates = syncService.DocumentTemplateProvider(),
                AppSpecificTablesMigrationConfigurator = new FieldServiceTablesMigrationConfigurator(),
                ParseBlockChanged = syncService.OnParseBlockChanged
            });
        }

        /// <summary>
        /// Shows an error that reached no handler; after an AppCloseException the app closes once
        /// the message is confirmed.
        /// </summary>
        public void OnUnhandledException(Exception e)
        {
            Logger.Error(e);
            var replyOptions = new MessageReplyOptions();
            replyOptions.Options.Add(new MessageReplyOption(CommonAppCore.LabelDictionary["OK"].LabelText, OptionType.Ok, x =>
            {
                if (e is AppCloseException)
                {
                    Quit();
                }
            }));
            CommonAppCore.EventBus.Publish(new ShowMessage(this, MessageResult.GetMessage(e), replyOptions: replyOptions, exception: e));
        }

        protected override void OnSleep()
        {
            AppCore.SyncService.OnSleep();
            AppCore.GpsLoggingService.OnSleep();
        }

        protected override void OnResume()
        {
            AppCore.SyncService.OnResume();
            AppCore.GpsLoggingService.OnResume();
        }

        private void ShowLogin()
        {
            MainPage = new NavigationPage(new LoginPage());
        }

        private void SubscribeToCoreMessages()
        {
            var eventBus = CommonAppCore.EventBus;
            eventBus.Subscribe<LoginSuccessfully>(m => OnMainThread(StartAfterLogin));
            // The first login to an environment connects to LN and reports through the connect
            // messages instead of the login ones.
            eventBus.Subscribe<ConnectedSuccessfully>(m => OnMainThread(StartAfterLogin));
            eventBus.Subscribe<LoginUnsuccessfully>(m => OnMainThread(() => ShowLoginRefused(m.Content)));
            eventBus.Subscribe<ConnectedUnsuccessfully>(m => OnMainThread(() => ShowLoginRefused(string.IsNullOrWhiteSpace(m.ExtendedMessage) ? m.Content : m.Content + Environment.NewLine + m.ExtendedMessage)));
            eventBus.Subscribe<OpenSyncViewCommand>(m => OnMainThread(OpenSyncView));
            eventBus.Subscribe<ShowMessage>(m => OnMainThread(() => Show(m)));
            eventBus.Subscribe<Alert>(m => OnMainThread(() => Notify(m)));
            // A sync that LN refused in part: the alert's action shows the up-sync errors.
            eventBus.Subscribe<ShowFunctionalSyncErrorDesktopAlert>(m => OnMainThread(() => Notify(new Alert(this, m.Content,
                CommonAppCore.LabelDictionary["Show"].LabelText.ToUpper(), x => OnMainThread(() => MainPage.Navigation.PushModalAsync(new UpSyncErrorPage()))))));
            eventBus.Subscribe<CommenceSignout>(m => OnMainThread(() => AppCore.Instance.SignOut()));
            eventBus.Subscribe<JobQueueFlushedAndConnectionsClosed>(m => OnMainThread(ShowLogin), m => CommonAppCore.IsSigningOut);
            eventBus.Subscribe<CloseApplication>(m => OnMainThread(Quit));
        }

        private static void OnMainThread(Action action) => Device.BeginInvokeOnMainThread(action);

        /// <summary>
        /// The start-up after login, then the agenda; AfterLoginActions opens the sync view when
        /// the data were never downloaded.
        /// </summary>
        private async void StartAfterLogin()
        {
            if (_isStartingAfterLogin || AppCore.Instance.HasAfterLoginInitialized)
            {
                return;
            }

            _isStartingAfterLogin = true;
            try
            {
                await AppCore.Instance.InitializeAfterLoginAsync();
                AppCore.SyncService.InitializeSyncService();
                AppCore.Instance.AfterLoginActions();
                MainPage = new MainShellPage();
                CommonAppCore.EventBus.Publish(new ApplicationStartFinished(this));
            }
            catch (Exception e)
            {
                OnUnhandledException(e);
            }
            finally
            {
                _isStartingAfterLogin = false;
            }
        }

        private void ShowLoginRefused(string message)
        {
            MainPage.DisplayAlert(CommonAppCore.LabelDictionary["FieldService"].LabelText, message, CommonAppCore.LabelDictionary["OK"].LabelText);
        }

        private void OpenSyncView()
        {
            if (!(MainPage.Navigation.ModalStack.LastOrDefault() is SyncPage))
            {
                MainPage.Navigation.PushModalAsync(new SyncPage());
            }
        }

        /// <summary>
        /// A message with up to two reply options is an alert, one with more an action sheet; the
        /// chosen option's follow-up runs after the answer.
        /// </summary>
        private async void Show(ShowMessage message)
        {
            var options = message.MessageReplyOptions?.Options.ToList() ?? new System.Collections.Generic.List<MessageReplyOption>();
            var text = string.IsNullOrWhiteSpace(message.ExtendedMessage) ? message.Message : message.Message + Environment.NewLine + message.ExtendedMessage;
            MessageReplyOption chosen;
            if (options.Count == 0)
            {
                await MainPage.DisplayAlert(message.Title, text, CommonAppCore.LabelDictionary["OK"].LabelText);
                return;
            }
            else if (options.Count == 1)
            {
                await MainPage.DisplayAlert(message.Title, text, options[0].Text);
                chosen = options[0];
            }
            else if (options.Count == 2)
            {
                var accept = options.FirstOrDefault(x => x.OptionType != OptionType.Cancel && !x.IsDefaultOption) ?? options[0];
                var cancel = options.First(x => x != accept);
                chosen = await MainPage.DisplayAlert(message.Title, text, accept.Text, cancel.Text) ? accept : cancel;
            }
            else
            {
                var answer = await MainPage.DisplayActionSheet(text, null, null, options.Select(x => x.Text).ToArray());
                chosen = options.FirstOrDefault(x => x.Text == answer) ?? options.FirstOrDefault(x => x.IsDefaultOption);
            }

            chosen?.PostProcess?.Invoke(chosen.PostProcessParameter);
        }

        private static void Notify(Alert alert)
        {
            DependencyService.Get<INotification>().Notify(new SnackToastNotification
            {
                Message = alert.Content,
                // Snackbar's long length.
                Duration = 0,
                ActionText = alert.ActionText,
                Action = alert.Action == null ? (Action<object>)null : x => alert.Action(alert)
            });
        }
    }
}
