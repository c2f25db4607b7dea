/*
 * Configures log4net in code for the module: a date-rolling log file next to the assembly, plus
 * two console appenders that split output by level. The static fields keep the appenders so later
 * calls can redirect the file or remove and recreate the console output. Setup must run before
 * ChangeLogDirectory and AddProjectAppender can work, because both use the stored rolling file
 * appender.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Filter;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.IO;

namespace Siemens.TiaPortal.OpennessApi16.Implementations
{
    /// <summary>
    /// All state is static, so the configuration is shared by the whole process.
    /// </summary>
    public class Logger
    {
        static RollingFileAppender _rollingFileAppender;
        static ConsoleAppender _consoleAppender;
        static ConsoleAppender _errorConsoleAppender;

        /// <summary>
        /// Attaches a file appender and the console appenders to the root logger and sets the root
        /// level to All, so the appenders' own filters decide what gets written.
        /// </summary>
        public static void Setup()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            PatternLayout patternLayout = GetPatternLayout();
            string moduleLocation = new FileInfo(typeof(Logger).Assembly.Location).DirectoryName;

            RollingFileAppender roller = new RollingFileAppender();
            // The log file sits in a Logs folder under the directory of the assembly. When the
            // date changes, the old file is renamed with a "-yyyy-MM-dd" suffix.
            roller.File = moduleLocation + @"\Logs\TiaScriptingPython.log";
            roller.ImmediateFlush = true;
            roller.AppendToFile = true;
            roller.RollingStyle = RollingFileAppender.RollingMode.Date;
            roller.DatePattern = "-yyyy-MM-dd";
            // MinimalLock opens and closes the file for each write, so other processes can read or
            // share the log file.
            roller.LockingModel = new FileAppender.MinimalLock();
            roller.Name = "TiaScriptingModuleAppender";
            roller.Layout = patternLayout;
            _rollingFileAppender = roller;
            _rollingFileAppender.ActivateOptions();

            hierarchy.Root.AddAppender(_rollingFileAppender);

            EnableConsoleAppenders();

            hierarchy.Root.Level = Level.All;
            hierarchy.Configured = true;


        }

        /// <summary>
        /// Takes a full file path, not just a directory. ActivateOptions reopens the appender on
        /// the new path. The call does nothing before Setup.
        /// </summary>
        public static void ChangeLogDirectory(string newLogFullPath)
        {
            if (_rollingFileAppender != null)
            {
                _rollingFileAppender.File = newLogFullPath;
                _rollingFileAppender.ActivateOptions();
            }
        }

        /// <summary>
        /// Adds a second file for one project, in the same folder as the main log. Setup must run
        /// first, because the main appender's file path is read here.
        /// </summary>
        public static void AddProjectAppender(string projectName)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            PatternLayout consoleLayout = new PatternLayout
            {
                ConversionPattern = "%date [%thread] %-5level %logger %method - %message%newline"
            };
            consoleLayout.ActivateOptions();

            var date = DateTime.Now;
            string dateString = date.ToString("yyyyMMddTHHmmss");
            string dictionary = new FileInfo(_rollingFileAppender.File).DirectoryName;

            RollingFileAppender roller = new RollingFileAppender();
            // For a project named "Demo" the file name is "Upgrader_Demo_" plus the local time in
            // yyyyMMddTHHmmss form, plus ".log".
            roller.File = dictionary + @"\" + $@"Upgrader_{projectName}_{dateString}.log";
            roller.ImmediateFlush = true;
            roller.AppendToFile = true;
            roller.RollingStyle = RollingFileAppender.RollingMode.Date;
            roller.DatePattern = "-yyyy-MM-dd";
            roller.LockingModel = new FileAppender.MinimalLock();
            roller.Name = "TiaPortalProjectUpgraderAppender";
            roller.Layout = consoleLayout;
            RollingFileAppender rollingFileAppender = roller;
            rollingFileAppender.ActivateOptions();

            hierarchy.Root.AddAppender(rollingFileAppender);
        }

        /// <summary>
        /// Removes and closes both console appenders if they were created. The fields still point
        /// to the closed instances.
        /// </summary>
        public static void DisableConsoleAppenders()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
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

        /// <summary>
        /// Checks by appender name, so repeated calls do not attach duplicate console appenders.
        /// </summary>
        public static void EnableConsoleAppenders()
        {
            if (!IsConsoleAppenderEnabled())
            {
                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                PatternLayout layout = GetPatternLayout();

                _consoleAppender = new ConsoleAppender
                {
                    Layout = layout,
                    Name = "TiaScriptingModuleConsoleAppender",
                    Threshold = Level.All
                };


                // Standard output only gets Debug through Warn. Error and Fatal go only to the
                // error appender, so no event is printed twice.
                _consoleAppender.AddFilter(new LevelRangeFilter()
                {
                    LevelMin = Level.Debug,
                    LevelMax = Level.Warn
                });
                _consoleAppender.ActivateOptions();

                // Threshold Error sends Error and Fatal events to standard error.
                _errorConsoleAppender = new ConsoleAppender
                {
                    Layout = layout,
                    Name = "TiaScriptingModuleErrorConsoleAppender",
                    Threshold = Level.Error,
                    Target = "Console.Error"
                };
                _errorConsoleAppender.ActivateOptions();
                hierarchy.Root.AddAppender(_consoleAppender);
				hierarchy.Root.AddAppender(_errorConsoleAppender);
				hierarchy.Configured = true;
			}
        }

        /// <summary>
        /// Detection is by appender name, so an appender from another source with one of these
        /// names also counts as enabled.
        /// </summary>
        static bool IsConsoleAppenderEnabled()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            foreach (IAppender appender in hierarchy.Root.Appenders)
            {
                if (appender.Name == "TiaScriptingModuleConsoleAppender" || appender.Name == "TiaScriptingModuleErrorConsoleAppender")
                {
                    return true;
                }
            }
            return false;
        }

        static PatternLayout GetPatternLayout()
        {
            PatternLayout patternLayout = new PatternLayout
            {
                ConversionPattern = "%date [%thread] %-5level %logger %method - %message%newline"
            };
            patternLayout.ActivateOptions();
            return patternLayout;
        }
    }
}
