/*
 * Sets up log4net's root logger with a daily rolling log file in a Logs folder beside this
 * assembly, and with two console appenders: one writes to standard output and one to standard
 * error. Setup has to run first, because AddProjectAppender reads the main file appender's path
 * and ChangeLogDirectory does nothing while that appender is unset. The chosen console level is
 * kept in a static field. ApplyConsoleLogLevel turns it into filters on both console appenders
 * whenever the level changes or the appenders are created.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Siemens.TiaPortal.OpennessContracts.Enums;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public class Logger
    {
        private static RollingFileAppender _rollingFileAppender;
        private static ConsoleAppender _consoleAppender;
        private static ConsoleAppender _errorConsoleAppender;
        /// <summary>
        /// With the default Info level, standard output shows Info through Warn until SetLogLevel
        /// changes it.
        /// </summary>
        private static ConsoleLogLevel _consoleLogLevel = ConsoleLogLevel.Info;

        public static void Setup()
        {
            var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();

            PatternLayout loggingPatternLayout = GetPatternLayout();

            // This is the directory of the loaded assembly file, and the log goes into its Logs
            // subfolder.
            var assemblyLocation = new FileInfo(typeof(Logger).Assembly.Location).DirectoryName;

            // With date rolling, the file is rolled on a new day and given a suffix in the
            // -yyyy-MM-dd form. MinimalLock opens the file only for each write, and ImmediateFlush
            // writes each event without buffering.
            RollingFileAppender roller = new RollingFileAppender
            {
                File = assemblyLocation + "\\"+"Logs"+"\\"+ "TiaScriptingPython.log",
                ImmediateFlush = true,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = "-yyyy-MM-dd",
                LockingModel = new FileAppender.MinimalLock(),
                Name = "TiaScriptingModuleAppender",
                Layout = loggingPatternLayout
            };
            _rollingFileAppender = roller;
            // log4net only applies the properties set above once ActivateOptions is called.
            _rollingFileAppender.ActivateOptions();

            hierarchy.Root.AddAppender(_rollingFileAppender);

            EnableConsoleAppenders();

            // The root level is All, so every event reaches the appenders, and the console filters
            // decide what is shown.
            hierarchy.Root.Level = Level.All;
            hierarchy.Configured = true;
        }


        /// <summary>
        /// The argument is a full file path rather than a directory. Before Setup the call does
        /// nothing.
        /// </summary>
        public static void ChangeLogDirectory(string newLogFullPath)
        {
            if (_rollingFileAppender != null)
            {
                _rollingFileAppender.File = newLogFullPath;
                // Activating again closes the old file and opens the one at the new path.
                _rollingFileAppender.ActivateOptions();
            }
        }

        /// <summary>
        /// Adds an extra log named Upgrader_&lt;projectName&gt;_&lt;timestamp&gt;.log, with the
        /// timestamp in yyyyMMddTHHmmss form, next to the main log. It needs Setup to have run,
        /// because it reads the main appender's file path. Each call adds another appender to the
        /// root, and this class keeps no reference to it.
        /// </summary>
        public static void AddProjectAppender(string projectName)
        {
            var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();

            var patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%date [%thread] %-5level %logger %method - %message%newline";
            patternLayout.ActivateOptions();

            var name = DateTime.Now.ToString("yyyyMMddTHHmmss");

            var parentDirectory = new FileInfo(_rollingFileAppender.File).DirectoryName;
            
            RollingFileAppender roller = new RollingFileAppender
            {
                File = parentDirectory + "\\" + "Upgrader_" + projectName + "_" + name + ".log",
                ImmediateFlush = true,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = "-yyyy-MM-dd",
                LockingModel = new FileAppender.MinimalLock(),
                Name = "TiaPortalProjectUpgraderAppender",
                Layout = patternLayout
            };

            roller.ActivateOptions();
            hierarchy.Root.AddAppender(roller);
        }

        public static void SetLogLevel(ConsoleLogLevel level)
        {
            _consoleLogLevel = level;
            // Apply level filtering right away if console is already set up
            ApplyConsoleLogLevel();
        }

        /// <summary>
        /// Takes both console appenders off the root and closes them. The fields still point to the
        /// closed objects, but EnableConsoleAppenders looks the appenders up by name on the root,
        /// so it builds new ones.
        /// </summary>
        public static void DisableConsoleAppenders()
        {
            var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();
            if (_consoleAppender != null)
            {
                hierarchy.Root.RemoveAppender(_consoleAppender);
                _consoleAppender.Close();
            }

            if (_errorConsoleAppender != null)
            {
                hierarchy.Root.RemoveAppender(_errorConsoleAppender);
                _errorConsoleAppender.Close();
            }

            hierarchy.Configured = true;
        }

        public static void EnableConsoleAppenders()
        {
            // The check by name stops a second call from adding the appenders again and printing
            // every line twice.
            if (!IsConsoleAppenderEnabled())
            {
                var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();
                var patternLayout = GetPatternLayout();

                _consoleAppender = new ConsoleAppender
                {
                    Layout = patternLayout,
                    Name = "TiaScriptingModuleConsoleAppender",
                    Threshold = Level.All
                };

                _errorConsoleAppender = new ConsoleAppender
                {
                    Layout = patternLayout,
                    Name = "TiaScriptingModuleErrorConsoleAppender",
                    Target = "Console.Error",
                    Threshold = Level.All
                };

                // Filters are set before the appenders are attached, so no event gets through
                // unfiltered.
                ApplyConsoleLogLevel();

                hierarchy.Root.AddAppender(_consoleAppender);
                hierarchy.Root.AddAppender(_errorConsoleAppender);

                hierarchy.Configured = true;
            }
        }

        /// <summary>
        /// If the console appenders don't exist yet, this returns at once. The stored level is then
        /// applied when EnableConsoleAppenders creates them.
        /// </summary>
        private static void ApplyConsoleLogLevel()
        {
            if (_consoleAppender == null || _errorConsoleAppender == null)
            {
                return;
            }

            // Clearing first stops repeated level changes from piling up filters. Each
            // LevelRangeFilter lets through events inside its range and drops all others.
            _consoleAppender.ClearFilters();
            _errorConsoleAppender.ClearFilters();

            // Error and Fatal always go to standard error only, at every level. Standard output
            // shows nothing for Silent, Warn for Minimal, Info to Warn for Info, and Debug to Warn
            // for Verbose or any other value. For example, under Minimal a Warn event goes only to
            // standard output and an Info event is shown nowhere on the console.
            switch (_consoleLogLevel)
            {
                case ConsoleLogLevel.Silent:
                    _consoleAppender.AddFilter(new DenyAllFilter());
                    _errorConsoleAppender.AddFilter(new LevelRangeFilter { LevelMin = Level.Error, LevelMax = Level.Fatal });
                    break;
                case ConsoleLogLevel.Minimal:
                    _consoleAppender.AddFilter(new LevelRangeFilter { LevelMin = Level.Warn, LevelMax = Level.Warn });
                    _errorConsoleAppender.AddFilter(new LevelRangeFilter { LevelMin = Level.Error, LevelMax = Level.Fatal });
                    break;
                case ConsoleLogLevel.Info:
                    _consoleAppender.AddFilter(new LevelRangeFilter { LevelMin = Level.Info, LevelMax = Level.Warn });
                    _errorConsoleAppender.AddFilter(new LevelRangeFilter { LevelMin = Level.Error, LevelMax = Level.Fatal });
                    break;
                case ConsoleLogLevel.Verbose:
                default:
                    _consoleAppender.AddFilter(new LevelRangeFilter { LevelMin = Level.Debug, LevelMax = Level.Warn });
                    _errorConsoleAppender.AddFilter(new LevelRangeFilter { LevelMin = Level.Error, LevelMax = Level.Fatal });
                    break;
            }

            _consoleAppender.ActivateOptions();
            _errorConsoleAppender.ActivateOptions();
        }

        private static bool IsConsoleAppenderEnabled()
        {
            // Returns true if either console appender name is on the root logger.
            return ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root.Appenders
                .Cast<IAppender>()
                .Any(appender => appender.Name == "TiaScriptingModuleConsoleAppender" || appender.Name == "TiaScriptingModuleErrorConsoleAppender");
        }

        /// <summary>
        /// Each call builds a new, activated layout, so appenders don't share one instance.
        /// </summary>
        private static PatternLayout GetPatternLayout()
        {
            var loggingPatternLayout = new PatternLayout();
            // layout: date [threadnumber] log level Class-name Method-name - text
            loggingPatternLayout.ConversionPattern = "%date [%thread] %-5level %logger %method - %message%newline";
            loggingPatternLayout.ActivateOptions();

            return loggingPatternLayout;
        }
    }
}
