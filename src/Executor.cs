// ReSharper disable once CheckNamespace

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using TakeCareConnector.Common.Properties;

namespace TakeCareConnector
{
    /// <summary>
    /// Launches dyalogrt.exe from the configured application folder with the STARTER.DWS workspace
    /// and key="value" arguments, and reports the outcome as an ExecutorResult.
    /// </summary>
    public class Executor
    {
        /// <summary>
        /// Uses the caller's system id and username; the patient id is reduced to digits and given
        /// a century prefix by CleanupSsn before it is passed on.
        /// </summary>
        public async Task<ExecutorResult> OpenRecord(string systemId, string username, string patientId)
        {
            var cleanPatientId = CleanupSsn(patientId);
            var arguments = new Dictionary<string, string>
                          {
                              { "system", systemId },
                              { "action", "openrecord" },
                              { "username", username },
                              { "patientid", cleanPatientId },
                          };
            return await Invoke(arguments);
        }

        /// <summary>
        /// Same request as the other overload, but system id and username are read from
        /// RegistrySettings at call time.
        /// </summary>
        public async Task<ExecutorResult> OpenRecord(string patientId)
        {
            var cleanPatientId = CleanupSsn(patientId);
            var arguments = new Dictionary<string, string>
                            {
                                { "system", RegistrySettings.SystemId },
                                { "action", "openrecord" },
                                { "username", RegistrySettings.Username },
                                { "patientid", cleanPatientId },
                            };
            return await Invoke(arguments);
        }

        /// <summary>
        /// When set, overrides RegistrySettings.ApplicationPath as the folder holding the
        /// executable and STARTER.DWS.
        /// </summary>
        public DirectoryInfo ApplicationDirectory { get; set; }

        /// <summary>
        /// Takes the full executable path: null or blank yields the "no directory selected"
        /// resource message, and a path with no file yields the "configured directory missing"
        /// message.
        /// </summary>
        private bool IsValidApplicationPath(string path, out string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                errorMessage = Resources.ErrorNoApplicationDirectorySelected;
                return false;
            }
            if (!File.Exists(path))
            {
                errorMessage = Resources.ErrorConfiguredApplicationDirectoryMissing;
                return false;
            }
            errorMessage = null;  
            return true;
        }

        private async Task<ExecutorResult> Invoke(IDictionary<string, string> arguments)
        {
            // In test mode no process is started and every request reports success.
            if (RegistrySettings.TestMode)
            {
                return new ExecutorResult(true);
            }

            var applicationDirectory = ApplicationDirectory ?? RegistrySettings.ApplicationPath;
            // Null when neither the property nor the registry supplies a folder, which
            // IsValidApplicationPath reports as no directory selected.
            var applicationPath = applicationDirectory != null ? Path.Combine(applicationDirectory.FullName, "dyalogrt.exe") : null;
            string errorMessage;
            if (!IsValidApplicationPath(applicationPath, out errorMessage))
            {
                return new ExecutorResult(false, -1, errorMessage);
            }

            var startScript = Path.Combine(applicationDirectory.FullName, "STARTER.DWS");
            // Yields the quoted workspace path followed by the pairs, e.g. "...\STARTER.DWS"
            // system="X" action="openrecord" username="Y" patientid="198501010000".
            var args = '\"' + startScript + '\"' + JoinArgumentString(arguments);

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = applicationPath;
            startInfo.Arguments = args;
            startInfo.CreateNoWindow = false;
            startInfo.WorkingDirectory = applicationDirectory.FullName;

            Process p = null;
            string errors = "";

            try
            {
                p = new Process();
                p.StartInfo = startInfo;
                p.EnableRaisingEvents = true;

                var started = p.Start();

                if (started)
                {
                    // Waits at most 3 seconds; a process still running then is killed and waited
                    // on so ExitCode can be read, and errors from Kill, such as the process
                    // exiting in between, are ignored.
                    if (!p.WaitForExit(3000))
                    {
                        try { p.Kill(); p.WaitForExit(); } catch (Exception) { }
                    }

                    // Discards cached process information before ExitCode is read.
                    p.Refresh();

                    var exitCode = p.ExitCode;

                    // Only exit code 0 counts as success; any other code, including that of a
                    // killed process, is returned as ErrorCode.
                    if (exitCode == 0)
                    {
                        return new ExecutorResult(true);
                    }
                    return new ExecutorResult(false, exitCode);
                }
                errors = p.StandardError.ReadToEnd();
            }
            catch (Exception ex)
            {
                errors = ex.Message;
            }
            finally
            {
                p.Dispose();   
            }

            return new ExecutorResult(false, -1, errors);
        }

        /// <summary>
        /// Each pair becomes a leading space plus key="value"; double quotes inside a value are
        /// stripped so it cannot close its quoted argument early, and a null value gives key="".
        /// </summary>
        private string JoinArgumentString(IDictionary<string,string> arguments)
        {
            var sb = new StringBuilder();
            foreach (var pair in arguments)
            {
                sb.AppendFormat(" {0}=\"{1}\"", pair.Key, pair.Value?.Replace("\"", string.Empty));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only ASCII digits and, for exactly 10 digits, adds a century. When
        /// DateTime.Now.Year - 2000 is 24, "850101-0000" becomes "198501010000" (85 &gt; 24) and
        /// "120101-0000" becomes "201201010000". Other lengths, including 12 digits, come back as
        /// the bare digits; null stays null.
        /// </summary>
        private static string CleanupSsn(string ssn)
        {
            if (ssn == null)
                return null;
            var digits = TextHelper.OnlyNumbers(ssn);
            if (digits.Length == 10)
            {
                var year = Convert.ToInt32(digits.Substring(0, 2));
                var currentYear = DateTime.Now.Year - 2000;
                if (year <= currentYear)
                {
                    digits = "20" + digits;
                }
                else
                {
                    digits = "19" + digits;
                }
            }
            return digits;
        }
    }

    /// <summary>
    /// Returned by every Executor request; ErrorCode is 0 on success, -1 for configuration or
    /// launch failures and the process exit code otherwise.
    /// </summary>
    public struct ExecutorResult
    {
        public ExecutorResult(bool success, int errorCode = 0, string errorMessage = null)
        {
            Success = success;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public bool Success { get; }

        public int ErrorCode { get; }

        public string ErrorMessage { get; }

        /// <summary>
        /// Lets callers test a result directly, as in if (await executor.OpenRecord(id)).
        /// </summary>
        public static implicit operator bool(ExecutorResult e)
        {
            return e.Success;
        }
    }
}
