/*
 * Exposes the service's configured web folder, default page and ports from the generated
 * Settings.Default. It can write a desktop Internet shortcut to the HTTP port. It also provides
 * static logging helpers that echo every message to the console and then to the event log under a
 * given source. InitializeLog creates that source when it is missing and should run before entries
 * are written. Event-log failures never propagate: setup errors are printed, and write errors are
 * dropped.
 */
using System;
using System.Diagnostics;
using System.IO;
using Utils;
using Settings = HttpService.Properties.Settings;

namespace HttpService
{
    /// <summary>
    /// The service's settings from the configuration file, and its log: the event log under the
    /// service's name and the console.
    /// </summary>
    public class ServiceSettings
    {
        /// <summary>
        /// The web folder; a relative setting is taken from the folder of the service.
        /// </summary>
        public string HTTPDir
        {
            get
            {
                // Path.Combine returns the second argument unchanged when it is rooted. The
                // default "web" therefore becomes BaseDirectory\web, while an absolute HTTP_DIR is
                // used as it stands.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings.Default.HTTP_DIR);
            }
        }

        public string DefaultPage
        {
            get
            {
                return Settings.Default.DEFAULT_PAGE;
            }
        }

        public int HTTPPort
        {
            get
            {
                return Settings.Default.HTTP_PORT;
            }
        }

        public int HTTPSPort
        {
            get
            {
                return Settings.Default.HTTPS_PORT;
            }
        }

        /// <summary>
        /// Writes an Internet shortcut to the service's page on the desktop.
        /// </summary>
        public void CreateIEShortCut()
        {
            // This is the desktop of the account the process runs under.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Does nothing when the folder already exists. It guarantees that the StreamWriter
            // below has a folder to write into.
            Directory.CreateDirectory(desktop);
            // The file is named after the service name from the Utils settings, and an existing
            // shortcut is overwritten.
            using (StreamWriter writer = new StreamWriter(Path.Combine(desktop, global::Utils.Properties.Settings.Default.SERVICE_NAME + ".url")))
            {
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=http://localhost:{0}/", HTTPPort);
            }
        }

        public static void InitializeLog(string source)
        {
            try
            {
                // Checking for or creating a source can throw when the account lacks rights. The
                // error is only printed, and later writes may then fail silently.
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
            }
            catch (Exception ex)
            {
                Helpers.ToConsole(EventLogEntryType.Error, "ServiceSettings.InitializeLog: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Identical to WriteMessageToLog: both write Information entries.
        /// </summary>
        public static void WriteInfoToLog(string source, string EventMessage, params string[] args)
        {
            WriteLog(source, EventLogEntryType.Information, EventMessage, args);
        }

        public static void WriteMessageToLog(string source, string EventMessage, params string[] args)
        {
            WriteLog(source, EventLogEntryType.Information, EventMessage, args);
        }

        public static void WriteErrorToLog(string source, string EventMessage, params string[] args)
        {
            WriteLog(source, EventLogEntryType.Error, EventMessage, args);
        }

        public static void WriteLog(string source, EventLogEntryType logType, string EventMessage, params string[] args)
        {
            // Formats only when arguments are given, so a message with literal braces and no args
            // is kept as is. For example, "{0} started" with "Http" becomes "Http started".
            string message = args.Length > 0 ? string.Format(EventMessage, args) : EventMessage;
            Helpers.ToConsole(logType, message);
            try
            {
                // The console copy has already been written, so dropping an event-log failure here
                // loses only the event-log entry.
                EventLog.WriteEntry(source, message, logType);
            }
            catch
            {
            }
        }
    }
}
