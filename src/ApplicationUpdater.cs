/*
 * Checks a remote update feed for a newer release, downloads the installer, verifies its code
 * signature and launches it, reporting each stage through events. CheckForUpdate fetches the
 * package list, compares its highest version with the running product version and stores the
 * chosen download URI in _selectedPackageUri. CompleteUpdateAsync must run after a
 * PackageAvailable event, because it downloads from that stored URI. The download must pass
 * WinVerifyTrust, certificate date checks, chain verification and a signer-name match before the
 * installer process is started. Abort clears IsUpdating and raises Aborted on the failure paths
 * and when the installer exits, while one HttpClient serves every request until Dispose releases
 * it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TakeCareConnector.WebApi.Models;

// ReSharper disable once CheckNamespace

namespace TakeCareConnector
{
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    /// <seealso cref="System.IDisposable" />
    public sealed class ApplicationUpdater : INotifyPropertyChanged, IDisposable
    {
        // ReSharper disable once InconsistentNaming
        private const string DefaultUpdateUri = "https://download.welnolin.se/update/";
        private bool _disposed;
        /// <summary>
        /// Created once in the constructor and reused for both the package list request and the
        /// installer download; Dispose releases it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private bool _enabled;
        /// <summary>
        /// Written by CheckForUpdate just before PackageAvailable is raised and read by
        /// CompleteUpdateAsync; it stays null until a newer package has been found.
        /// </summary>
        private Uri _selectedPackageUri;

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CheckForUpdate raises at most one of NoPackageAvailable or PackageAvailable, and neither
        /// when an exception is caught or the download URI cannot be built. CompleteUpdateAsync
        /// raises DownloadingPackage when the download starts, ExecutingInstaller once the
        /// signature checks pass, and Aborted when those checks fail, the installer cannot start,
        /// writes to its error stream or exits.
        /// </summary>
        public event EventHandler NoPackageAvailable;
        public event EventHandler<UpdatePackage> PackageAvailable;
        public event EventHandler DownloadingPackage;
        public event EventHandler ExecutingInstaller;
        public event EventHandler Aborted;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationUpdater"/> class.
        /// </summary>
        public ApplicationUpdater()
        {
            _httpClient = new HttpClient();
            UpdateUri = new Uri(DefaultUpdateUri);
        }

        /// <summary>
        /// Gets or sets the URI to the application update locator.
        /// </summary>
        public Uri UpdateUri { get; set; }

        /// <summary>
        /// Raises PropertyChanged, with "Enabled" supplied by CallerMemberName, only when the value
        /// actually changes, so assigning the same value twice notifies once.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Set to true by CompleteUpdateAsync and back to false only by Abort; neither change
        /// raises PropertyChanged.
        /// </summary>
        public bool IsUpdating { get; set; }

        /// <summary>
        /// Never throws to the caller: failures inside the try are swallowed and no event is
        /// raised, so subscribers see a failed check only as the absence of both NoPackageAvailable
        /// and PackageAvailable.
        /// </summary>
        public async Task CheckForUpdate()
        {
            var url = UpdateUri;
            try
            {
                // Returns null on a non-success status or a request or parse error, and an empty
                // list when the body deserializes to null, so both cases end either here or at the
                // highest-version check below.
                var packages = await GetAvailablePackagesAsync(_httpClient, url);
                if (packages == null)
                {
                    NoPackageAvailable?.Invoke(this, EventArgs.Empty);
                    return;
                }

                var highestVersion = packages.GetHighestVersion();
                if (highestVersion == null)
                {
                    NoPackageAvailable?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Version of the running executable; a ProductVersion string that Version cannot
                // parse throws into the catch below, again with no event.
                var clientVersion = new Version(System.Windows.Forms.Application.ProductVersion);
                // Version compares component by component as numbers, so 1.2.10 is newer than
                // 1.2.9; an equal or older feed version counts as no update.
                if (highestVersion.AppVersion <= clientVersion)
                {
                    NoPackageAvailable?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Adding a string to the Uri concatenates the URI's string form with DownloadUrl
                // as text rather than resolving it: with the default URI ending in "update/" and a
                // DownloadUrl of "pkg/setup.exe", the result ends in "update/pkg/setup.exe".
                var downloadUri = url + highestVersion.DownloadUrl;
                // When the string cannot be turned into a URI the method returns without raising
                // either event.
                if (!Uri.TryCreate(downloadUri, UriKind.RelativeOrAbsolute, out var uri))
                    return;

                // Stored before the event is raised, so a PackageAvailable handler can call
                // CompleteUpdateAsync straight away and find the URI set.
                _selectedPackageUri = uri;
                PackageAvailable?.Invoke(this, highestVersion);
            }
            catch (Exception ex)
            {
                Info("Failed to download updated package information", ex.Message);
            }
        }

        /// <summary>
        /// Needs a prior PackageAvailable so _selectedPackageUri is set. Download exceptions are
        /// not caught here and reach the caller; a failed signature check deletes the file and ends
        /// in Abort, and a passed one hands the file to CompleteInstallation.
        /// </summary>
        public async Task CompleteUpdateAsync()
        {
            IsUpdating = true;

            var file = await DownloadPackage(_httpClient, _selectedPackageUri);
            if (file == null)
                return;

            // Each check that fails inside CheckSignatureAsync returns false instead of throwing,
            // so this single flag decides between deleting and installing.
            var signatureOk = await CheckSignatureAsync(file);
            if (!signatureOk)
            {
                try
                {
                    // The unverified download is removed before aborting; if deletion throws, the
                    // error is only logged and Abort still runs.
                    file.Delete();
                }
                catch (Exception ex)
                {
                    Error("Failed to delete the downloaded file : '{0}' following failed signature verification: '{1}'", file.FullName, ex.Message);
                }
                Abort();
                return;
            }

            await CompleteInstallation(file);
        }

        /// <summary>
        /// Sends a GET carrying an application id header and the running product version. Returns
        /// null for a non-success status or any exception, and an empty Packages array rather than
        /// null when the JSON body is the literal null.
        /// </summary>
        private async Task<AvailablePackages> GetAvailablePackagesAsync(HttpClient client, Uri updateUri)
        {
            Info("Retreiving inforation about available installer packages");
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, updateUri);
                request.Headers.Add("x-welnolin-app-id", "takecareconnector");
                request.Headers.Add("x-welnolin-app-version", System.Windows.Forms.Application.ProductVersion);
                var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                Info($"Http response received with status code: {(int)response.StatusCode} ({response.StatusCode})");

                if (!response.IsSuccessStatusCode)
                    return null;

                Info("Downloading package information");
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<AvailablePackages>(content) ?? new AvailablePackages
                       {
                           Packages = new UpdatePackage[0],
                       };
            }
            catch (Exception ex)
            {
                Error("Failed to retreive information about available packages", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Writes the package to setup.exe in a "downloads" folder next to the executable,
        /// replacing any earlier download, and returns that file; network and file errors propagate
        /// to the caller.
        /// </summary>
        private async Task<FileInfo> DownloadPackage(HttpClient client, Uri packageUri)
        {
            DownloadingPackage?.Invoke(this, EventArgs.Empty);

            // GetStreamAsync throws for a non-success status, so an error response body is never
            // written out as the installer.
            var stream = await client.GetStreamAsync(packageUri);
            var currentDirectory = new DirectoryInfo(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath));
            // CreateSubdirectory leaves an existing folder untouched, so repeated updates reuse
            // it.
            var directory = currentDirectory.CreateSubdirectory("downloads").FullName;
            var path = Path.Combine(directory, "setup.exe");

            var file = new FileInfo(path);
            // file.Create truncates an existing setup.exe; both streams are flushed and disposed
            // before the file is returned, so the signature check and the launcher see the
            // complete, closed file.
            using (stream)
            using (var fs = file.Create())
            {
                await stream.CopyToAsync(fs);
                await fs.FlushAsync();
            }
            return file;
        }

        /// <summary>
        /// Runs on the thread pool and returns true only when, in order, a certificate can be read
        /// from the file, WinVerifyTrust confirms the signature matches the content, today lies
        /// between the certificate's effective and expiration dates, the chain verifies, and the
        /// signer name equals the fixed publisher name.
        /// </summary>
        private async Task<bool> CheckSignatureAsync(FileInfo file)
        {
            return await Task.Run(() =>
            {
                var path = file.FullName;
                X509Certificate cert;
                try
                {
                    // Throws for an unsigned file, which becomes a false result here.
                    cert = X509Certificate.CreateFromSignedFile(path);
                }
                catch (Exception ex)
                {
                    Info("failed to retreive signature from '{0}': {1}", path, ex.Message);
                    return false;
                }

                // Reading the certificate alone says nothing about the file's bytes; this
                // Authenticode check ties the signature to the file's current content.
                if (!IsFileSignatureValid(path))
                {
                    Warn("the signature of '{0}' does not match its content", path);
                    return false;
                }

                Verbose("************************* X.509 for: {0}", path);
                Verbose("hash:                     {0}", cert.GetCertHashString());
                Verbose("effective date:           {0}", cert.GetEffectiveDateString());
                Verbose("expiration date:          {0}", cert.GetExpirationDateString());
                Verbose("format:                   {0}", cert.GetFormat());
                Verbose("issuer:                   {0}", cert.Issuer);
                Verbose("key algorithm:            {0}", cert.GetKeyAlgorithm());
                Verbose("key algorithm parameters: {0}", cert.GetKeyAlgorithmParametersString());
                Verbose("subject:                  {0}", cert.Subject);
                Verbose("serial number:            {0}", cert.GetSerialNumberString());
            

                // Only the date part of now is used, so both bounds are compared with midnight
                // today: a certificate effective at 10:00 today is rejected until tomorrow, and
                // one expiring at 10:00 today still passes for the rest of the day.
                var now = DateTime.Now.Date;
                var effectiveDateString = cert.GetEffectiveDateString();
                DateTime effectiveDate;
                // The certificate dates come back as local-culture strings and are parsed with the
                // same culture; an empty or unparseable string counts as a failure just like a
                // future date.
                if (string.IsNullOrEmpty(effectiveDateString) || !DateTime.TryParse(effectiveDateString, out effectiveDate) || now < effectiveDate)
                {
                    Warn("missing, invalid or future effective date: {0}", effectiveDateString);
                    return false;
                }

                var expirationDateString = cert.GetExpirationDateString();
                DateTime expirationDate;
                if (string.IsNullOrEmpty(expirationDateString) || !DateTime.TryParse(expirationDateString, out expirationDate) || now > expirationDate)
                {
                    Warn("missing, invalid or past expiration date: {0}", expirationDateString);
                    return false;
                }

                Info("certificate valid for: {0} ({1})", path, cert.Subject);

                X509Certificate2 cert2;
                try
                {
                    // Chain verification and the name lookup need the X509Certificate2 API, so the
                    // base certificate is wrapped first; a wrapping failure also yields false.
                    cert2 = new X509Certificate2(cert);
                }
                catch (Exception ex)
                {
                    Info("failed to retreive signature from '{0}': {1}", path, ex.Message);
                    return false;
                }

                try
                {
                    // Verify builds the chain with the default policy and can throw
                    // CryptographicException, which is caught below and also yields false.
                    var chainOk = cert2.Verify();
                    if (chainOk)
                    {
                        Info("Certificate chain seems to also be valid for: {0}", path, cert.Subject);
                        // Passing false makes GetNameInfo read from the subject, the signer,
                        // instead of the issuer.
                        var signer = cert2.GetNameInfo(X509NameType.DnsName, false);
                        // The signer name is checked only when the chain is valid; a mismatch
                        // returns false even though chainOk is true.
                        if (!string.Equals(signer, "Welnolin AB", StringComparison.InvariantCultureIgnoreCase))
                        {
                            Warn("It does not seem like the signing certificate belong to the expected signer");
                            return false;
                        }
                    }
                    else
                    {
                        Warn("Certificate chain seems to be invalid");
                    }
                    // True here means both the chain and the signer name passed.
                    return chainOk;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    Info("failed to verify signature chain of certificate: {0} ({1})", path, ex.Message);
                }
                return false;
            });
        }

        /// <summary>
        /// Verifies the Authenticode signature of the file against its content (WinVerifyTrust)
        /// </summary>
        private static bool IsFileSignatureValid(string path)
        {
            // The path is marshalled into an unmanaged copy of WinTrustFileInfo whose address goes
            // into WinTrustData.File; that memory must outlive the WinVerifyTrust call, hence the
            // nested finally blocks.
            var fileInfo = new WinTrustFileInfo { FilePath = path };
            // AllocHGlobal runs in the initializer, before the try, so the outer finally always
            // has a block to free.
            var data = new WinTrustData { File = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo)) };
            try
            {
                // false for fDeleteOld because the block is freshly allocated and holds no earlier
                // structure to clean up.
                Marshal.StructureToPtr(fileInfo, data.File, false);
                try
                {
                    // Zero means the file carries a well-formed signature that matches its
                    // content; every other return code, including those for unsigned or altered
                    // files, maps to false.
                    return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, data) == 0;
                }
                finally
                {
                    // Frees the unmanaged copy of the path string that StructureToPtr allocated;
                    // FreeHGlobal alone would release only the structure block.
                    Marshal.DestroyStructure(data.File, typeof(WinTrustFileInfo));
                }
            }
            catch (Exception ex)
            {
                Info("failed to verify the signature of '{0}': {1}", path, ex.Message);
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(data.File);
            }
        }

        /// <summary>
        /// Action identifier passed to WinVerifyTrust to select generic Authenticode verification.
        /// </summary>
        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// The Guid is passed by pointer (LPStruct) and the WinTrustData class is marshalled as a
        /// pointer to its sequential layout.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WinTrustData data);

        /// <summary>
        /// Mirrors the native file-information structure; field order and types must stay as
        /// declared because the native side reads it by layout, and StructSize tells it which size
        /// it received.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustFileInfo
        {
            public int StructSize = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Mirrors the native trust-data structure field by field; adding, removing or reordering
        /// fields shifts every later offset. UnionChoice selects the file variant, so File must
        /// point at a marshalled WinTrustFileInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private sealed class WinTrustData
        {
            public int StructSize = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UiChoice = 2; // WTD_UI_NONE
            public int RevocationChecks; // WTD_REVOKE_NONE
            public int UnionChoice = 1; // WTD_CHOICE_FILE
            public IntPtr File;
            public int StateAction; // WTD_STATEACTION_IGNORE
            public IntPtr StateData;
            public IntPtr UrlReference;
            public int ProvFlags;
            public int UiContext;
        }

        /// <summary>
        /// Marked async but awaits nothing, so it returns as soon as the installer has started or
        /// failed to start. It launches the downloaded file with no arguments and wires the process
        /// events; if Start returns false or throws, the same handlers are detached and Abort runs.
        /// </summary>
        private async Task CompleteInstallation(FileInfo file)
        {
            ExecutingInstaller?.Invoke(this, EventArgs.Empty);

            var startInfo = new ProcessStartInfo
                            {
                                FileName = file.FullName,
                            };
            Info("Initiating update by launching MSI-package with command: " + startInfo.FileName + " " + startInfo.Arguments);
            Process installProcess = null;
            try
            {
                installProcess = new Process();
                installProcess.StartInfo = startInfo;
                // Without this the Exited event never fires, and OnInstallProcessExited would not
                // get to detach handlers or call Abort.
                installProcess.EnableRaisingEvents = true;
                installProcess.Exited += OnInstallProcessExited;
                installProcess.ErrorDataReceived += OnInstallProcessErrorDataReceived;
                installProcess.OutputDataReceived += OnInstallProcessOutputDataReceived;
                installProcess.Disposed += OnInstallProcessDisposed;
                // Start returns false when no new process resource was started, which is handled
                // as a failure.
                if (installProcess.Start())
                {
                    Info("Successfully started update procedure. We should be shut down shortly by the installer...");
                }
                else
                {
                    Error("Error when launching install process.");
                    // Handlers are detached here, in the catch below and in the Exited and
                    // Disposed handlers, so a finished process object keeps no delegates pointing
                    // back at this updater.
                    installProcess.EnableRaisingEvents = false;
                    installProcess.Exited -= OnInstallProcessExited;
                    installProcess.ErrorDataReceived -= OnInstallProcessErrorDataReceived;
                    installProcess.OutputDataReceived -= OnInstallProcessOutputDataReceived;
                    installProcess.Disposed -= OnInstallProcessDisposed;

                    Abort();
                }
            }
            catch (Exception ex)
            {
                Error("Failed to start installation process.", ex.Message);
                if (installProcess != null)
                {
                    installProcess.EnableRaisingEvents = false;
                    installProcess.Exited -= OnInstallProcessExited;
                    installProcess.ErrorDataReceived -= OnInstallProcessErrorDataReceived;
                    installProcess.OutputDataReceived -= OnInstallProcessOutputDataReceived;
                    installProcess.Disposed -= OnInstallProcessDisposed;
                }
                Abort();
            }
        }

        /// <summary>
        /// Detaches every handler when the Process object is disposed, matching the cleanup in the
        /// failure paths.
        /// </summary>
        private void OnInstallProcessDisposed(object sender, EventArgs e)
        {
            Verbose("Install Process Disposed");
            var process = sender as Process;
            if (process != null)
            {
                process.EnableRaisingEvents = false;
                process.Exited -= OnInstallProcessExited;
                process.ErrorDataReceived -= OnInstallProcessErrorDataReceived;
                process.OutputDataReceived -= OnInstallProcessOutputDataReceived;
                process.Disposed -= OnInstallProcessDisposed;
            }
        }

        private void OnInstallProcessOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e == null)
                return;
            Verbose($"OnInstallProcessOutputDataReceived({sender}, {e.Data})");
        }

        private void OnInstallProcessErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e == null)
                return;
            Error($"OnInstallProcessErrorDataReceived({sender}, {e.Data})");
            // Any error-stream event counts as failure and resets the update state, while the
            // installer process itself keeps running.
            Abort();
        }

        /// <summary>
        /// exitCode stays -1 when sender is not a Process; otherwise handlers are detached before
        /// ExitCode is read, and the update ends in Abort whatever the code is.
        /// </summary>
        private void OnInstallProcessExited(object sender, EventArgs e)
        {
            var exitCode = -1;
            var process = sender as Process;
            if (process != null)
            {
                process.EnableRaisingEvents = false;
                process.Exited -= OnInstallProcessExited;
                process.ErrorDataReceived -= OnInstallProcessErrorDataReceived;
                process.OutputDataReceived -= OnInstallProcessOutputDataReceived;
                process.Disposed -= OnInstallProcessDisposed;

                exitCode = process.ExitCode;
            }
            Verbose($"Installer Process Exited({exitCode})");
            Abort();
        }


        /// <summary>
        /// Shared end point of the failure paths and of installer exit: clears IsUpdating and
        /// raises Aborted. It can run more than once for one update, for example after error output
        /// and then again on exit.
        /// </summary>
        private void Abort()
        {
            Verbose("Active update aborted");
            IsUpdating = false;
            Aborted?.Invoke(this, EventArgs.Empty);
        }

        private static void Verbose(string formatString, params string[] parameters)
        {
        }

        private static void Info(string formatString, params string[] parameters)
        {
        }

        private static void Warn(string formatString, params string[] parameters)
        {
        }

        private static void Error(string formatString, params string[] parameters)
        {
        }

        // Create the OnPropertyChanged method to raise the event
        // The calling member's name will be used as the parameter.
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded by _disposed so a repeated Dispose does nothing; the HttpClient is the only
        /// resource released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                _httpClient?.Dispose();
            }
            _disposed = disposing;
        }
    }
}
