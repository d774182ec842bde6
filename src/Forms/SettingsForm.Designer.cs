namespace TakeCareConnector.Forms
{
    partial class SettingsForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelSystemId = new System.Windows.Forms.Label();
            this.textBoxSystemId = new System.Windows.Forms.TextBox();
            this.labelUsername = new System.Windows.Forms.Label();
            this.textBoxUsername = new System.Windows.Forms.TextBox();
            this.labelApplicationPath = new System.Windows.Forms.Label();
            this.textBoxApplicationPath = new System.Windows.Forms.TextBox();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.checkBoxAllowRemoteWebRequests = new System.Windows.Forms.CheckBox();
            this.checkBoxNotifyOnRequestReceived = new System.Windows.Forms.CheckBox();
            this.checkBoxStartupOnLogin = new System.Windows.Forms.CheckBox();
            this.labelPatientId = new System.Windows.Forms.Label();
            this.textBoxPatientId = new System.Windows.Forms.TextBox();
            this.buttonTryOpenRecord = new System.Windows.Forms.Button();
            this.labelResult = new System.Windows.Forms.Label();
            this.buttonSave = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelSystemId
            // 
            this.labelSystemId.Location = new System.Drawing.Point(12, 15);
            this.labelSystemId.Name = "labelSystemId";
            this.labelSystemId.Size = new System.Drawing.Size(110, 20);
            this.labelSystemId.Text = "System id";
            // 
            // textBoxSystemId
            // 
            this.textBoxSystemId.Location = new System.Drawing.Point(128, 12);
            this.textBoxSystemId.Name = "textBoxSystemId";
            this.textBoxSystemId.Size = new System.Drawing.Size(300, 20);
            // 
            // labelUsername
            // 
            this.labelUsername.Location = new System.Drawing.Point(12, 41);
            this.labelUsername.Name = "labelUsername";
            this.labelUsername.Size = new System.Drawing.Size(110, 20);
            this.labelUsername.Text = "User name";
            // 
            // textBoxUsername
            // 
            this.textBoxUsername.Location = new System.Drawing.Point(128, 38);
            this.textBoxUsername.Name = "textBoxUsername";
            this.textBoxUsername.Size = new System.Drawing.Size(300, 20);
            // 
            // labelApplicationPath
            // 
            this.labelApplicationPath.Location = new System.Drawing.Point(12, 67);
            this.labelApplicationPath.Name = "labelApplicationPath";
            this.labelApplicationPath.Size = new System.Drawing.Size(110, 20);
            this.labelApplicationPath.Text = "Application folder";
            // 
            // textBoxApplicationPath
            // 
            this.textBoxApplicationPath.Location = new System.Drawing.Point(128, 64);
            this.textBoxApplicationPath.Name = "textBoxApplicationPath";
            this.textBoxApplicationPath.Size = new System.Drawing.Size(260, 20);
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Location = new System.Drawing.Point(394, 62);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(34, 23);
            this.buttonBrowse.Text = "...";
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // checkBoxAllowRemoteWebRequests
            // 
            this.checkBoxAllowRemoteWebRequests.Location = new System.Drawing.Point(128, 92);
            this.checkBoxAllowRemoteWebRequests.Name = "checkBoxAllowRemoteWebRequests";
            this.checkBoxAllowRemoteWebRequests.Size = new System.Drawing.Size(300, 20);
            this.checkBoxAllowRemoteWebRequests.Text = "Allow requests from other machines";
            // 
            // checkBoxNotifyOnRequestReceived
            // 
            this.checkBoxNotifyOnRequestReceived.Location = new System.Drawing.Point(128, 116);
            this.checkBoxNotifyOnRequestReceived.Name = "checkBoxNotifyOnRequestReceived";
            this.checkBoxNotifyOnRequestReceived.Size = new System.Drawing.Size(300, 20);
            this.checkBoxNotifyOnRequestReceived.Text = "Notify when a request is received";
            // 
            // checkBoxStartupOnLogin
            // 
            this.checkBoxStartupOnLogin.Location = new System.Drawing.Point(128, 140);
            this.checkBoxStartupOnLogin.Name = "checkBoxStartupOnLogin";
            this.checkBoxStartupOnLogin.Size = new System.Drawing.Size(300, 20);
            this.checkBoxStartupOnLogin.Text = "Start when I log in";
            // 
            // labelPatientId
            // 
            this.labelPatientId.Location = new System.Drawing.Point(12, 175);
            this.labelPatientId.Name = "labelPatientId";
            this.labelPatientId.Size = new System.Drawing.Size(110, 20);
            this.labelPatientId.Text = "Try a patient id";
            // 
            // textBoxPatientId
            // 
            this.textBoxPatientId.Location = new System.Drawing.Point(128, 172);
            this.textBoxPatientId.Name = "textBoxPatientId";
            this.textBoxPatientId.Size = new System.Drawing.Size(200, 20);
            // 
            // buttonTryOpenRecord
            // 
            this.buttonTryOpenRecord.Location = new System.Drawing.Point(334, 170);
            this.buttonTryOpenRecord.Name = "buttonTryOpenRecord";
            this.buttonTryOpenRecord.Size = new System.Drawing.Size(94, 23);
            this.buttonTryOpenRecord.Text = "Open record";
            this.buttonTryOpenRecord.Click += new System.EventHandler(this.buttonTryOpenRecord_Click);
            // 
            // labelResult
            // 
            this.labelResult.Location = new System.Drawing.Point(128, 198);
            this.labelResult.Name = "labelResult";
            this.labelResult.Size = new System.Drawing.Size(300, 36);
            // 
            // buttonSave
            // 
            this.buttonSave.Location = new System.Drawing.Point(272, 242);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(75, 23);
            this.buttonSave.Text = "Save";
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(353, 242);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.Text = "Cancel";
            // 
            // SettingsForm
            // 
            this.AcceptButton = this.buttonSave;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(440, 277);
            this.Controls.Add(this.labelSystemId);
            this.Controls.Add(this.textBoxSystemId);
            this.Controls.Add(this.labelUsername);
            this.Controls.Add(this.textBoxUsername);
            this.Controls.Add(this.labelApplicationPath);
            this.Controls.Add(this.textBoxApplicationPath);
            this.Controls.Add(this.buttonBrowse);
            this.Controls.Add(this.checkBoxAllowRemoteWebRequests);
            this.Controls.Add(this.checkBoxNotifyOnRequestReceived);
            this.Controls.Add(this.checkBoxStartupOnLogin);
            this.Controls.Add(this.labelPatientId);
            this.Controls.Add(this.textBoxPatientId);
            this.Controls.Add(this.buttonTryOpenRecord);
            this.Controls.Add(this.labelResult);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TakeCare Connector - Settings";
            this.Load += new System.EventHandler(this.SettingsForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label labelSystemId;
        private System.Windows.Forms.TextBox textBoxSystemId;
        private System.Windows.Forms.Label labelUsername;
        private System.Windows.Forms.TextBox textBoxUsername;
        private System.Windows.Forms.Label labelApplicationPath;
        private System.Windows.Forms.TextBox textBoxApplicationPath;
        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.CheckBox checkBoxAllowRemoteWebRequests;
        private System.Windows.Forms.CheckBox checkBoxNotifyOnRequestReceived;
        private System.Windows.Forms.CheckBox checkBoxStartupOnLogin;
        private System.Windows.Forms.Label labelPatientId;
        private System.Windows.Forms.TextBox textBoxPatientId;
        private System.Windows.Forms.Button buttonTryOpenRecord;
        private System.Windows.Forms.Label labelResult;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Button buttonCancel;
    }
}
