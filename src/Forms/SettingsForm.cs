/*
 * Loads the stored RegistrySettings into the controls when the form loads and writes them back
 * only when Save is clicked; Cancel closes the form without writing anything. Before saving, the
 * user can test the typed values by opening a patient record, which builds its own Executor from
 * the folder in the text box. Save writes every value, raises Saved for listeners, and then closes
 * the form.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TakeCareConnector.Common.Properties;

namespace TakeCareConnector.Forms
{
    /// <summary>
    /// Shows and edits the settings in the registry
    /// </summary>
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Occurs when the settings have been written to the registry
        /// </summary>
        public event EventHandler Saved;

        public SettingsForm()
        {
            InitializeComponent();
        }

        private void SettingsForm_Load(object sender, EventArgs e)
        {
            textBoxSystemId.Text = RegistrySettings.SystemId;
            textBoxUsername.Text = RegistrySettings.Username;
            // A stored path that is null leaves the text box empty.
            textBoxApplicationPath.Text = RegistrySettings.ApplicationPath?.FullName;
            checkBoxAllowRemoteWebRequests.Checked = RegistrySettings.AllowRemoteWebRequests;
            checkBoxNotifyOnRequestReceived.Checked = RegistrySettings.NotifyOnRequestReceived;
            checkBoxStartupOnLogin.Checked = RegistrySettings.StartupOnLogin;
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            // The dialog opens at the folder currently in the text box and is disposed when it
            // closes.
            using (var dialog = new FolderBrowserDialog { SelectedPath = textBoxApplicationPath.Text })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBoxApplicationPath.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Opens a record with the values typed in, before they are saved
        /// </summary>
        private async void buttonTryOpenRecord_Click(object sender, EventArgs e)
        {
            // An empty folder is reported here, before a DirectoryInfo is built from the text,
            // which would throw on an empty string.
            if (string.IsNullOrWhiteSpace(textBoxApplicationPath.Text))
            {
                labelResult.Text = Resources.ErrorNoApplicationDirectorySelected;
                return;
            }
            var executor = new Executor { ApplicationDirectory = new DirectoryInfo(textBoxApplicationPath.Text) };
            // All three values come straight from the text boxes, not from the registry. A failure
            // with error code 3 is shown as the message followed by "(error code 3)".
            var result = await executor.OpenRecord(textBoxSystemId.Text, textBoxUsername.Text, textBoxPatientId.Text);
            labelResult.Text = result.Success ? "The record was opened" : $"{result.ErrorMessage} (error code {result.ErrorCode})";
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            RegistrySettings.SystemId = textBoxSystemId.Text;
            RegistrySettings.Username = textBoxUsername.Text;
            // A blank folder keeps the stored path rather than clearing it.
            if (!string.IsNullOrWhiteSpace(textBoxApplicationPath.Text))
            {
                RegistrySettings.ApplicationPath = new DirectoryInfo(textBoxApplicationPath.Text);
            }
            RegistrySettings.AllowRemoteWebRequests = checkBoxAllowRemoteWebRequests.Checked;
            RegistrySettings.NotifyOnRequestReceived = checkBoxNotifyOnRequestReceived.Checked;
            RegistrySettings.StartupOnLogin = checkBoxStartupOnLogin.Checked;
            // Raised after every value has been written and before the form closes, so handlers
            // read the new settings.
            Saved?.Invoke(this, EventArgs.Empty);
            Close();
        }
    }
}
