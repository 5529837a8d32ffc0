/*
 * A dialog that shows "Verifying Credentials...", checks the given endpoint, email and password on
 * a background worker, then closes itself and leaves the outcome in public fields. The constructor
 * stores the three values and attaches the worker's handlers. Each time the form is activated, the
 * work starts unless it is already running. When the work finishes, the completion handler unhooks
 * Activated, closes the form and reports any exception. The caller reads validated_credentials and
 * validation_failed_reason after the dialog has closed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace com.dorsator.sync
{
    public class VerifyCredentialsBox : Form
    {
        /// <summary>
        /// These connection details are captured by the constructor and handed unchanged to the
        /// verification call on the worker thread.
        /// </summary>
        private string vcb_endpoint;
        private string vcb_email;
        private string vcb_password;
        /// <summary>
        /// The caller reads this after the dialog closes. It stays false unless verification
        /// returns true, including when verification throws.
        /// </summary>
        public bool validated_credentials;
        /// <summary>
        /// This is empty on success and when verification throws. It holds the fixed message only
        /// when the call returned false.
        /// </summary>
        public string validation_failed_reason = String.Empty;
        private IContainer components;
        private BackgroundWorker backgroundWorker1 = new BackgroundWorker();
        private Label label1;
        public VerifyCredentialsBox(String endpoint, String email, String password)
        {
            vcb_endpoint = endpoint;
            vcb_email = email;
            vcb_password = password;
            validated_credentials = false;
            // InitializeComponent hooks Activated, and the worker handlers are attached right
            // after it. Both are in place before the form can be shown and activated.
            InitializeComponent();
            InitializeBackgroundWorker();
        }

        private void InitializeBackgroundWorker()
        {
            backgroundWorker1.DoWork +=
                new DoWorkEventHandler(backgroundWorker1_VerifyCreds);
            backgroundWorker1.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
        }

        /// <summary>
        /// DoWork runs this off the UI thread. Both results are reset first, so a later run does
        /// not keep an earlier outcome. An exception from the verification call reaches the
        /// completion handler as e.Error.
        /// </summary>
        private void backgroundWorker1_VerifyCreds(object sender, DoWorkEventArgs e)
        {      
            validated_credentials = false;     
            validation_failed_reason = String.Empty;
            validated_credentials = DorsatorUtil.VerifyAndStoreCreds(vcb_endpoint, vcb_email, vcb_password);
            if (!validated_credentials)
            {
                validation_failed_reason = "Unable to verify login information.";
            }
        }

        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The dialog closes on every outcome. Only an exception is reported here; a plain
            // false result is left for the caller to read. The error box reactivates the closing
            // dialog, so Activated is unhooked first and the work is not run again.
            this.Activated -= new System.EventHandler(this.VerifyCredentialsBox_Activated);
            this.Close();
            if (e.Error != null)
            {
                DorsatorUtil.ReportException(e.Error, UserPreferences.pref_email);
                MessageBox.Show(e.Error.Message);
            }
        }

        /// <summary>
        /// Activated fires whenever the form regains focus. The IsBusy check keeps a refocus during
        /// a running check from calling RunWorkerAsync, which throws on a busy worker.
        /// </summary>
        private void VerifyCredentialsBox_Activated(object sender, EventArgs e)
        {
            if (!this.backgroundWorker1.IsBusy)
            {
                this.backgroundWorker1.RunWorkerAsync();
            }
        }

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
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(85, 42);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(111, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Verifying Credentials...";
            // 
            // VerifyCredentialsBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.CausesValidation = false;
            this.ClientSize = new System.Drawing.Size(277, 113);
            this.ControlBox = false;
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VerifyCredentialsBox";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Verifying Credentials";
            this.TopMost = true;
            this.Activated += new System.EventHandler(this.VerifyCredentialsBox_Activated);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
