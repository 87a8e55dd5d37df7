/*
 * Wraps Serilog in a static facade that the app calls for tagged log entries. Initialize must run
 * first: it builds the global Serilog logger with writers supplied by the platform, sets the
 * level, and creates the SimpleLogManager that the LN web client reads through LogManagerFactory.
 * The level is held in two places, a shared Serilog level switch and the manager, and Initialize
 * and the LoggingLevel setter update both together. The setter also saves the level to the config
 * file that Initialize reads at the next start. Most named helpers add a tag and write at
 * Information.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Log;
using Dorveren.MobileX.Common.Interfaces;
using Dorveren.MobileX.Common.LNWebClientLogging;
using Dorveren.MobileX.Common.Lib;
using TinyIoC;
using SMLogger = Serilog.Log;
using SLogger = Serilog.ILogger;
using LoggerConfiguration = Serilog.LoggerConfiguration;
using Serilog.Core;
using Serilog;
using Serilog.Events;

namespace Dorveren.MobileX.Common
{
    public static class Logger
    {
        /// <summary>
        /// Holds the level read from or saved to the config file. It stays null until a file is
        /// loaded or the setter creates one.
        /// </summary>
        private static LoggerConfig _loggerConfig;

        // to control the levels with Serilog
        private static LoggingLevelSwitch _levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);

        // to be used by the LN code to control logging for browse por re-used code
        private static SimpleLogManager _manager;

        /// <summary>
        /// Unknown becomes Error, and a saved config replaces whatever level was passed in. The
        /// logger's minimum level is bound to the switch, so later changes apply to the live logger
        /// without rebuilding it.
        /// </summary>
        public static void Initialize(LoggingLevel loggingLevel = LoggingLevel.Unknown)
        {
            var level = loggingLevel;
            if(level == LoggingLevel.Unknown)
                level = LoggingLevel.Error;

            LoggerConfiguration config = new LoggerConfiguration();
            TinyIoCContainer.Current.Resolve<ICommonPlatform>().addWriters(config);
            _loggerConfig = LoggerConfig.LoadLoggerConfig(TinyIoCContainer.Current.Resolve<ICommonPlatform>());
            config.MinimumLevel.ControlledBy(_levelSwitch);

            if (_loggerConfig != null)
                level = _loggerConfig.Level;

            SetSerilogLevel(level);
            
            SMLogger.Logger = config.CreateLogger();

            _manager = new SimpleLogManager();
            _manager.Level = level;
            LogManagerFactory.LogManager = _manager;
            
            // The level is announced only at Info or Debug, because at Error level an Information
            // or Debug entry would be filtered out.
            if(level == LoggingLevel.Info)
                Info("Log level set to: " + level);
            if(level == LoggingLevel.Debug)
                Debug("Log level set to: " + level);
        }

        // Sets the overall Logging level for both Serilog and the SimpleLogger
        public static LoggingLevel LoggingLevel
        {
            get => GetSerilogLevel();
            // Initialize must have run, since this writes to the manager created there. A config
            // object is created if none was loaded, so the file exists after the first change.
            set
            {
                if (_loggerConfig == null)
                    _loggerConfig = new LoggerConfig();

                _loggerConfig.Level = value;
                LoggerConfig.SaveLoggerConfig(_loggerConfig, TinyIoCContainer.Current.Resolve<ICommonPlatform>());
                _manager.Level = value;
                SetSerilogLevel(value);
                Info("Log level set to: " + value);
            }
        }

        /// <summary>
        /// Debug and Info map to their Serilog levels; every other value, Unknown included, maps to
        /// Error.
        /// </summary>
        private static void SetSerilogLevel(LoggingLevel level)
        {
            switch (level)
            {
                case LoggingLevel.Debug: 
                    _levelSwitch.MinimumLevel = LogEventLevel.Debug;
                    break;
                case LoggingLevel.Info: 
                    _levelSwitch.MinimumLevel = LogEventLevel.Information;
                    break;
                case LoggingLevel.Error: 
                default:
                    _levelSwitch.MinimumLevel = LogEventLevel.Error;
                    break;
            }
        }
        
        /// <summary>
        /// Reverses SetSerilogLevel, so reading LoggingLevel reports the switch, and any other
        /// Serilog level reads as Error.
        /// </summary>
        private static LoggingLevel GetSerilogLevel()
        {
            switch (_levelSwitch.MinimumLevel)
            {
                case LogEventLevel.Debug: 
                    return LoggingLevel.Debug;
                case LogEventLevel.Information: 
                    return LoggingLevel.Info;
                case LogEventLevel.Error: 
                default:
                    return LoggingLevel.Error;
            }
        }

        public static Boolean IsDebugEnabled()
        {
            // Reads the manager rather than the switch; both hold the same level once Initialize
            // or the setter has run.
            return _manager.Level == LoggingLevel.Debug;
        }

        public static Boolean IsInfoEnabled()
        {
            // Compares the enum value with Info, so it depends on the numeric order of
            // LoggingLevel members.
            return _manager.Level >= LoggingLevel.Info;
        }
        
        ///////////////////////////////// debug ///////////////////////////////////////
        public static void Debug(string message)
        {
            SMLogger.Debug(message);
        }

        public static void Debug(string tag, string message)
        {
            // Uses a Serilog positional template, so Debug("Sync", "done") renders as "(Sync)
            // done".
            SMLogger.Debug("({0}) {1}", tag, message);
        }

        ///////////////////////////////// info ///////////////////////////////////////
        public static void Info(string message)
        {
            SMLogger.Information(message);
        }

        public static void Info(string tag, string message)
        {
            SMLogger.Information("({0}) {1}", tag, message);
        }

        ///////////////////////////////// warn ///////////////////////////////////////
        public static void Warn(string message)
        {
            SMLogger.Warning(message);
        }

        public static void Warn(string tag, string message)
        {
            SMLogger.Warning("({0}) {1}", tag, message);
        }

        ///////////////////////////////// error ///////////////////////////////////////
        public static void Error(string message)
        {
            SMLogger.Error(message);
        }

        public static void Error(string tag, string message)
        {
            SMLogger.Error("({0}), {1}", tag, message);
        }

        public static void Error(Exception e)
        {
            // Uses the exception's message as the log text.
            Error(e?.Message, e);
        }

        public static void Error(string message, Exception e)
        {
            // Logs the message with the exception attached, then walks the InnerException chain.
            // The walk stops at the first exception whose message is null or blank. Server
            // exceptions on the chain add their details to one buffer, which is written as a
            // second error entry only if something was added.
            SMLogger.Error(e,message);
            StringBuilder sb = new StringBuilder();
            for(Exception subException = e; subException != null && !string.IsNullOrWhiteSpace(subException.Message); subException = subException.InnerException)
            {
                CheckServerException(sb, subException);
            }
            if(sb.Length > 0)
                SMLogger.Error(sb.ToString());
        }

        // Utilized for troubleshooting server errors
        private static void CheckServerException(StringBuilder message, Exception subException)
        {
            // Exceptions of any other type add nothing.
            if (subException is ServerException serverException)
            {
                ServerExceptionHelper.AddServerErrorInfo(message, serverException);
            }
        }

        ///////////////////////////////// fatal ///////////////////////////////////////
        public static void Fatal(string message)
        {
            SMLogger.Fatal(message);
        }

        public static void Fatal(string tag, string message)
        {
            SMLogger.Fatal("({0}), {1}", tag, message);
        }

        ///////////////////////////////// activity ///////////////////////////////////////
        public static void Activity(string message)
        {
            Info("Activity", message);
        }

        ///////////////////////////////// sync ///////////////////////////////////////
        public static void Sync(string message)
        {
            Info("Sync", message);
        }

        public static void Sync(string message, params object[] args)
        {
            // Unlike JobQueue, a template that does not fit args throws FormatException back to
            // the caller.
            Sync(string.Format(message, args));
        }

        ///////////////////////////////// sync ///////////////////////////////////////
        public static void SyncTiming(string message)
        {
            Info("SyncTiming", message);
        }

        public static void SyncTiming(string message, params object[] args)
        {
            SyncTiming(string.Format(message, args));
        }

        ///////////////////////////////// syncparse ///////////////////////////////////////
        public static void SynParsec(string message)
        {
            Info("SyncParse", message);
        }

        public static void SyncParse(string message, params object[] args)
        {
            SynParsec(string.Format(message, args));
        }

        ///////////////////////////////// lock ///////////////////////////////////////
        public static void Lock(string message)
        {
            Info("Lock", message);
        }

        public static void Lock(string message, params object[] args)
        {
            Lock(String.Format(message, args));
        }

        /// <summary>
        /// log JobQueue activity
        /// </summary>
        /// <param name="message"></param>
        public static void JobQueue(string message, params object[] args)
        {
            // Formats only when arguments are given, so a message with literal braces and no args
            // is logged as is. If formatting throws, the unformatted template is logged instead.
            if (args.Count() > 0)
            {
                try
                {
                    message = String.Format(message, args);
                }
                catch
                {
                }
            }

            Info("JobQueue", message);
        }

        /// <summary>
        /// log JobQueue activity with tag
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="message"></param>
        public static void JobQueue(JobQueueLoggerTag tag, string message, params object[] args)
        {
            if (args.Count() > 0)
            {
                try
                {
                    message = String.Format(message, args);
                }
                catch
                {
                }
            }

            // The tag's ToString text is appended after "JobQueue:" to form the entry's tag.
            Info("JobQueue:"+tag.ToString(), message);
        }

        // global database connection gets set up earlier than setting the migration log, so
        // we need static methods to control the content.
        public static void MigrationError(string message)
        {
            Error("Migration", GetMigrationInfoPreFix() + message);
        }
        
        public static void MigrationMessage(string message)
        {
            Info("Migration", GetMigrationInfoPreFix() + message);
        }

        // Pass these messages to the log so that we have data on what is actually occurring
        public static void MigrationAction(string action, string table)
        {
            StringBuilder sb = new StringBuilder();
            
            // For ("Create", "Orders") this builds "Action: Create; Table: Orders", logged after
            // the company and user prefix.
            sb.Append("Action: ").Append(action).Append("; ")
                .Append("Table: ").Append(table);
            Info("MigrationAction", GetMigrationInfoPreFix()+ sb);
        }

        private static string GetMigrationInfoPreFix()
        {
            // Without profile environment settings the prefix is "[---, unknown] "; otherwise it
            // names the backend company and user.
            if (CommonAppCore.CommonProfileEnvironmentSettings != null)
                return "[" + CommonAppCore.CommonProfileEnvironmentSettings.BackendCompany + ", " +
                       CommonAppCore.CommonProfileEnvironmentSettings.BackendUserId + "] ";
            return "[---, unknown] ";
        }

        public static void ApplicationVersion(string version)
        {
            Info("Application version: " + version);
        }

        public static void Context()
        {
            // Profile is read without a null check, while missing web connection settings only
            // leave the user and company empty in the text.
            Logger.Info("Profile: " + CommonAppCore.Profile.ProfileCode +
                      ", Environment: " + CommonAppCore.Profile.CurrentEnvironmentCode +
                      ", User: " + CommonAppCore.LnWebConnectionSettings?.Username + ", Company: " +
                      CommonAppCore.LnWebConnectionSettings?.Company);
        }

        public static void TransactionSavePoint(string message)
        {
            // A message "x" renders as "(TransactionSavePoint)  : x".
            Info("TransactionSavePoint", " : " + message);
        }

        public static void Close()
        {
            // Flushes and disposes the Serilog sinks. Serilog then uses a silent logger, so
            // entries written afterwards are dropped until Initialize runs again.
            SMLogger.CloseAndFlush();
        }
    }
}
