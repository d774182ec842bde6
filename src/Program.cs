/*
 * Starts the application as a single instance guarded by a named mutex and passes command-line
 * requests to an instance that is already running. A second launch with "shutdown" asks the
 * running instance to exit through the pipe; a launch with "--dontstart" that wins the mutex exits
 * without starting anything. Exceptions that reach the AppDomain unhandled are written to the
 * Windows event log.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace TakeCareConnector
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            using (var mutex = new Mutex(true, "TakeCareConnector"))
            {
                // Mutex(true, ...) gives initial ownership only to the creating process, for which
                // WaitOne succeeds at once; a later instance times out after 100 ms and ends here.
                // The mutex is held until the using block ends.
                if (!mutex.WaitOne(TimeSpan.FromMilliseconds(100)))
                {
                    if (args.Contains("shutdown", StringComparer.InvariantCultureIgnoreCase))
                    {
                        PipeClient.TrySend("shutdown");
                    }
                    return;
                }

                if (args.Contains("--dontstart", StringComparer.InvariantCultureIgnoreCase))
                {
                    return;
                }

                // Must run before any window is created; it routes UI-thread exceptions to
                // Application.ThreadException instead of the default error dialog.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += Application_ThreadException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var application = new ConnectorApplication())
                {
                    Application.Run(application);
                }
            }
        }

        /// <summary>
        /// Writes the message and stack trace to the Application event log under the
        /// "ThreadException" source, creating the source first if needed; creation can fail without
        /// sufficient rights, in which case a message box is shown and Application.Exit is called.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = (Exception)e.ExceptionObject;
                string errorMsg = "An application error occurred. Please contact the adminstrator with the following information:\n\n";

                // Since we can't prevent the app from terminating, log this to the event log.
                if (!EventLog.SourceExists("ThreadException"))
                {
                    EventLog.CreateEventSource("ThreadException", "Application");
                }
                var log = new EventLog
                          {
                              Source = "ThreadException"
                          };
                log.WriteEntry(errorMsg + ex.Message + "\n\nStack Trace:\n" + ex.StackTrace);
            }
            catch (Exception exc)
            {
                try
                {
                    MessageBox.Show("Fatal Error. Could not write the non ui-related error to the event log. Reason: " + exc.Message, "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                finally
                {
                    Application.Exit();
                }
            }
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
        }
    }
}
