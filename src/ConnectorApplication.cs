/*
 * Runs the tray-resident application. It builds the notification-area icon and its menu, starts a
 * pipe server and a local web host, and shows the host's state through the icon. Web API
 * controllers reach it through the static Instance and call SetSystrayStatusBusy,
 * SetSystrayStatusError and RefreshUpdateFunction from request threads, so every UI change goes
 * through helpers that marshal onto the context menu's thread. A one-shot two-second timer turns a
 * Busy or Error icon back into Listening or Offline. Once exit or Shutdown sets IsClosing, no
 * later icon change is applied.
 */
using Welnolin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using TakeCareConnector.Common;
using TakeCareConnector.Forms;
using TakeCareConnector.Properties;
using TakeCareConnector.WebApi;

namespace TakeCareConnector
{
    /// <summary>
    /// Represents the connector application
    /// </summary>
    public class ConnectorApplication : ApplicationContext
    {
        #region Fields

        /// <summary>
        /// Set by the constructor and read by controllers through Instance, so it is null until the
        /// application has been constructed.
        /// </summary>
        private static ConnectorApplication _instance;
        private readonly WebHost _webHost;
        /// <summary>
        /// Its Enabled flag and UpdateUri are set only by RefreshUpdateFunction, and the update
        /// dialog receives this same instance.
        /// </summary>
        private readonly ApplicationUpdater _updater = new ApplicationUpdater();
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _contextMenu;
        private SettingsForm _settingsForm;
        private AboutForm _aboutForm;
        private CheckUpdateForm _updateForm;
        private ToolStripMenuItem _checkForUpdateMenuItem;
        private ToolStripMenuItem _aboutMenuItem;
        private ToolStripMenuItem _settingsMenuItem;
        private ToolStripMenuItem _exitMenuItem;
        private readonly System.ComponentModel.IContainer components = new System.ComponentModel.Container();
        /// <summary>
        /// One-shot timer that ends the temporary Busy or Error display. It raises Elapsed on a
        /// thread-pool thread, which is why the status is changed through the thread-safe setter.
        /// </summary>
        private readonly System.Timers.Timer _busyTimer;
        private readonly PipeServer _pipeServer = new PipeServer();

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectorApplication()
            : base()
        {
            // Subscribed first so that the web host is disposed when Application.Exit ends the
            // message loop.
            Application.ApplicationExit += Application_ApplicationExit;

            // singleton design-pattern
            _instance = this;

            // create systray icon + contextmenu
            _contextMenu = new ContextMenuStrip();
            _contextMenu.Name = "contextMenu";
            _contextMenu.RenderMode = ToolStripRenderMode.Professional;
            // create the handle now, so that InvokeRequired holds before the menu is first shown
            var contextMenuHandle = _contextMenu.Handle;

            // set menu item size
            var menuItemSize = new Size(153, 26);

            // initialize default menu items
            InitDefaultContextMenuItems(menuItemSize);

            // notify icon
            _notifyIcon = new NotifyIcon(components);
            _notifyIcon.ContextMenuStrip = _contextMenu;

            // Starts with the plain icon, because Normal has no case of its own in GetSystrayIcon.
            SetSystrayStatus(ApplicationStatus.Normal);
            _notifyIcon.Visible = true;

            _pipeServer.Start();

            _busyTimer = new System.Timers.Timer();
            _busyTimer.Elapsed += _busyTimer_Elapsed;
            // With AutoReset false, each Start fires Elapsed exactly once.
            _busyTimer.AutoReset = false;
            // 2000 ms is how long Busy or Error stays on the icon before ReevaluateSystrayStatus
            // replaces it.
            _busyTimer.Interval = 2000;
            _busyTimer.Enabled = false;

            _webHost = new WebHost();
            // Both handlers are attached before any Listen call, so the first start or failure
            // reaches the icon.
            _webHost.Listening += OnWebHost_Listening;
            _webHost.Failed += OnWebHost_Failed;

            // Try to locate the TakeCare-application when we start
            if (RegistrySettings.ApplicationPath == null)
            {
                // Scans processes off the UI thread. LocateAppPath writes the path only when it
                // finds exactly one candidate directory.
                Task.Run(() => LocateAppPath()).Forget();
            }

            // Without configuration or test mode, the host stays down until the settings form
            // raises Saved.
            if (RegistrySettings.IsConfigured || RegistrySettings.TestMode)
            {
                _webHost.Listen();
            }

            // Runs last because it sets the visibility of the update menu item created by
            // InitDefaultContextMenuItems above.
            RefreshUpdateFunction();
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// <see langword="true"/> if application is closing
        /// </summary>
        private bool IsClosing { get; set; }

        /// <summary>
        /// Application singleton
        /// </summary>
        public static ConnectorApplication Instance { get { return _instance; } }

        #endregion Properties

        #region Public methods

        /// <summary>
        /// Shows the error icon, then restarts the two-second timer. Stopping before starting
        /// resets the countdown, so repeated calls keep the error shown until two seconds after the
        /// last one.
        /// </summary>
        public void SetSystrayStatusError()
        {
            _busyTimer.Stop();
            SetSystrayStatusThreadSafe(ApplicationStatus.Error);
            _busyTimer.Start();
        }

        /// <summary>
        /// Same pattern as SetSystrayStatusError but with the busy icon. The Configure and Execute
        /// POST handlers call it first, so under steady traffic the icon stays busy.
        /// </summary>
        public void SetSystrayStatusBusy()
        {
            _busyTimer.Stop();
            SetSystrayStatusThreadSafe(ApplicationStatus.Busy);
            _busyTimer.Start();
        }

        /// <summary>
        /// Reads the update URL from the registry settings. A blank value disables the updater. A
        /// parsable URL (relative is accepted here) sets UpdateUri and enables it. A non-blank
        /// string that fails to parse leaves the updater unchanged. The check-for-update item then
        /// follows Enabled.
        /// </summary>
        public void RefreshUpdateFunction()
        {
            var updateUrl = RegistrySettings.AutoUpdateUrl;

            if (string.IsNullOrWhiteSpace(updateUrl))
            {
                _updater.Enabled = false;
            }
            else
            {
                Uri uri;
                if (Uri.TryCreate(updateUrl, UriKind.RelativeOrAbsolute, out uri))
                {
                    _updater.UpdateUri = uri;
                    _updater.Enabled = true;
                }
            }

            SetMenuItemVisibilityThreadSafe(_checkForUpdateMenuItem, _updater.Enabled);
        }

        /// <summary>
        /// IsClosing is set before marshalling, so any status updates already queued on the UI
        /// thread are dropped. Invoke waits until the UI-thread call has run, and that call reaches
        /// Application.Exit.
        /// </summary>
        public void Shutdown()
        {
            IsClosing = true;
            if (_contextMenu.InvokeRequired)
            {
                _contextMenu.Invoke(new Action(Shutdown));
                return;
            }
            Application.Exit();
        }
        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Builds the four items and a separator in display order. The update item starts hidden
        /// until RefreshUpdateFunction enables it.
        /// </summary>
        private void InitDefaultContextMenuItems(Size size)
        {
            _checkForUpdateMenuItem = new ToolStripMenuItem();
            _checkForUpdateMenuItem.AutoSize = false;
            _checkForUpdateMenuItem.Size = size;
            _checkForUpdateMenuItem.Name = "menuItemCheckForUpdate";
            _checkForUpdateMenuItem.Text = "Check for update";
            _checkForUpdateMenuItem.Click += CheckForUpdate_Click;
            _checkForUpdateMenuItem.Visible = false;
            _contextMenu.Items.Add(_checkForUpdateMenuItem);

            _aboutMenuItem = new ToolStripMenuItem();
            _aboutMenuItem.AutoSize = false;
            _aboutMenuItem.Size = size;
            _aboutMenuItem.Name = "menuItemAbout";
            _aboutMenuItem.Text = TakeCareConnector.Common.Properties.Resources.ContextMenuItemAbout;
            _aboutMenuItem.Click += About_Click;
            _contextMenu.Items.Add(_aboutMenuItem);

            _settingsMenuItem = new ToolStripMenuItem();
            _settingsMenuItem.AutoSize = false;
            _settingsMenuItem.Size = size;
            _settingsMenuItem.Name = "menuItemSettings";
            _settingsMenuItem.Text = TakeCareConnector.Common.Properties.Resources.ContextMenuItemSettings;
            _settingsMenuItem.Click += Settings_Click;
            _contextMenu.Items.Add(_settingsMenuItem);

            ToolStripSeparator toolStripSeparator = new ToolStripSeparator();
            _contextMenu.Items.Add(toolStripSeparator);

            _exitMenuItem = new ToolStripMenuItem();
            _exitMenuItem.AutoSize = false;
            _exitMenuItem.Size = size;
            _exitMenuItem.Name = "menuItemEnd";
            _exitMenuItem.Text = TakeCareConnector.Common.Properties.Resources.ContextMenuItemExit;
            _exitMenuItem.TextDirection = ToolStripTextDirection.Horizontal;
            _exitMenuItem.Click += Exit_Click;
            _contextMenu.Items.Add(_exitMenuItem);
        }

        /// <summary>
        /// Raised by WebHost.Listen after every port has failed. Shows the offline icon with the
        /// startup error text.
        /// </summary>
        private void OnWebHost_Failed(object sender, WebHostFailedEventArgs e)
        {
            SetSystrayStatusThreadSafe(ApplicationStatus.Offline, TakeCareConnector.Common.Properties.Resources.ErrorUnableToStartWebserver);
        }

        /// <summary>
        /// WebHost raises Listening on every change of IsListening, both up and down, so the icon
        /// is recomputed rather than simply set to Listening.
        /// </summary>
        private void OnWebHost_Listening(object sender, EventArgs e)
        {
            ReevaluateSystrayStatus();
        }

        /// <summary>
        /// Fires once, two seconds after the last Busy or Error call, and restores the steady-state
        /// icon.
        /// </summary>
        private void _busyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ReevaluateSystrayStatus();
        }

        /// <summary>
        /// Derives the steady icon from the host alone. Listening gives the green icon and the
        /// listening text; anything else gives Offline with no text, which also clears an earlier
        /// startup-failure message.
        /// </summary>
        private void ReevaluateSystrayStatus()
        {
            if (_webHost.IsListening)
            {
                SetSystrayStatusThreadSafe(ApplicationStatus.Listening, TakeCareConnector.Common.Properties.Resources.AppStatusListening);
                return;
            }
            SetSystrayStatusThreadSafe(ApplicationStatus.Offline);
        }

        /// <summary>
        /// Update the status and checks if called from another thread
        /// </summary>
        /// <param name="status">The new status</param>
        /// <param name="errorMessage">The error message, if an error</param>
        private void SetSystrayStatusThreadSafe(ApplicationStatus status, string errorMessage = null)
        {
            if (_contextMenu.InvokeRequired)
            {
                // BeginInvoke queues the update without waiting, so a request thread is never
                // blocked on the UI thread.
                _contextMenu.BeginInvoke(new UpdateSystrayStatusCallback(SetSystrayStatus), new object[] { status, errorMessage });
            }
            else
            {
                SetSystrayStatus(status, errorMessage);
            }
        }

        private void SetSystrayStatus(ApplicationStatus status, string errorMessage = "")
        {
            // Drops every update once IsClosing is set, for example the Listening event that
            // WebHost.Dispose raises during exit.
            if (IsClosing)
            {
                return;
            }
            // Order matters: SetNotifyIconText runs second, so its BalloonTipIcon choice replaces
            // the Info value set by SetSystrayIcon.
            SetSystrayIcon(status);
            SetNotifyIconText(status, errorMessage);
            // Busy is set only by SetSystrayStatusBusy, so with this setting on, each such call
            // shows a three-second balloon.
            if (status == ApplicationStatus.Busy && RegistrySettings.NotifyOnRequestReceived)
            {
                _notifyIcon.ShowBalloonTip(3000, _notifyIcon.Text, "A request was received", ToolTipIcon.Info);
            }
        }

        private delegate void SetMenuItemVisibilityDelegate(ToolStripMenuItem menuItem, bool visible);

        private void SetMenuItemVisibilityThreadSafe(ToolStripMenuItem menuItem, bool visible)
        {
            if (_contextMenu.InvokeRequired)
            {
                // Queues this same method on the UI thread, where InvokeRequired is false and the
                // else branch runs.
                _contextMenu.BeginInvoke(new SetMenuItemVisibilityDelegate(SetMenuItemVisibilityThreadSafe), new object[] { menuItem, visible });
            }
            else
            {
                menuItem.Visible = visible;
            }
        }

        /// <summary>
        /// Exit_Click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Exit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// CheckForUpdate_Click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckForUpdate_Click(object sender, EventArgs e)
        {
            // The null check allows only one dialog at a time. The FormClosed handler clears the
            // field, and the using statement still disposes the instance it captured on entry.
            if (_updateForm == null)
            {
                _updateForm = new CheckUpdateForm(_updater);
                _updateForm.FormClosed += _updateForm_FormClosed;
                using (_updateForm)
                {
                    _updateForm?.ShowDialog();
                }
            }
        }

        private void _updateForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Copies the field before clearing it so the handler can be detached from the closed
            // form. The next click then creates a new dialog.
            var form = _updateForm;
            _updateForm = null;
            if (form != null)
            {
                form.FormClosed -= _updateForm_FormClosed;
            }
        }

        /// <summary>
        /// About_Click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void About_Click(object sender, EventArgs e)
        {
            // Same single-instance pattern as CheckForUpdate_Click.
            if (_aboutForm == null)
            {
                _aboutForm = new AboutForm();
                _aboutForm.FormClosed += _aboutForm_FormClosed;
                using (_aboutForm)
                {
                    _aboutForm?.ShowDialog();
                }
            }
        }

        private void _aboutForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            var form = _aboutForm;
            _aboutForm = null;
            if (form != null)
            {
                form.FormClosed -= _aboutForm_FormClosed;
            }
        }

        /// <summary>
        /// Settings_Click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Settings_Click(object sender, EventArgs e)
        {
            if (_settingsForm == null)
            {
                _settingsForm = new SettingsForm();
                _settingsForm.FormClosed += _settingsForm_FormClosed;
                // Saved lets a first-time configuration start the web host without restarting the
                // application.
                _settingsForm.Saved += _settingsForm_Saved;
                using (_settingsForm)
                {
                    _settingsForm?.ShowDialog();
                }
            }
        }

        private void _settingsForm_Saved(object sender, EventArgs e)
        {
            // Listen is called only while the host is down.
            if (!_webHost.IsListening)
            {
                _webHost.Listen();
            }
        }

        private void _settingsForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Detaches both handlers from the closed form and clears the field, so the next click
            // opens a fresh form.
            var form = _settingsForm;
            _settingsForm = null;
            if (form != null)
            {
                form.FormClosed -= _settingsForm_FormClosed;
                form.Saved -= _settingsForm_Saved;
            }
        }

        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            // IsClosing goes first. WebHost.Dispose sets IsListening to false, which raises
            // Listening and would otherwise repaint the icon during exit.
            IsClosing = true;
            _webHost.Dispose();
        }

        /// <summary>
        /// Set notify systray icon text
        /// </summary>
        /// <param name="status">status</param>
        private void SetNotifyIconText(ApplicationStatus status, string statusText = null)
        {
            var baseText = "TakeCare Connector";
            // For example, a status text of "Listening" is appended as " : Listening" to the fixed
            // name; a null or whitespace text leaves the name alone.
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                baseText += " : " + statusText;
            }
            _notifyIcon.Text = baseText;
            // Only Listening and Error get a balloon icon; Busy, Offline and Normal get none.
            switch (status)
            {
                case ApplicationStatus.Listening:
                    _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                    break;

                case ApplicationStatus.Error:
                    _notifyIcon.BalloonTipIcon = ToolTipIcon.Error;
                    break;

                default:
                    _notifyIcon.BalloonTipIcon = ToolTipIcon.None;
                    break;
            }
        }

        /// <summary>
        /// Set systray icon according to status
        /// </summary>
        /// <param name="status">status</param>
        private void SetSystrayIcon(ApplicationStatus status)
        {
            _notifyIcon.Icon = GetSystrayIcon(status);
            // Overwritten by SetNotifyIconText, which SetSystrayStatus calls right after this.
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
        }

        private static Icon GetSystrayIcon(ApplicationStatus status)
        {
            switch (status)
            {
                case ApplicationStatus.Listening:
                    return Images.welnolinGreenbubble;

                case ApplicationStatus.Busy:
                    return Images.welnolinQuery;

                case ApplicationStatus.Error:
                    return Images.welnolinRedbubble;

                case ApplicationStatus.Offline:
                    return Images.welnolinOffline;

                default:
                    // Normal, and any status not listed above, uses the plain icon.
                    return Images.welnolin;
            }
        }

        /// <summary>
        /// Gathers the folders of running processes with the given name. Any failure, such as being
        /// refused a process's module information, ends the scan without saving. Only one distinct
        /// folder is saved: two processes from one folder give one entry and are saved, but two
        /// different folders are ambiguous and nothing is written.
        /// </summary>
        private void LocateAppPath()
        {
            var pathList = new List<string>();
            try
            {
                foreach (var p in Process.GetProcessesByName("dyalogrt"))
                {
                    var cpPath = p.MainModule.FileName;
                    if (!string.IsNullOrWhiteSpace(cpPath))
                    {
                        var directory = Path.GetDirectoryName(cpPath);
                        pathList.Add(directory);
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
            var distinct = pathList.Distinct().ToList();
            if (distinct.Count == 1)
            {
                RegistrySettings.ApplicationPath = new DirectoryInfo(distinct.First());
            }
        }

        #endregion Private methods

        #region Overrides
        /// <summary>
        /// Matches the signature of SetSystrayStatus, so BeginInvoke can call it with a status and
        /// a message.
        /// </summary>
        private delegate void UpdateSystrayStatusCallback(ApplicationStatus status, string errorMessage = null);

        /// <summary>
        /// Dispose component
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components.Dispose();
                _webHost.Dispose();
                // The pipe server stops after the web host. WebHost ignores a second Dispose,
                // since Application_ApplicationExit may already have called it.
                _pipeServer.Stop();
                _notifyIcon.Dispose();
                _busyTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Overrides
    }
}
