/*
 * Wraps a session with the LN backend behind one object. ConnectToLnAsync builds an LNWebClient
 * from the stored settings, optionally runs an OAuth2 authorization-code login, connects, checks
 * the backend id, and only then creates the BDE, DLL and utility clients that every later call
 * uses. The Execute methods, CreateMobileId and RetrieveLastLocn follow one pattern: connect on
 * demand when a client is missing, run the call, reconnect once through TryReconnect on a
 * recognised connection error, then retry or return a result that carries the error. Failures are
 * turned into label texts in the _lastExceptionMessage fields and published as events on the
 * shared CommonAppCore event bus. Disconnecting is event-driven: DisconnectFromLn publishes a
 * message, and the subscription made in the constructor answers it with DisconnectAsync.
 * Initialize must supply settings before the first connect, or ConnectToLnAsync returns a
 * functional error.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Bde;
using Dorveren.LN.WebClient.Dll;
using Dorveren.MobileX.Common.Authentication;
using Dorveren.MobileX.Common.Entities;
using Dorveren.MobileX.Common.Lib;
using Dorveren.MobileX.Common.Security;
using Dorveren.MobileX.Common.Sync;
using Newtonsoft.Json;

namespace Dorveren.MobileX.Common.LnConnection
{
    /// <summary>
    /// Wrapper for LNWebClient
    /// </summary>
    [SuppressMessage("ReSharper", "CheckNamespace")]
    public abstract class LnWebConnection<I> : LnWebConnection where I : InitializeDataParameters, new()
    {
        /// <summary>
        /// Short, user-facing text of the most recent failure. ConnectToLnAsync resets it to null
        /// at the start and treats any non-blank value in its finally block as failure, so setting
        /// it on any path raises the failure event and disconnects a connected client.
        /// </summary>
        private string _lastExceptionMessage;
        /// <summary>
        /// Longer diagnostic text that goes with _lastExceptionMessage and is sent as
        /// ExtendedMessage of ConnectedUnsuccessfully. It often holds a list of possible causes
        /// followed by the chain of inner exception messages.
        /// </summary>
        private string _lastExceptionMessageExtended;
        /// <summary>
        /// Root client. The BDE, DLL and utility clients below are built from it after a successful
        /// connect, and DisconnectAsync clears them together with it when no other connect has
        /// replaced it in the meantime.
        /// </summary>
        private LNWebClient _lnWebClient;
        /// <summary>
        /// Created only once a connected LNWebClient exists. A null value here is one of the
        /// triggers for the on-demand connect in the Execute methods.
        /// </summary>
        private BDEWebClient _bdeWebClient;
        private DLLWebClient _dllWebClient;
        /// <summary>
        /// Built on top of _dllWebClient. CreateMobileId and IsConnectionLost take a non-null value
        /// as their sign of a usable connection, and RetrieveLastLocn does the same together with
        /// the client's Connected flag.
        /// </summary>
        private LNUtils _lnUtils;
        /// <summary>
        /// Survives across reconnects only as far as DisposeKeepGrant allows. ConnectToLnAsync
        /// calls that on the old handler before it may build a new one for OAuth2 authentication.
        /// </summary>
        private OAuth2Handler _oauth2Handler;
        /// <summary>
        /// Set by Initialize. ConnectToLnAsync reads credentials, URL, company and command from it,
        /// and after connecting writes the company reported by the server back into it.
        /// </summary>
        private LnWebConnectionSettings _lnWebConnectionSettings;
        /// <summary>
        /// Backing field for IsConnecting. The property publishes a change event only when the
        /// value actually flips.
        /// </summary>
        private bool _isConnecting;
        private readonly I _initializeDataParameters = new I();

        public const int SYSTEM_ERROR = -99;

        protected LnWebConnection()
        {
            // The DisconnectFromLn this connection announces ends its LN session.
            CommonAppCore.EventBus.Subscribe<DisconnectFromLn>(async m => await DisconnectAsync(), m => m.Sender == this);
        }

        /// <summary>
        /// Subclass hook that supplies the parameters for the initialisation BDE call made right
        /// after a successful connect. Returning null, or parameters with a blank BdeName, skips
        /// that call. The activity passed to ConnectToLnAsync is handed through unchanged.
        /// </summary>
        public abstract I InitializeDataParametersProvider(string activity = null);

        /// <summary>
        /// Only stores the settings and makes no connection. A later call replaces the settings
        /// used by the next ConnectToLnAsync, but the current session is left as it is.
        /// </summary>
        public void Initialize(LnWebConnectionSettings lnWebConnectionSettings)
        {
            _lnWebConnectionSettings = lnWebConnectionSettings;
        }

        /// <summary>
        /// Download file from the server to the current device
        /// </summary>
        /// <param name="localFilename">The local filename</param>
        /// <param name="serverFilename">The filename on the server</param>
        /// <returns>The length of the downloaded file, -1 when something wrong</returns>
        public async Task<long> DownloadFromServerAsync(string localFilename, string serverFilename)
        {
            // Stays -1 when there is no client or when any exception is caught. Exceptions are
            // logged and not rethrown, so callers only see -1.
            long downloadFileFromServerResult = -1;

            // Without a prior connect there is no client, and the method returns -1 without
            // creating the local file.
            if (_lnWebClient != null)
            {
                try
                {
                    using (Stream ostream = FileSystem.Current.CreateFile(localFilename))
                    {
                        // The server file is streamed straight into the newly created local file.
                        // The stream is disposed when the using block ends, whether the download
                        // succeeds or throws.
                        await _lnWebClient.DownloadFromServerAsync(serverFilename, ostream);
                        // Length is read after the download finishes and while the stream is still
                        // open. For example, a 2048-byte server file yields 2048.
                        downloadFileFromServerResult = ostream.Length;
                    }
                }
                catch (ServerException e)
                {
                    handleServerException(e);
                }
                catch (Exception e)
                {
                    handleGeneralException(e);
                }
            }

            return downloadFileFromServerResult;
        }

        /// <summary>
        /// Upload file to the server for the current device
        /// </summary>
        /// <param name="localFilename">The local filename</param>
        /// <param name="monitor">Monitor for progress reporting of uploads with periodic event firing</param>
        /// <param name="cancellationToken">Token to cancel this method gracefully, when the actual upload isn't cancelled yet</param>
        /// <remarks>The remote filename is returned.</remarks>
        /// <returns>UploadResult</returns>
        public async Task<UploadToServerResult> UploadToServerAsync(string localFilename, IUploadMonitor monitor = null, CancellationToken? cancellationToken = null)
        {
            // Returned even when no client exists. In that case RemoteFilename and UploadException
            // stay unset and IsConnectionLost stays false.
            UploadToServerResult uploadFileToServerResult = new UploadToServerResult();

            if (_lnWebClient != null)
            {
                try
                {
                    using (Stream istream = FileSystem.Current.OpenFileForRead(localFilename))
                    {
                        // The two-argument overload is used only when neither a monitor nor a
                        // token is given. Otherwise a missing token becomes CancellationToken.None
                        // so the monitoring overload can be called.
                        if (monitor == null && cancellationToken == null)
                        {
                            uploadFileToServerResult.RemoteFilename = await _lnWebClient.UploadToServerAsync(istream);
                        }
                        else
                        {
                            uploadFileToServerResult.RemoteFilename = await _lnWebClient.UploadToServerAsync(istream, monitor, cancellationToken ?? CancellationToken.None);
                        }
                    }
                }
                catch (ServerException e)
                {
                    uploadFileToServerResult.UploadException = e;
                    // The server can report the disconnect itself through ServerError. When
                    // ServerError is null, the upload counts as not disconnected at this point.
                    uploadFileToServerResult.IsConnectionLost = e.ServerError?.Disconnected ?? false;
                    handleServerException(e);
                }
                catch (Exception e)
                {
                    uploadFileToServerResult.UploadException = e;
                    // An inner SocketException is taken as proof of a lost connection, and no
                    // server probe follows in the finally block.
                    if (e.InnerException != null && e.InnerException is SocketException)
                    {
                        uploadFileToServerResult.IsConnectionLost = true;
                    }

                    handleGeneralException(e);
                }
                finally
                {
                    // Runs only when an error was caught and loss was not yet established. The
                    // probe goes through the global CommonAppCore.LnWebConnection using the device
                    // registration id, and as IsConnectionLost shows, a missing utility client, a
                    // negative answer or a thrown exception all report loss.
                    if (uploadFileToServerResult.UploadException != null && !uploadFileToServerResult.IsConnectionLost)
                    {
                        uploadFileToServerResult.IsConnectionLost = await CommonAppCore.LnWebConnection.IsConnectionLost(CommonAppCore.CommonCompanyPreferences.DeviceRegistrationId);
                    }
                }
            }

            return uploadFileToServerResult;
        }

        /// <summary>
        /// Only logs the exception. Unlike the connect path, it leaves _lastExceptionMessage and
        /// the result untouched. Server info and the server stack trace are added only when
        /// ServerError is present.
        /// </summary>
        private void handleServerException(ServerException ex)
        {
            StringBuilder exceptionData = new StringBuilder();
            exceptionData.Append("Exception: ServerException");
            exceptionData.AppendLine("Message:").Append(ex.Message);

            if (ex.ServerError != null)
            {
                exceptionData.AppendLine("ServerError Info:").Append(ex.ServerError.Info);
                exceptionData.AppendLine("ServerStackTrace:").Append(ex.ServerError.Stacktrace);
            }

            Logger.Error("ServerException", exceptionData.ToString());
        }

        /// <summary>
        /// MessageResult.GetMessageResult splits the exception into a message and an inner message,
        /// and both are logged together with the local stack trace.
        /// </summary>
        private void handleGeneralException(Exception ex)
        {
            StringBuilder exceptionData = new StringBuilder();

            exceptionData.Append("Exception: Exception");
            MessageResult messageResult = MessageResult.GetMessageResult(ex);
            exceptionData.AppendLine("Message:").Append(messageResult.Message);

            exceptionData.AppendLine(messageResult.InnerMessage);

            exceptionData.AppendLine("StackTrace:").Append(ex.StackTrace);

            Logger.Error("Exception", exceptionData.ToString());
        }

        /// <summary>
        /// Connect to LN server
        /// </summary>
        /// <param name="raiseEvents">Raise connect events yes/no</param>
        /// <param name="activity">The activity running</param>
        /// <returns>LnWebConnectionResult</returns>
        public async Task<LnWebConnectionResult> ConnectToLnAsync(bool raiseEvents = false, string activity = null)
        {
            // Each failure path sets ErrorLevel and Message on this object. The finally block
            // checks its IsSuccess to decide whether the activity is recorded.
            LnWebConnectionResult result = new LnWebConnectionResult();

            // Cleared so that the finally block reacts only to errors from this attempt and not to
            // text left over from an earlier call.
            _lastExceptionMessage = null;
            _lastExceptionMessageExtended = null;
            // Published before any validation, so listeners see an attempt even when it fails at
            // once on missing settings.
            CommonAppCore.EventBus.Publish(new TryingToConnectToBackend(this));
            // The previous client is disposed first. The new client built further down replaces
            // the reference.
            _lnWebClient?.Dispose();

            _oauth2Handler?.DisposeKeepGrant();

            // Missing or incomplete settings end the attempt as a functional error before any
            // network activity. This return comes before the try/finally, so no
            // ConnectedUnsuccessfully event is raised and IsConnecting is not reset here.
            if (_lnWebConnectionSettings == null || !_lnWebConnectionSettings.HasAllSettingsToConnect())
            {
                _lastExceptionMessage = CommonAppCore.LabelDictionary["EnterCredentials"].LabelText;

                result.ErrorLevel = LnWebConnectionErrorLevel.FunctionalError;
                result.Message = CommonAppCore.LabelDictionary["EnterCredentials"].LabelText;

                return result;
            }

            try
            {
                // Credentials are trimmed before use. If the constructor throws, the catch below
                // reports NotPossibleToConnectToLN and returns before the main try/finally, so it
                // raises the failure event itself when raiseEvents is true.
                _lnWebClient = new LNWebClient(_lnWebConnectionSettings.BaseUrl, CommonAppCore.ApplicationName)
                {
                    User = _lnWebConnectionSettings.Username?.Trim(),
                    Password = _lnWebConnectionSettings.EnteredPassword?.Trim(),
                    Environment = _lnWebConnectionSettings.Environment?.Trim()
                };
            }
            catch (Exception e)
            {
                result.Message = new Exception(CommonAppCore.LabelDictionary["NotPossibleToConnectToLN"].LabelText, e);
                _lastExceptionMessage = CommonAppCore.LabelDictionary["NotPossibleToConnectToLN"].LabelText;
                if (e.Message != null)
                {
                    // The extended text joins, with spaces, the label, the exception message, the
                    // inner message (empty if there is none) and the IncorrectConnectionSettings
                    // label.
                    _lastExceptionMessageExtended = _lastExceptionMessage + " " + e.Message + " " + e.InnerException?.Message + " " + CommonAppCore.LabelDictionary["IncorrectConnectionSettings"].LabelText;
                }

                result.ErrorLevel = LnWebConnectionErrorLevel.SystemError;

                Logger.Error(e);
                if (raiseEvents)
                {
                    CommonAppCore.EventBus.Publish(new ConnectedUnsuccessfully(this, _lastExceptionMessage) { ExtendedMessage = _lastExceptionMessageExtended });
                }

                return result;
            }

            // A password typed by the user wins. Only when none was entered is the stored Password
            // decrypted, with the username as the other input to
            // ProfileEnvironmentCredentialEncryptor.
            if (string.IsNullOrWhiteSpace(_lnWebClient.Password) && !string.IsNullOrWhiteSpace(_lnWebConnectionSettings.Password))
            {
                _lnWebClient.Password = ProfileEnvironmentCredentialEncryptor.Decrypt(_lnWebConnectionSettings.Username, _lnWebConnectionSettings.Password);
            }

            // Company 0 counts as not set and leaves the client's own default company in place.
            if (_lnWebConnectionSettings.Company != 0)
            {
                _lnWebClient.Company = _lnWebConnectionSettings.Company;
            }

            // The command is replaced only when the settings hold a non-blank BshellCommand.
            if (!string.IsNullOrWhiteSpace(_lnWebConnectionSettings.BshellCommand))
            {
                _lnWebClient.Command = _lnWebConnectionSettings.BshellCommand;
            }

            try
            {
                // With IonApi authentication, the OAuth2 handler is built from the settings' JSON,
                // and the authorization-code flow must succeed before the actual connect. A
                // failure publishes LoginUnsuccessfully and returns a SystemError.
                if (_lnWebConnectionSettings.IsAuthenticationViaIonApi)
                {
                    _oauth2Handler = InitializeOAuth2Handler();

                    IAuthenticatorFactory authenticatorFactory = new AuthorizationCodeAuthenticatorFactory(_oauth2Handler);
                    IAuthenticator authenticator = authenticatorFactory.CreateAuthenticator();
                    AuthenticationResult authenticationResult = await authenticator.HandleAuthenticationAsync();
                    if (!authenticationResult.IsSuccess)
                    {
                        result.Message = authenticationResult.ErrorMessage;
                        result.ErrorLevel = LnWebConnectionErrorLevel.SystemError;

                        CommonAppCore.EventBus.Publish(new LoginUnsuccessfully(this, authenticationResult.ErrorMessage, false, true, true));
                        // This return still runs the finally block. Because _lastExceptionMessage
                        // is still empty, that block raises no ConnectedUnsuccessfully and does
                        // not disconnect.
                        return result;
                    }
                }

                // The connect runs on a thread-pool task through ConnectNotAsync, which sets
                // IsConnecting. Exceptions from ConnectAsync come out at the await and land in the
                // catch clauses below. Because of ConfigureAwait(false), the rest of the method
                // may continue on a pool thread.
                Task connectTask = Task.Run(async () => { await ConnectNotAsync(); });
                await connectTask.ConfigureAwait(false);
                connectTask.Wait();

                // The secondary clients are created only for a client that really connected. If
                // ConnectAsync returned without connecting and without throwing, the method skips
                // to the finally block and returns the result as it stands.
                if (_lnWebClient != null && _lnWebClient.Connected)
                {
                    // All three helpers share the one connected LNWebClient, and LNUtils sits on
                    // the DLL client, so they must be rebuilt whenever _lnWebClient changes.
                    _bdeWebClient = new BDEWebClient(_lnWebClient);
                    _dllWebClient = new DLLWebClient(_lnWebClient);
                    _lnUtils = new LNUtils(_dllWebClient);

                    // The backend id check can refuse the connection. The result then already
                    // carries LnInitializationError and this return skips the rest. The finally
                    // block does not disconnect, because _lastExceptionMessage stays empty on this
                    // path.
                    if (!HandleBackendId(result, _lnWebClient.ConnectInfo, activity))
                    {
                        return result;
                    }

                    // Only for activities starting with "syncservice", and only when company
                    // preferences exist, is device registration handled and the registration id
                    // given to the BDE client as MobileId. Other activities leave MobileId unset.
                    if (activity != null && activity.StartsWith("syncservice") && CommonAppCore.CommonCompanyPreferences != null)
                    {
                        await CommonAppCore.HandleDeviceRegistrationAsync();

                        _bdeWebClient.MobileId = CommonAppCore.CommonCompanyPreferences.DeviceRegistrationId;
                    }

                    // Make sure the EnvironmentSettings are set to last connected, so that the database is created with the relevant names
                    // This could be different from the profile Company, for example if the authentication file had a different one
                    _lnWebConnectionSettings.Company = _lnWebClient.ConnectInfo.Company;
                    // User id, user description and the connected-once flag are copied from the
                    // server's connect info into the profile before initialisation runs.
                    CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId = _lnWebClient.ConnectInfo.Lnuser;
                    CommonAppCore.CommonProfileEnvironmentSettings.BackendUserDescription = _lnWebClient.ConnectInfo.LnuserDescription;
                    CommonAppCore.Profile.ConnectedAtLeastOnceToCurrentEnvironment = true;

                    if (raiseEvents)
                    {
                        // Raised before the initialisation BDE call. Listeners can therefore see
                        // ConnectedSuccessfully even when initialisation later fails and
                        // disconnects.
                        CommonAppCore.EventBus.Publish(new ConnectedSuccessfully(this, ""));
                    }

                    I initializeDataParameters = InitializeDataParametersProvider(activity);

                    if (initializeDataParameters != null && !string.IsNullOrWhiteSpace(initializeDataParameters.BdeName))
                    {
                        // The subclass parameters are sent as the request model of a show call on
                        // the BDE named by BdeName.
                        BDERequestData<I> initializeBdeData = new BDERequestData<I>(initializeDataParameters.BdeName);

                        initializeBdeData.BdeModel = initializeDataParameters;

                        // Re-enters ExecuteShowAsync from inside the connect. Its on-demand
                        // connect check passes because the clients were just built. No activity is
                        // passed, so any reconnect started from inside this call uses a null
                        // activity.
                        LnBdeResponseData<I> lnBdeResponseData = await ExecuteShowAsync(initializeBdeData);

                        // Default instance kept as the returned InitializeDataParameters in the
                        // failure branches, where no server model is available.
                        I initializeDataQueryResponse = new I();

                        if (lnBdeResponseData.IsSuccess)
                        {
                            initializeDataQueryResponse = lnBdeResponseData.QueryResponse.BdeModel;

                            // DmsImplemented is copied into the company preferences only after a
                            // successful show.
                            CommonAppCore.CommonCompanyPreferences.DmsImplemented = initializeDataQueryResponse.DmsImplemented;

                            if (initializeDataParameters.InitializePostProcessor != null)
                            {
                                // The post-processor receives the server's response model and the
                                // activity. It may set InitializeDataParametersResult on that
                                // model, which the check below reads.
                                await initializeDataParameters.InitializePostProcessor(initializeDataQueryResponse, null, activity);

                                // Any result from Cancel on is treated as a functional refusal. The
                                // connection is torn down and all clients are nulled, so the next
                                // request has to connect again from scratch.
                                if (initializeDataQueryResponse.InitializeDataParametersResult >= InitializeDataParameters.InitializeDataParametersResultType.Cancel)
                                {
                                    result.ErrorLevel = LnWebConnectionErrorLevel.FunctionalError;
                                    result.Message = initializeDataQueryResponse.Message;
                                    // Setting this text makes the finally block raise
                                    // ConnectedUnsuccessfully when events are requested.
                                    _lastExceptionMessage = MessageResult.GetMessageResult(initializeDataQueryResponse.Message).Message;

                                    result.InitializeDataParameters = initializeDataQueryResponse;

                                    // The clients are nulled here first, so the finally block's
                                    // disconnect check finds no client and does not publish
                                    // DisconnectFromLn a second time.
                                    DisconnectFromLn(true);
                                }
                            }

                            // Runs after a successful show. If the post-processor refused and the
                            // client was nulled, the backend company details are not written.
                            if (_lnWebClient != null && _lnWebClient.ConnectInfo != null)
                            {
                                CommonAppCore.CommonProfileEnvironmentSettings.BackendCompany = _lnWebClient.ConnectInfo.Company;
                                CommonAppCore.CommonProfileEnvironmentSettings.BackendCompanyDescription = _lnWebClient.ConnectInfo.Companydesc;
                            }
                        }
                        else
                        {
                            // There are two failure shapes. In the first, the server answered and
                            // reported failure. In the second, the nested show had to reconnect
                            // and that failed, leaving a ConnectionResult. Both record the
                            // messages and publish the disconnect event. The second also nulls the
                            // helper clients at once, which makes the Execute methods reconnect on
                            // their next call.
                            if (lnBdeResponseData.QueryResponse != null && !lnBdeResponseData.QueryResponse.IsSuccess)
                            {
                                result.ErrorLevel = LnWebConnectionErrorLevel.LnError;
                                result.Message = lnBdeResponseData.GetBdeResponseFailureMessage();
                                result.InitializeDataParameters = initializeDataQueryResponse;
                                MessageResult messageResult = MessageResult.GetMessageResult(result.Message);
                                _lastExceptionMessage = messageResult.Message;
                                _lastExceptionMessageExtended = messageResult.InnerMessage;

                                DisconnectFromLn();
                            }
                            else if (lnBdeResponseData.ConnectionResult != null)
                            {
                                result.ErrorLevel = LnWebConnectionErrorLevel.LnError;
                                result.Message = lnBdeResponseData.GetBdeResponseFailureMessage();
                                result.InitializeDataParameters = initializeDataQueryResponse;
                                MessageResult messageResult = MessageResult.GetMessageResult(result.Message);
                                _lastExceptionMessage = messageResult.Message;
                                _lastExceptionMessageExtended = messageResult.InnerMessage;

                                _bdeWebClient = null;
                                _dllWebClient = null;
                                _lnUtils = null;

                                DisconnectFromLn();
                            }
                        }
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                result.Message = e;
                result.ErrorLevel = LnWebConnectionErrorLevel.SystemError;

                // Checked first, so a missing password takes precedence over the inner-exception
                // codes.
                if (string.IsNullOrWhiteSpace(_lnWebClient.Password) && !_lnWebConnectionSettings.IsAuthenticationViaIonApi)
                {
                    _lastExceptionMessage = CommonAppCore.LabelDictionary["EnterPassword"].LabelText;
                }
                else if (e.InnerException?.HResult == -2146232000)
                {
                    _lastExceptionMessage = CommonAppCore.LabelDictionary["BackendIsNotRunning"].LabelText;
                    Logger.Error("InvalidOperationException: " + _lastExceptionMessage + "; " + e.Message + "; " + e.InnerException?.Message);
                }
                else if (e.InnerException?.HResult == -2146233079)
                {
                    SetIncorrectConnectionSettingsMessage(result, e);
                }
                else
                {
                    _lastExceptionMessage = e.Message + "; " + e.InnerException?.Message;
                    Logger.Error("InvalidOperationException: " + _lastExceptionMessage);
                }

                // Whatever was chosen replaces result.Message with the short text. This also
                // overwrites the three-line message that SetIncorrectConnectionSettingsMessage put
                // there.
                result.Message = _lastExceptionMessage;
            }
            catch (SecurityException e)
            {
                // Credential errors are recognised only by these two exact message texts, and any
                // other wording falls to the generic branch. With raiseEvents the short label is
                // returned. Without it, a second line asks the user to check the active
                // environment.
                if (e.Message == "Wrong username/password" || e.Message == "Authentication failed (wrong username/password)")
                {
                    result.HasIncorrectCredentials = true;
                    if (raiseEvents)
                    {
                        result.Message = CommonAppCore.LabelDictionary["IncorrectUsernamePassword"].LabelText;
                    }
                    else
                    {
                        StringBuilder errorMessage = new StringBuilder();
                        errorMessage.Append(CommonAppCore.LabelDictionary["IncorrectUsernamePassword"].LabelText);
                        errorMessage.AppendLine();
                        errorMessage.Append(CommonAppCore.LabelDictionary["MakeSureActiveEnvironmentIsCorrect"].LabelText);
                        result.Message = errorMessage.ToString();
                    }

                    _lastExceptionMessage = CommonAppCore.LabelDictionary["IncorrectUsernamePassword"].LabelText;
                }
                else
                {
                    // result.Message may already hold text from an earlier step, such as a failed
                    // initialisation. That text is then kept and mirrored into
                    // _lastExceptionMessage instead of the exception.
                    if (result.Message == null)
                    {
                        result.Message = e;
                        _lastExceptionMessage = e.Message + "; " + e.InnerException;
                    }
                    else
                    {
                        _lastExceptionMessage = result.GetMessageResult().Message;
                    }
                }

                // Every SecurityException, credential-related or not, is reported as a functional
                // error.
                result.ErrorLevel = LnWebConnectionErrorLevel.FunctionalError;
                Logger.Error("SecurityException: " + _lastExceptionMessage);
            }
            catch (ServerException e)
            {
                // The exception itself is the default message, and both branches below replace it.
                result.Message = e;
                result.ErrorLevel = LnWebConnectionErrorLevel.LnError;

                // A closed backend, as recognised by IsLnBackEndDown, is reported as not running
                // and does not set HasIncorrectCredentials.
                if (e.ServerError != null && IsLnBackEndDown(e.ServerError))
                {
                    // Message.Message = 'BdeManager Interface already closed' and Exception Message.Staktrace = 'System.ObjectDisposedException'
                    _lastExceptionMessage = CommonAppCore.LabelDictionary["BackendIsNotRunning"].LabelText;
                    result.Message = _lastExceptionMessage;
                    _lastExceptionMessageExtended = e.ServerError.Info;
                    Logger.Error("ServerError Info: " + e.ServerError.Info);
                    Logger.Error("ServerError Message: " + e.ServerError.Message);
                    Logger.Error("ServerStackTrace: " + e.ServerError.Stacktrace);
                }
                else
                {
                    _lastExceptionMessage = CommonAppCore.LabelDictionary["IncorrectConnectionSettings"].LabelText;

                    if (e.ServerError != null)
                    {
                        _lastExceptionMessageExtended = e.ServerError.Info + " " + e.ServerError.Message;
                        Logger.Error("ServerError Info: " + e.ServerError.Info);
                        Logger.Error("ServerError Message: " + e.ServerError.Message);
                        Logger.Error("ServerStackTrace: " + e.ServerError.Stacktrace);
                    }
                    else
                    {
                        _lastExceptionMessageExtended = e.Message + "; " + e.InnerException;
                        Logger.Error("ServerException: " + _lastExceptionMessageExtended);
                    }

                    // Any other server error is treated as incorrect settings.
                    // HasIncorrectCredentials is set, and the message combines the exception text
                    // with the environment hint.
                    result.HasIncorrectCredentials = true;
                    StringBuilder errorMessage = new StringBuilder(e.Message).AppendLine();
                    errorMessage.Append(CommonAppCore.LabelDictionary["MakeSureActiveEnvironmentIsCorrect"].LabelText);
                    result.Message = errorMessage.ToString();
                }
            }
            catch (HttpRequestException e)
            {
                // ErrorLevel is not set on this path. Only the messages, and through the fallback
                // HasIncorrectCredentials, are changed.
                HandleHttpRequestException(result, e);
            }
            catch (Exception e)
            {
                // HttpRequestExceptions wrapped one level deep get the same message choice.
                // Afterwards _lastExceptionMessage is overwritten with the raw message and inner
                // exception, while result.Message keeps the HTTP-specific text.
                Logger.Error(e);
                result.Message = e;

                if (e.InnerException != null && e.InnerException is HttpRequestException)
                {
                    HandleHttpRequestException(result, (HttpRequestException)e.InnerException);
                }

                result.ErrorLevel = LnWebConnectionErrorLevel.SystemError;
                _lastExceptionMessage = e.Message + "; " + e.InnerException;
            }
            finally
            {
                // Reset here as well as in ConnectNotAsync, because a throw from ConnectAsync
                // skips the reset there.
                IsConnecting = false;

                // A non-blank _lastExceptionMessage is the only failure signal here. It raises the
                // failure event when requested and, if the client did connect, drops it through
                // the event-driven disconnect.
                if (!string.IsNullOrWhiteSpace(_lastExceptionMessage))
                {
                    if (raiseEvents)
                    {
                        CommonAppCore.EventBus.Publish(new ConnectedUnsuccessfully(this, _lastExceptionMessage) { ExtendedMessage = _lastExceptionMessageExtended });
                    }

                    if (_lnWebClient != null && _lnWebClient.Connected)
                    {
                        DisconnectFromLn();
                    }
                }

                // The activity is remembered only on success, and DisconnectAsync clears it again.
                if (result.IsSuccess)
                {
                    CommonAppCore.LnConnectionActivity = activity;
                }
            }

            return result;
        }

        /// <summary>
        /// Picks messages for an HttpRequestException in priority order: certain inner or outer
        /// HResults give NotPossibleToConnectToLN with every possible cause, an IOException
        /// wrapping a socket error gives NotConnectedToLN without the settings hint, an
        /// AuthenticationException with a given HResult gives a certificate message, and anything
        /// else goes to the incorrect-settings handling. The first match returns early.
        /// </summary>
        private void HandleHttpRequestException(LnWebConnectionResult result, HttpRequestException e)
        {
            // No proper HTTP response was received, because perhaps no connection with LN Server could be established
            if (e.InnerException != null)
            {
                // HttpMessageHandler: Reported as WebException on desktop (for example when exceed the max request length in web.config of LN Server, see KB2137119)
                // We need some special handling here, because this does not lead to an indication of no connectivity with the network
                if (e.InnerException.HResult == -2146233079 || (e.InnerException is SocketException && e.HResult == -2147467259))
                {
                    _lastExceptionMessage = CommonAppCore.LabelDictionary["NotPossibleToConnectToLN"].LabelText;
                    _lastExceptionMessageExtended = CompileNoConnectionCausesMessage(e);

                    result.Message = new HttpRequestException(_lastExceptionMessage, new Exception(_lastExceptionMessageExtended));

                    Logger.Error(e);

                    return;
                }
            }

            if (InnerInnerExceptionIsSocketException(e))
            {
                _lastExceptionMessage = CommonAppCore.LabelDictionary["NotConnectedToLN"].LabelText;
                _lastExceptionMessageExtended = CompileNoConnectionCausesMessage(e, true);

                result.Message = new HttpRequestException(_lastExceptionMessage, new Exception(_lastExceptionMessageExtended));

                Logger.Error(e);

                return;
            }

            if (e.InnerException != null && e.InnerException is AuthenticationException && e.InnerException.HResult == -2146233087)
            {
                _lastExceptionMessage = CommonAppCore.LabelDictionary["NotPossibleToConnectToLN"].LabelText;
                StringBuilder extendedException = new StringBuilder();
                extendedException.Append(CommonAppCore.MessageDictionary["NoValidCertificateFound"]).AppendLine();
                extendedException.AppendLine().Append(CommonAppCore.MessageDictionary["RelatedErrorMessage"]).AppendLine();

                // Walks the chain from e.InnerException and stops at the first null or blank
                // message. The outer message is left out, and anything below a blank message is
                // dropped.
                for (Exception innerException = e.InnerException; innerException != null && !string.IsNullOrWhiteSpace(innerException.Message); innerException = innerException.InnerException)
                {
                    extendedException.Append(innerException.Message).AppendLine();
                }

                _lastExceptionMessageExtended = extendedException.ToString();

                result.Message = new HttpRequestException(CommonAppCore.LabelDictionary["NotPossibleToConnectToLN"].LabelText, new Exception(extendedException.ToString()));

                Logger.Error(e);

                return;
            }

            SetIncorrectConnectionSettingsMessage(result, e);
        }

        private static bool InnerInnerExceptionIsSocketException(HttpRequestException e)
        {
            // Exactly two levels are matched, and the innermost one by type name only. For
            // example, HttpRequestException → IOException → SocketException matches, while
            // HttpRequestException → SocketException does not; IsExpectedHttpRequestException
            // checks that direct case separately.
            return e.InnerException != null && e.InnerException is IOException && e.InnerException.InnerException != null && e.InnerException.InnerException.GetType().Name == "SocketException";
        }

        /// <summary>
        /// Compile the message about the connection errors
        /// </summary>
        /// <param name="e">The original exception</param>
        /// <param name="skipIncorrectSettingsMessage">Skip incorrect connection message. Use this when we know for sure that this is not the cause</param>
        /// <returns>The message about the possible causes for the connection errors</returns>
        private static string CompileNoConnectionCausesMessage(Exception e, bool skipIncorrectSettingsMessage = false)
        {
            StringBuilder extendedException = new StringBuilder();

            // The message is a header line, one "- " bullet per cause and an optional settings
            // bullet, followed by a blank line, the RelatedErrorMessage heading and the inner
            // messages.
            extendedException.Append(CommonAppCore.MessageDictionary["PossibleCauses"]).AppendLine();
            extendedException.Append("- ").Append(CommonAppCore.MessageDictionary["NoConnectionToANetwork"]).AppendLine();
            extendedException.Append("- ").Append(CommonAppCore.MessageDictionary["NoVpnConnection"]).AppendLine();
            extendedException.Append("- ").Append(CommonAppCore.MessageDictionary["ServerNotRunning"]).AppendLine();

            if (!skipIncorrectSettingsMessage)
            {
                extendedException.Append("- ").Append(CommonAppCore.LabelDictionary["IncorrectConnectionSettings"].LabelText).AppendLine();
            }

            extendedException.AppendLine().Append(CommonAppCore.MessageDictionary["RelatedErrorMessage"]).AppendLine();

            // For example, an exception whose inner message is "A" and whose next inner message is
            // "B" adds the lines "A" and "B" under RelatedErrorMessage.
            for (Exception innerException = e.InnerException; innerException != null && !string.IsNullOrWhiteSpace(innerException.Message); innerException = innerException.InnerException)
            {
                extendedException.Append(innerException.Message).AppendLine();
            }

            return extendedException.ToString();
        }

        /// <summary>
        /// Marks the result as a credentials or settings problem and builds a three-line message:
        /// the exception text, the IncorrectConnectionSettings label and the environment hint.
        /// Joining e.InnerException into a string uses its ToString, so the extended text includes
        /// the inner type and stack trace.
        /// </summary>
        private void SetIncorrectConnectionSettingsMessage(LnWebConnectionResult result, Exception e)
        {
            _lastExceptionMessage = CommonAppCore.LabelDictionary["IncorrectConnectionSettings"].LabelText;
            _lastExceptionMessageExtended = e.Message + "; " + e.InnerException;
            result.HasIncorrectCredentials = true;
            StringBuilder errorMessage = new StringBuilder(e.Message).AppendLine();
            errorMessage.Append(CommonAppCore.LabelDictionary["IncorrectConnectionSettings"].LabelText);
            errorMessage.AppendLine();
            errorMessage.Append(CommonAppCore.LabelDictionary["MakeSureActiveEnvironmentIsCorrect"].LabelText);
            result.Message = errorMessage.ToString();
            Logger.Error("Exception: " + _lastExceptionMessageExtended);
            Logger.Error("StackTrace: " + e.StackTrace);
        }

        /// <summary>
        /// Connect to LN Server without async operations
        /// </summary>
        /// <returns>True when succeeded, otherwise false</returns>
        private async Task<bool> ConnectNotAsync()
        {
            // Despite the name, this awaits ConnectAsync and is run through Task.Run by
            // ConnectToLnAsync. It returns true whenever it returns, and failures arrive only as
            // exceptions, which skip the reset to false.
            IsConnecting = true;
            await _lnWebClient.ConnectAsync();
            IsConnecting = false;

            return true;
        }

        /// <summary>
        /// Gets the BdeWebClient
        /// </summary>
        /// <returns>BdeWebClient when already created, else null</returns>
        public BDEWebClient BdeWebClient => _bdeWebClient;

        /// <summary>
        /// Gets the LNWebClient
        /// </summary>
        /// <returns>LNWebClient when already created, else null</returns>
        public LNWebClient LNWebClient => _lnWebClient;

        /// <summary>
        /// Gets the DLLWebClient
        /// </summary>
        /// <returns>DLLWebClient when already created, else null</returns>
        public DLLWebClient LnDllWebClient => _dllWebClient;

        /// <summary>
        /// Gets the LnUtils
        /// </summary>
        /// <returns>LnUtils when already created, else null</returns>
        public LNUtils LnUtils => _lnUtils;

        /// <summary>
        /// Returns connected
        /// </summary>
        public bool HasConnection => _lnWebClient != null && _lnWebClient.Connected;

        /// <summary>
        /// The setter is private and publishes IsConnectingToLnChanged only on a real change, so
        /// setting the same value again stays silent.
        /// </summary>
        public bool IsConnecting
        {
            get => _isConnecting;
            private set
            {
                if (_isConnecting != value)
                {
                    _isConnecting = value;
                    CommonAppCore.EventBus.Publish(new IsConnectingToLnChanged(this, _isConnecting));
                }
            }
        }

        public string DefaultActivity { get; set; }

        /// <summary>
        /// Disconnect from LN Server
        /// </summary>
        public void DisconnectFromLn(bool nullifyCLients = false)
        {
            // Without nullifying, the clients are kept; the event's handler (see the constructor)
            // disconnects them.
            if (nullifyCLients)
            {
                // With nullify, the clients are cleared and disposed before the event is
                // published. The handler's DisconnectAsync then finds no client to log out and
                // only clears LnConnectionActivity.
                _bdeWebClient = null;
                _dllWebClient = null;
                _lnUtils = null;
                _lnWebClient?.Dispose();
                _lnWebClient = null;
            }

            CommonAppCore.EventBus.Publish(new DisconnectFromLn(this));
        }

        /// <summary>
        /// Asynchronous logout from connected LN Server process
        /// </summary>
        public async Task DisconnectAsync()
        {
            Logger.Debug("Start method: LnWebConnection.DisconnectAsync");

            // The snapshot lets the method tell whether a connect replaced the client while the
            // logout was awaited. In that case the new client and its helpers are left alone.
            LNWebClient oldLnWebClient = _lnWebClient;

            if (_lnWebClient != null)
            {
                await _lnWebClient.DisconnectAsync();
            }

            if (oldLnWebClient == _lnWebClient)
            {
                _lnWebClient?.Dispose();
                _lnWebClient = null;

                _bdeWebClient = null;
                _dllWebClient = null;
                _lnUtils = null;
            }

            // Cleared in every case, even when a new connection replaced the client during the
            // await.
            CommonAppCore.LnConnectionActivity = null;

            Logger.Debug("End method: LnWebConnection.DisconnectAsync");
        }

        /// <summary>
        /// Change-, Delete- or CreateAsync
        /// </summary>
        /// <param name="bdeData">BDE Name and data</param>
        /// <param name="syncType">SyncType Create / Change / Delete</param>
        /// <param name="activity">The activity running</param>
        /// <remarks>Retries once after reconnecting when the exception is recognized as connection related exception</remarks>
        /// <returns>LnBdeResponseData</returns>
        public async Task<LnBdeResponseData<T>> ExecuteChangeAsync<T>(BDERequestData<T> bdeData, SyncType syncType, string activity = null)
        {
            Logger.Debug("Start method: LnWebConnection.ExecuteChangeAsync for BDE: " + bdeData?.BdeName);

            LnBdeResponseData<T> result = new LnBdeResponseData<T>();

            // Connects on demand when the client is missing or disconnected or the BDE client is
            // null. A failed connect returns at once, with ConnectionResult holding the reason and
            // QueryResponse left null.
            if (_lnWebClient == null || !_lnWebClient.Connected || _bdeWebClient == null)
            {
                result.ConnectionResult = await ConnectToLnAsync(false, activity);
                result.LogBdeResponseFailure();

                if (!result.ConnectionResult.IsSuccess)
                {
                    Logger.Debug("End method: LnWebConnection.ExecuteChangeAsync for BDE: " + bdeData?.BdeName + " . No success.");

                    return result;
                }
            }

            // The retry budget is two passes. A recognised connection error on the first pass
            // reconnects and loops, and on the second pass it gives up. For example, the first
            // call fails with a socket error, TryReconnect succeeds, retry becomes 0, the second
            // call succeeds and its response is returned.
            int retry = 1;
            while (retry >= 0 && result.QueryResponse == null && _bdeWebClient != null)
            {
                try
                {
                    // Every SyncType other than Create and Delete, including Change, goes to
                    // ExecuteChangeAsync.
                    switch (syncType)
                    {
                        case SyncType.Create:
                            result.QueryResponse = await _bdeWebClient.ExecuteCreateAsync(bdeData);
                            break;
                        case SyncType.Delete:
                            result.QueryResponse = await _bdeWebClient.ExecuteDeleteAsync(bdeData);
                            break;
                        default:
                            result.QueryResponse = await _bdeWebClient.ExecuteChangeAsync(bdeData);
                            break;
                    }
                }
                catch (HttpRequestException e)
                {
                    // Only connection-shaped HTTP errors are retried, and the extended message
                    // built by IsExpectedHttpRequestException becomes the returned error. Other
                    // HTTP errors are logged and rethrown.
                    if (IsExpectedHttpRequestException(e, out string errMessage))
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            result.ConnectionResult.Message = new HttpRequestException(errMessage, e);
                            Logger.Debug("End method: LnWebConnection.ExecuteChangeAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (ServerException e)
                {
                    // Server exceptions that carry a ServerError are retried whatever their
                    // content. After the final failure, a closed backend is reported as
                    // BackendIsNotRunning, and any other error returns the exception itself.
                    if (e.ServerError != null)
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            if (IsLnBackEndDown(e.ServerError))
                            {
                                result.ConnectionResult.Message = CommonAppCore.LabelDictionary["BackendIsNotRunning"].LabelText;
                            }
                            else
                            {
                                result.ConnectionResult.Message = e;
                            }

                            Logger.Debug("End method: LnWebConnection.ExecuteChangeAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (ObjectDisposedException e)
                {
                    // A disposed object counts as connection loss only when its ObjectName is
                    // "MobileAuthenticatedStream". Any other disposed object is rethrown.
                    if (e.ObjectName == "MobileAuthenticatedStream")
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            StringBuilder errorMessage = new StringBuilder(CommonAppCore.LabelDictionary["NotConnectedToLN"].LabelText).AppendLine().AppendLine();
                            errorMessage.Append(CompileNoConnectionCausesMessage(e, true));
                            result.ConnectionResult.Message = errorMessage;

                            Logger.Debug("End method: LnWebConnection.ExecuteChangeAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    _lastExceptionMessage = e.Message;
                    throw;
                }

                // Reached only after a successful call or a successful reconnect, because every
                // other path returns or throws inside the catch.
                retry--;
            }

            Logger.Debug("End method: LnWebConnection.ExecuteChangeAsync for BDE: " + bdeData?.BdeName);

            return result;
        }

        /// <summary>
        /// ListAsync without deserialization
        /// </summary>
        /// <param name="bdeData">BDE Name and data</param>
        /// <param name="dataAreaCallback">Delegate for DataArea</param>
        /// <param name="activity">The activity running</param>
        /// <remarks>Retries once after reconnecting when the exception is recognized as connection related exception</remarks>
        /// <returns>LnBdeResponse</returns>
        public async Task<LnBdeResponse> ExecuteRawListAsync<T>(BDERequestData<T> bdeData, DataAreaReceived dataAreaCallback, string activity = null)
        {
            Logger.Debug("Start method: LnWebConnection.ExecuteRawListAsync for BDE: " + bdeData?.BdeName);

            // Non-generic result, because the data arrives through the callback and is not
            // deserialized into a model.
            LnBdeResponse result = new LnBdeResponse();

            // Uses the same on-demand connect rule as ExecuteChangeAsync.
            if (_lnWebClient == null || !_lnWebClient.Connected || _bdeWebClient == null)
            {
                result.ConnectionResult = await ConnectToLnAsync(false, activity);
                result.LogBdeResponseFailure();

                if (!result.ConnectionResult.IsSuccess)
                {
                    Logger.Debug("End method: LnWebConnection.ExecuteRawListAsync for BDE: " + bdeData?.BdeName + " . No success.");

                    return result;
                }
            }

            int retry = 1;
            while (retry >= 0 && result.QueryResponse == null && _bdeWebClient != null)
            {
                try
                {
                    // The callback is handed to the BDE client unchanged. A retry after a
                    // reconnect repeats the whole request with the same callback.
                    result.QueryResponse = await _bdeWebClient.ExecuteRawListAsync(bdeData, dataAreaCallback);
                }
                catch (HttpRequestException e)
                {
                    // Uses the same two-pass retry and message rules as ExecuteChangeAsync.
                    if (IsExpectedHttpRequestException(e, out string errMessage))
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            result.ConnectionResult.Message = new HttpRequestException(errMessage, e);
                            Logger.Debug("End method: LnWebConnection.ExecuteRawListAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (ServerException e)
                {
                    if (e.ServerError != null)
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            if (IsLnBackEndDown(e.ServerError))
                            {
                                result.ConnectionResult.Message = CommonAppCore.LabelDictionary["BackendIsNotRunning"].LabelText;
                            }
                            else
                            {
                                result.ConnectionResult.Message = e;
                            }

                            Logger.Debug("End method: LnWebConnection.ExecuteRawListAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (ObjectDisposedException e)
                {
                    if (e.ObjectName == "MobileAuthenticatedStream")
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            StringBuilder errorMessage = new StringBuilder(CommonAppCore.LabelDictionary["NotConnectedToLN"].LabelText).AppendLine().AppendLine();
                            errorMessage.Append(CompileNoConnectionCausesMessage(e, true));
                            result.ConnectionResult.Message = errorMessage;

                            Logger.Debug("End method: LnWebConnection.ExecuteRawListAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    _lastExceptionMessage = e.Message;
                    throw;
                }

                retry--;
            }

            Logger.Debug("End method: LnWebConnection.ExecuteRawListAsync for BDE: " + bdeData?.BdeName);

            return result;
        }

        /// <summary>
        /// MethodAsync
        /// </summary>
        /// <param name="bdeData">BDE Name, method and data</param>
        /// <param name="bdeMethod">The name of the method</param>
        /// <param name="activity">The activity running</param>
        /// <remarks>Retries once after reconnecting when the exception is recognized as connection related exception</remarks>
        /// <returns>LnBdeResponseData</returns>
        public async Task<LnBdeResponseData<T>> ExecuteMethodAsync<T>(BDERequestData<T> bdeData, string bdeMethod, string activity = null)
        {
            Logger.Debug("Start method: LnWebConnection.ExecuteMethodAsync for BDE: " + bdeData?.BdeName + " " + bdeMethod);

            LnBdeResponseData<T> result = new LnBdeResponseData<T>();

            if (_lnWebClient == null || !_lnWebClient.Connected || _bdeWebClient == null)
            {
                result.ConnectionResult = await ConnectToLnAsync(false, activity);
                result.LogBdeResponseFailure();

                if (!result.ConnectionResult.IsSuccess)
                {
                    Logger.Debug("End method: LnWebConnection.ExecuteMethodAsync for BDE: " + bdeData?.BdeName + " . No success.");

                    return result;
                }
            }

            int retry = 1;
            while (retry >= 0 && result.QueryResponse == null && _bdeWebClient != null)
            {
                try
                {
                    // bdeMethod names the BDE method to run on the request. The result is
                    // deserialized into the same model type T.
                    result.QueryResponse = await _bdeWebClient.ExecuteMethodAsync(bdeData, bdeMethod);
                }
                catch (HttpRequestException e)
                {
                    // Recognised connection errors reconnect once and retry, and anything else is
                    // logged and rethrown.
                    if (IsExpectedHttpRequestException(e, out string errMessage))
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            result.ConnectionResult.Message = new HttpRequestException(errMessage, e);
                            Logger.Debug("End method: LnWebConnection.ExecuteMethodAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (ServerException e)
                {
                    if (e.ServerError != null)
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            if (IsLnBackEndDown(e.ServerError))
                            {
                                result.ConnectionResult.Message = CommonAppCore.LabelDictionary["BackendIsNotRunning"].LabelText;
                            }
                            else
                            {
                                result.ConnectionResult.Message = e;
                            }

                            Logger.Debug("End method: LnWebConnection.ExecuteMethodAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (ObjectDisposedException e)
                {
                    if (e.ObjectName == "MobileAuthenticatedStream")
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            StringBuilder errorMessage = new StringBuilder(CommonAppCore.LabelDictionary["NotConnectedToLN"].LabelText).AppendLine().AppendLine();
                            errorMessage.Append(CompileNoConnectionCausesMessage(e, true));
                            result.ConnectionResult.Message = errorMessage;

                            Logger.Debug("End method: LnWebConnection.ExecuteMethodAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    _lastExceptionMessage = e.Message;
                    throw;
                }

                retry--;
            }

            Logger.Debug("End method: LnWebConnection.ExecuteMethodAsync for BDE: " + bdeData?.BdeName);

            return result;
        }

        /// <summary>
        /// ShowAsync
        /// </summary>
        /// <param name="bdeData">BDE Name and data</param>
        /// <param name="activity">The activity running</param>
        /// <remarks>Retries once after reconnecting when the exception is recognized as connection related exception</remarks>
        /// <returns>LnBdeResponseData</returns>
        public async Task<LnBdeResponseData<T>> ExecuteShowAsync<T>(BDERequestData<T> bdeData, string activity = null)
        {
            Logger.Debug("Start method: LnWebConnection.ExecuteShowAsync for BDE: " + bdeData?.BdeName);

            LnBdeResponseData<T> result = new LnBdeResponseData<T>();

            // When ConnectToLnAsync calls this for its initialisation, the clients were just
            // built, so this check passes without connecting again.
            if (_lnWebClient == null || !_lnWebClient.Connected || _bdeWebClient == null)
            {
                result.ConnectionResult = await ConnectToLnAsync(false, activity);
                result.LogBdeResponseFailure();

                if (!result.ConnectionResult.IsSuccess)
                {
                    Logger.Debug("End method: LnWebConnection.ExecuteShowAsync for BDE: " + bdeData?.BdeName + " . No success.");

                    return result;
                }
            }

            int retry = 1;
            while(retry >= 0 && (result.QueryResponse == null && _bdeWebClient != null))
            {
                try
                {
                    // A show request returns the BDE's data for the given request model, typed as
                    // T.
                    result.QueryResponse = await _bdeWebClient.ExecuteShowAsync(bdeData);
                }
                catch (HttpRequestException e)
                {
                    // Follows the same retry and message rules as the other Execute methods.
                    if (IsExpectedHttpRequestException(e, out string errMessage))
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            result.ConnectionResult.Message = new HttpRequestException(errMessage, e);
                            Logger.Debug("End method: LnWebConnection.ExecuteShowAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (ServerException e)
                {
                    if (e.ServerError != null)
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            if (IsLnBackEndDown(e.ServerError))
                            {
                                result.ConnectionResult.Message = CommonAppCore.LabelDictionary["BackendIsNotRunning"].LabelText;
                            }
                            else
                            {
                                result.ConnectionResult.Message = e;
                            }

                            Logger.Debug("End method: LnWebConnection.ExecuteShowAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (ObjectDisposedException e)
                {
                    if (e.ObjectName == "MobileAuthenticatedStream")
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            StringBuilder errorMessage = new StringBuilder(CommonAppCore.LabelDictionary["NotConnectedToLN"].LabelText).AppendLine().AppendLine();
                            errorMessage.Append(CompileNoConnectionCausesMessage(e, true));
                            result.ConnectionResult.Message = errorMessage;

                            Logger.Debug("End method: LnWebConnection.ExecuteShowAsync for BDE: " + bdeData?.BdeName + " . No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    _lastExceptionMessage = e.Message;
                    throw;
                }

                retry--;
            }

            Logger.Debug("End method: LnWebConnection.ExecuteShowAsync for BDE: " + bdeData?.BdeName);

            return result;
        }

        /// <summary>
        /// Create a mobileId
        /// </summary>
        /// <param name="applicationName">The application name requesting the mobileId</param>
        /// <param name="deviceName">The unique identifier of the device</param>
        /// <param name="activity">The activity running</param>
        /// <remarks>Retries once after reconnecting when the exception is recognized as connection related exception</remarks>
        /// <returns>MobileId string</returns>
        public async Task<string> CreateMobileId(string applicationName, string deviceName, string activity = null)
        {
            Logger.Debug("Start method: LnWebConnection.CreateMobileId");

            string result = null;

            // Only _lnUtils is checked here, not the client's Connected flag, unlike
            // RetrieveLastLocn.
            if (_lnUtils == null)
            {
                LnWebConnectionResult connectResult = await ConnectToLnAsync(false, activity);

                if (!connectResult.IsSuccess)
                {
                    Logger.Debug("End method: LnWebConnection.CreateMobileId. No success.");

                    return result;
                }
            }

            int retry = 1;
            // The loop ends once a non-null id arrives. A null return without an exception is
            // called again: retry 1 gives null, retry 0 calls a second time, and then the loop
            // ends with whatever that call returned.
            while (retry >= 0 && result == null)
            {
                try
                {
                    result = await _lnUtils.createMobileId(applicationName, deviceName);
                }
                catch (HttpRequestException e)
                {
                    if (IsExpectedHttpRequestException(e, out string errMessage))
                    {
                        // A final failure returns null, and no error text reaches the caller
                        // through the result.
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            Logger.Debug("End method: LnWebConnection.CreateMobileId. No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (ServerException e)
                {
                    if (e.ServerError != null)
                    {
                        // After the final failure the exception is logged and null is returned. No
                        // message is set, because the method returns only the string.
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            Logger.Error(e);

                            IsLnBackEndDown(e.ServerError);

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    _lastExceptionMessage = e.Message;
                    throw;
                }

                retry--;
            }

            Logger.Debug("End method: LnWebConnection.CreateMobileId");

            return result;
        }

        /// <summary>
        /// Retrieves the previous custom query number
        /// </summary>
        /// <param name="mobileId">The mobile device id</param>
        /// <param name="activity">The activity running</param>
        /// <remarks>Retries once after reconnecting when the exception is recognized as connection related exception</remarks>
        /// <returns>LnLocnResponse</returns>
        public async Task<LnLocnResponse> RetrieveLastLocn(string mobileId, string activity = null)
        {
            Logger.Debug("Start method: LnWebConnection.RetrieveLastLocn");

            LnLocnResponse result = new LnLocnResponse();

            // Reconnects when the utilities are missing, or when a client exists but is no longer
            // connected.
            if (_lnUtils == null || (_lnWebClient != null && !_lnWebClient.Connected))
            {
                result.ConnectionResult = await ConnectToLnAsync(false, activity);
                if (!result.ConnectionResult.IsSuccess)
                {
                    Logger.Debug("End method: LnWebConnection.RetrieveLastLocn. No success.");

                    return result;
                }
            }

            int retry = 1;
            // LocnResponse is nullable, so the loop runs until a value arrives, the retries run
            // out or the utilities are gone.
            while (retry >= 0 && !result.LocnResponse.HasValue && _lnUtils != null)
            {
                try
                {
                    result.LocnResponse = await _lnUtils.retrieveLastLocn(mobileId);
                }
                catch (HttpRequestException e)
                {
                    if (IsExpectedHttpRequestException(e, out string errMessage))
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            result.ConnectionResult.Message = new HttpRequestException(errMessage, e);
                            Logger.Debug("End method: LnWebConnection.RetrieveLastLocn. No success.");

                            return result;
                        }
                    }
                    else
                    {
                        // Unlike the Execute methods, an unrecognised HTTP error here also records
                        // its message before being rethrown.
                        Logger.Error(e);
                        _lastExceptionMessage = e.Message;
                        throw;
                    }
                }
                catch (ServerException e)
                {
                    if (e.ServerError != null)
                    {
                        // After the final failure the exception is logged, and a closed backend is
                        // reported as BackendIsNotRunning.
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            Logger.Error(e);

                            if (IsLnBackEndDown(e.ServerError))
                            {
                                result.ConnectionResult.Message = CommonAppCore.LabelDictionary["BackendIsNotRunning"].LabelText;
                            }
                            else
                            {
                                result.ConnectionResult.Message = e;
                            }

                            Logger.Debug("End method: LnWebConnection.RetrieveLastLocn. No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (ObjectDisposedException e)
                {
                    if (e.ObjectName == "MobileAuthenticatedStream")
                    {
                        if (retry == 0 || !TryReconnect(e, 1, activity))
                        {
                            StringBuilder errorMessage = new StringBuilder(CommonAppCore.LabelDictionary["NotConnectedToLN"].LabelText).AppendLine().AppendLine();
                            errorMessage.Append(CompileNoConnectionCausesMessage(e, true));
                            result.ConnectionResult.Message = errorMessage;

                            Logger.Debug("End method: LnWebConnection.RetrieveLastLocn. No success.");

                            return result;
                        }
                    }
                    else
                    {
                        Logger.Error(e);
                        throw;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    _lastExceptionMessage = e.Message;
                    throw;
                }

                retry--;
            }

            Logger.Debug("End method: LnWebConnection.RetrieveLastLocn.");

            return result;
        }

        /// <summary>
        /// A light probe that never reconnects. Missing utilities, a negative last-locn answer or
        /// any exception all count as lost. For example, an answer of -1 gives true and 0 gives
        /// false.
        /// </summary>
        public async Task<bool> IsConnectionLost(string mobileId)
        {
            Logger.Debug("Start method: IsConnectionLost");

            bool connectionLost = false;
            if (_lnUtils == null)
            {
                connectionLost = true;
            }
            else
            {
                try
                {
                    if (await _lnUtils.retrieveLastLocn(mobileId) < 0)
                    {
                        connectionLost = true;
                    }
                }
                catch (Exception)
                {
                    connectionLost = true;
                }
            }

            if (connectionLost)
            {
                Logger.Debug("End method: IsConnectionLost. Result: No connection available anymore.");
            }
            else
            {
                Logger.Debug("End method: IsConnectionLost. Result: Connection available.");
            }

            return connectionLost;
        }

        /// <summary>
        /// Reconnect on connection related exceptions
        /// </summary>
        /// <param name="e">The exception</param>
        /// <param name="attempts">The number of retries</param>
        /// <param name="activity">The activity running</param>
        private bool TryReconnect(Exception e, int attempts = 1, string activity = null)
        {
            // The exception message is recorded even when the reconnect succeeds. With the default
            // attempts of 1, the loop makes one connect try: on success it returns true, and
            // otherwise the next pass sees attempts 0 and returns false. In general, attempts n
            // allows n connect tries.
            bool connected = false;

            _lastExceptionMessage = e.Message;

            for (; attempts >= 0 && !connected; attempts--)
            {
                if (attempts == 0)
                {
                    _lastExceptionMessage = e.Message;

                    return false;
                }
                else
                {
                    // Blocks the calling thread until ConnectToLnAsync finishes on the thread
                    // pool. No events are raised. ConnectToLnAsync catches most exceptions itself,
                    // but one that escapes would surface here wrapped in an AggregateException.
                    LnWebConnectionResult syncConnectResult = Task.Run(() => ConnectToLnAsync(false, activity)).Result;
                    if (syncConnectResult.IsSuccess)
                    {
                        connected = true;
                    }
                }
            }

            return connected;
        }

        private bool IsLnBackEndDown(ErrorResponse errorResponse)
        {
            // The backend counts as down only for these three exact server messages. Every other
            // ServerError is treated as a normal failure.
            if (errorResponse.Message == "BdeManager Interface already closed" || errorResponse.Message == "Unexpected close of BDEManager" || errorResponse.Message == "Connection already closed")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Classifies the exception by the first matching rule: an inner HResult, an IOException
        /// wrapping a socket error, a direct inner SocketException, or an outer HResult.
        /// Socket-based cases set connectionIssue, which drops the settings hint from the causes.
        /// For example, a direct inner SocketException returns true with NotConnectedToLN, a blank
        /// line and the causes list.
        /// </summary>
        private bool IsExpectedHttpRequestException(HttpRequestException exception, out string errMessage)
        {
            bool found = false;
            bool connectionIssue = false;
            errMessage = null;

            if (exception.InnerException != null && exception.InnerException.HResult == -2146233079)
            {
                errMessage = CommonAppCore.LabelDictionary["NotPossibleToConnectToLN"].LabelText;
                found = true;
            }
            else if (InnerInnerExceptionIsSocketException(exception))
            {
                errMessage = CommonAppCore.LabelDictionary["NotConnectedToLN"].LabelText;
                connectionIssue = true;
                found = true;
            }
            else if (exception.InnerException != null && exception.InnerException is SocketException)
            {
                errMessage = CommonAppCore.LabelDictionary["NotConnectedToLN"].LabelText;
                connectionIssue = true;
                found = true;
            }
            else if (exception.HResult == -2146233088)
            {
                errMessage = CommonAppCore.LabelDictionary["NotPossibleToConnectToLN"].LabelText;
                found = true;
            }

            if (found)
            {
                StringBuilder extendedErrMessage = new StringBuilder(errMessage).AppendLine().AppendLine();
                extendedErrMessage.Append(CompileNoConnectionCausesMessage(exception, connectionIssue));
                errMessage = extendedErrMessage.ToString();
            }

            return found;
        }

        private bool HandleBackendId(LnWebConnectionResult lnWebConnectionResult, ConnectResponse connectResponse, string activity)
        {
            bool result;
            // The local indicator is captured before BackendIndicator is overwritten with the
            // server's value, so the comparison and the null check below can tell the stored id
            // from the new one.
            string backendId = BackendId.LocalBackendIndicator;
            BackendId.BackendIndicator = connectResponse.BackendId;
            // Initial load and login accept any backend without comparing ids, and they do not
            // store the new id through Update here.
            if (activity == "syncservice.initialload" || activity == "login")
            {
                result = true;
            }
            else if (BackendId.IsCorrect())
            {
                // A matching backend with no stored local indicator yet gets the id saved to the
                // local database.
                if (backendId == null)
                {
                    BackendId.Update(CommonAppCore.DataConnection);
                }

                result = true;
            }
            else
            {
                // On a mismatch the result is marked, a full data download is flagged with the
                // reason "BackendChanged", and the event carries the company reported by the
                // server. Returning false makes ConnectToLnAsync stop.
                Logger.Info("Backend id does not match local backend id. Disconnecting from LN.");

                lnWebConnectionResult.ErrorLevel = LnWebConnectionErrorLevel.LnInitializationError;
                lnWebConnectionResult.HasCorrectBackend = false;

                FullDataDownload.SetFullDataDownloadNeeded(CommonAppCore.DataConnection, "BackendChanged");

                CommonAppCore.EventBus.Publish(new TriedToConnectToIncorrectBackend(this, connectResponse.Company));

                result = false;
            }

            return result;
        }

        /// <summary>
        /// Initialize OAuth2Handler
        /// </summary>
        /// <returns>The OAuth2Handler</returns>
        private OAuth2Handler InitializeOAuth2Handler()
        {
            // The handler is tied to the client just created in ConnectToLnAsync. Malformed
            // IonApiJson throws inside ConnectToLnAsync's try block and is reported there as a
            // SystemError by the generic catch.
            OAuth2Handler oauth2Handler = new OAuth2Handler(_lnWebClient);
            dynamic jsonObject = JsonConvert.DeserializeObject(_lnWebConnectionSettings.IonApiJson);
            oauth2Handler.LoadPropertiesFromJSON(jsonObject);
            return oauth2Handler;
        }
    }
}
