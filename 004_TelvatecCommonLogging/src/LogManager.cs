/*
 * Builds one NLog LogFactory that every logger from this class shares. The static constructor
 * names a config file in the common application data folder after the app domain's friendly name.
 * If that file is missing, it exports an embedded nlog.config resource there, then loads it. If
 * any step fails, it falls back to an in-code CSV file target that records every level from Trace
 * up. It then hooks process exit and domain unload to clear the factory's configuration. GetLogger
 * wraps factory loggers in Logger objects, and Enabled switches the factory on or off.
 */
#define CODE_ANALYSIS

#region Using Directives

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Internal.Fakeables;
using NLog.Layouts;
using NLog.Targets;

#endregion

namespace Telvatec.Common.Logging
{
    /// <exclude/>
    /// <summary>
    ///   Wrapper for NLog-LogManager
    /// </summary>
    public sealed class LogManager
    {
        #region Private Fields

        /// <summary>
        /// Filled lazily by CurrentAppDomain and reused for both the config path lookup and the
        /// termination event hooks.
        /// </summary>
        [NonSerialized]
        private static IAppDomain _currentAppDomain;

        /// <summary>
        /// A static readonly field may be assigned more than once inside the static constructor,
        /// which is how the fallback below replaces a null left by a failed load.
        /// </summary>
        [NonSerialized]
        private static readonly LogFactory _factoryInstance;

        #endregion

        #region Constructors

        /// <summary>
        /// Runs once, before first use of any member. Because the last block rethrows, a failure
        /// there fails type initialization and makes every later access to LogManager throw.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Significant logic in .cctor()")]
        static LogManager()
        {
            InternalLogger.Trace("LogManager( )");

            // try to get the config from the old config-file location
            var nLogConfigFilePath = string.Empty;
            // Any failure in path lookup, resource export or XML parsing is logged and swallowed,
            // leaving _factoryInstance null so the fallback configuration is built instead.
            try
            {
                nLogConfigFilePath = GetNLogConfigFilePath();
                InternalLogger.Info("NLogConfigFilePath: {0}", nLogConfigFilePath);

                _factoryInstance = new LogFactory(new XmlLoggingConfiguration(nLogConfigFilePath));
            }
            catch(Exception exception)
            {
                InternalLogger.Error("Error getting ConfigFilePath: {0}", exception);
            }

            // Provide some method of reverting to the hardwired NLog config
            if(_factoryInstance == null)
            {
                var config = new LoggingConfiguration();

                using(var fileTarget = new FileTarget())
                {
                    fileTarget.Name = "file";
                    // ${tempdir} and ${processname} are NLog layout renderers, so each process
                    // writes its own CSV file under the temp directory.
                    fileTarget.FileName = "${tempdir}/TELVATEC GmbH/Logs/${processname}.csv";
                    // Each process start begins with an empty log file.
                    fileTarget.DeleteOldFileOnStartup = true;
                    fileTarget.KeepFileOpen = false;
                    // Encoding.Unicode writes UTF-16 little-endian.
                    fileTarget.Encoding = Encoding.Unicode;

                    var layout = new CsvLayout
                                 {
                                     Columns =
                                     {
                                         new CsvColumn("Time", "${longdate}"),
                                         new CsvColumn("Level", "${uppercase:${level}}"),
                                         new CsvColumn("Logger", "${logger}"),
                                         new CsvColumn("Message", "${message}"),
                                         new CsvColumn("Exception", "${exception:format=tostring}")
                                     }
                                 };

                    fileTarget.Layout = layout;

                    config.AddTarget("file", fileTarget);

                    // "*" matches every logger name, and Trace as the minimum level lets all
                    // levels through.
                    var rule = new LoggingRule("*", LogLevel.Trace, fileTarget);

                    config.LoggingRules.Add(rule);
                }

                _factoryInstance = new LogFactory(config);
            }

            try
            {
                // Failures here are rethrown rather than swallowed, unlike a failed config load.
                SetupTerminationEvents();
            }
            catch(Exception exception)
            {
                InternalLogger.Warn("Error setting up termination events: {0}", exception);

                throw;
            }
        }

        /// <summary>
        /// All members are static; the private constructor keeps callers from creating instances.
        /// </summary>
        private LogManager()
        {
            InternalLogger.Trace("LogManager( )");
        }

        #endregion

        #region Private Methods

        private static string GetNLogConfigFilePath()
        {
            InternalLogger.Trace("GetNLogConfigFilePath( )");

            // For an app domain named "Tool.exe", the path becomes the Logging folder plus
            // "Tool.exe", and ChangeExtension turns it into "Tool.config".
            var friendlyName = CurrentAppDomain.FriendlyName;

            // GetFolderPath returns no trailing separator, so the leading backslash is needed for
            // the concatenation.
            var dataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TELVATEC GmbH\\Common\\Logging\\";

            // check if directory exists
            if(!Directory.Exists(dataPath))
            {
                InternalLogger.Info("Create Directory: {0}", dataPath);

                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(dataPath);
            }

            // Get Filename
            var configFile = dataPath + friendlyName;
            configFile = Path.ChangeExtension(configFile, ".config");

            // Copy from resource
            try
            {
                // An existing file is never overwritten, so local edits to the exported config
                // survive restarts.
                if(!File.Exists(configFile))
                {
                    ExportFileFromResource(configFile);
                }
            }
            catch(Exception exception)
            {
                InternalLogger.Error("Error exporting Config file from resource: {0}", exception);

                // The rethrow reaches the static constructor's catch, which triggers the hardwired
                // fallback.
                throw;
            }

            return configFile;
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly")]
        private static void ExportFileFromResource(string destFileName)
        {
            // write nlog config file to default location
            InternalLogger.Info("ExportFileFromResource( {0} )", destFileName);

            var resources = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            var resourceName = string.Empty;

            foreach(var resource in resources)
            {
                // Takes the first manifest resource whose name contains "nlog.config" ignoring
                // case, for example a namespaced name ending in "nlog.config".
                if(resource.IndexOf("nlog.config", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    resourceName = resource;
                    break;
                }
            }

            // resourceName stays empty only when no resource matched.
            if(resourceName.Length < 1)
            {
                throw new FileNotFoundException("Did not find internal Resource: nlog.config");
            }

            var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

            if(resourceStream == null)
            {
                throw new InvalidOperationException("Could not open ManifestResourceStream");
            }

            using(var binaryReader = new BinaryReader(resourceStream))
            {
                // FileMode.Create truncates a file that already exists.
                using(var outFile = new FileStream(destFileName, FileMode.Create))
                {
                    var binaryWriter = new BinaryWriter(outFile);

                    // The whole resource is held in one buffer sized to the stream length.
                    var ba = new byte[resourceStream.Length];

                    resourceStream.Read(ba, 0, ba.Length);

                    binaryWriter.Write(ba);
                }
            }
        }

        private static IAppDomain CurrentAppDomain
        {
            get
            {
                InternalLogger.Trace("get_CurrentAppDomain");

                // The null-coalescing assignment stores the wrapper on the first call, and later
                // calls return it.
                return _currentAppDomain ?? (_currentAppDomain = AppDomainWrapper.CurrentDomain);
            }
        }

        private static void SetupTerminationEvents()
        {
            InternalLogger.Trace("SetupTerminationEvents( )");

            // Both events share one handler, so whichever fires clears the configuration.
            CurrentAppDomain.ProcessExit += TurnOffLogging;
            CurrentAppDomain.DomainUnload += TurnOffLogging;
        }

        private static void TurnOffLogging(object sender, EventArgs args)
        {
            InternalLogger.Trace("TurnOffLogging( {0}, {1} )", sender, args);

            InternalLogger.Info("Shutting down logging...");

            // Clearing the shared factory's configuration removes its targets and rules, so later
            // calls through any Logger wrapper have nowhere to write.
            _factoryInstance.Configuration = null;

            InternalLogger.Info("Logger has been shut down.");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// CallerMemberName cannot be used
        /// </summary>
        /// <returns>Logger named after the calling type</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger GetLogger()
        {
            // NoInlining keeps this method's own frame on the stack, so offset 1 is its direct
            // caller.
            InternalLogger.Trace("GetLogger( )");

            var name = string.Empty;
            Type frameType = null;

            // Walks outward from the caller and skips frames whose type lives in mscorlib.dll,
            // such as reflection or delegate plumbing. Called from MyApp.Worker.Run, offset 1
            // yields MyApp.Worker, the condition fails, and the logger name is "MyApp.Worker".
            for(var offset = 1; frameType == null || frameType.Module.Name.Equals("mscorlib.dll", StringComparison.OrdinalIgnoreCase); ++offset)
            {
                var frame = new StackFrame(offset);
                var method = frame.GetMethod();
                frameType = method.DeclaringType;

                // A method with no declaring type has no type name, so the method name is used
                // instead.
                if(frameType == null)
                {
                    name = method.Name;
                    break;
                }

                name = frameType.FullName;
            }

            InternalLogger.Info("NLog->GetLogger( {0} )", name);

            var loggerInstance = _factoryInstance.GetLogger(name);

            return new Logger(loggerInstance);
        }

        /// <exclude/>
        /// <summary>
        /// Get logger by name
        /// </summary>
        /// <param name="name">Name</param>
        /// <returns>Logger by name</returns>
        public static Logger GetLogger(string name)
        {
            // The name is passed to the factory unchecked.
            InternalLogger.Trace("GetLogger( {0} )", name);

            InternalLogger.Info("NLog->GetLogger( {0} )", name);

            var loggerInstance = _factoryInstance.GetLogger(name);

            return new Logger(loggerInstance);
        }

        /// <summary>
        /// Gets or sets a value indicating whether logging is enabled.
        /// </summary>
        /// <remarks>
        /// This property wraps the factory's DisableLogging and EnableLogging calls.
        /// <example>
        /// <code lang="C#">
        /// LogManager.Enabled = false;
        /// </code>
        /// </example>
        /// </remarks>
        public static bool Enabled
        {
            get
            {
                InternalLogger.Trace("get_Enabled");

                return _factoryInstance.IsLoggingEnabled();
            }
            set
            {
                InternalLogger.Trace("set_Enabled = {0}", value);

                // NLog keeps a nesting count of EnableLogging and DisableLogging calls, so one
                // call may not flip the state. After two earlier DisableLogging calls, setting
                // true calls EnableLogging twice before the loop exits.
                if(value)
                {
                    while(!Enabled)
                    {
                        _factoryInstance.EnableLogging();
                    }
                }
                else
                {
                    while(Enabled)
                    {
                        _factoryInstance.DisableLogging();
                    }
                }
            }
        }

        #endregion

    }
}
