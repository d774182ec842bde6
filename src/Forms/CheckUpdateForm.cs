/*
 * Runs one update check and install through an ApplicationUpdater that is passed in and not owned
 * by the form. The constructor subscribes to the updater's five events, showing the form starts
 * CheckForUpdate, and the Install button runs CompleteUpdateAsync. Each event handler sends its
 * text through ShowStatus, which moves the call to the form's thread; only the package-available
 * handler makes the Install button visible. Closing the form removes all five handlers, so the
 * updater keeps no reference to a closed form.
 */
using System;
using System.Windows.Forms;
using TakeCareConnector.WebApi.Models;

namespace TakeCareConnector.Forms
{
    /// <summary>
    /// Asks the update server for a newer version and installs it on request
    /// </summary>
    public partial class CheckUpdateForm : Form
    {
        private readonly ApplicationUpdater _updater;
        /// <summary>
        /// Set by Updater_ExecutingInstaller while CompleteUpdateAsync runs, and read once that
        /// call has returned, to tell a started install from one that stopped earlier.
        /// </summary>
        private bool _installerStarted;

        public CheckUpdateForm(ApplicationUpdater updater)
        {
            InitializeComponent();
            _updater = updater;
            _updater.NoPackageAvailable += Updater_NoPackageAvailable;
            _updater.PackageAvailable += Updater_PackageAvailable;
            _updater.DownloadingPackage += Updater_DownloadingPackage;
            _updater.ExecutingInstaller += Updater_ExecutingInstaller;
            _updater.Aborted += Updater_Aborted;
        }

        private async void CheckUpdateForm_Shown(object sender, EventArgs e)
        {
            await _updater.CheckForUpdate();
        }

        private async void buttonInstall_Click(object sender, EventArgs e)
        {
            // Reset before each attempt, so a flag left over from an earlier click cannot hide a
            // failed retry.
            _installerStarted = false;
            await _updater.CompleteUpdateAsync();
            // If CompleteUpdateAsync returns without raising ExecutingInstaller, the attempt is
            // reported as not installed and the Install button is hidden.
            if (!_installerStarted)
            {
                ShowStatus("The package was not installed", false);
            }
        }

        /// <summary>
        /// Shows the status on the form's thread; the updater's events may come from another
        /// </summary>
        private void ShowStatus(string text, bool canInstall)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the call and returns at once, so the updater's thread is not
                // blocked while the label changes.
                BeginInvoke(new Action<string, bool>(ShowStatus), text, canInstall);
                return;
            }
            labelStatus.Text = text;
            buttonInstall.Visible = canInstall;
        }

        private void Updater_NoPackageAvailable(object sender, EventArgs e)
        {
            ShowStatus("No update is available", false);
        }

        private void Updater_PackageAvailable(object sender, UpdatePackage e)
        {
            // This is the only handler that passes true, which shows the Install button.
            ShowStatus("Version " + e.AppVersion + " is available", true);
        }

        private void Updater_DownloadingPackage(object sender, EventArgs e)
        {
            ShowStatus("Downloading the update...", false);
        }

        private void Updater_ExecutingInstaller(object sender, EventArgs e)
        {
            // The flag is set on the thread that raised the event, before ShowStatus hands the
            // label update to the form's thread.
            _installerStarted = true;
            ShowStatus("Starting the installer...", false);
        }

        private void Updater_Aborted(object sender, EventArgs e)
        {
            ShowStatus("The update was aborted", false);
        }

        /// <summary>
        /// The updater is passed in and not owned by this form, so its handlers must be removed
        /// here.
        /// </summary>
        private void CheckUpdateForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            _updater.NoPackageAvailable -= Updater_NoPackageAvailable;
            _updater.PackageAvailable -= Updater_PackageAvailable;
            _updater.DownloadingPackage -= Updater_DownloadingPackage;
            _updater.ExecutingInstaller -= Updater_ExecutingInstaller;
            _updater.Aborted -= Updater_Aborted;
        }
    }
}
