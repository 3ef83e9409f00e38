/*
 * A fixed-size dialog with a label, progress bar and cancel button, exposed as public fields for
 * other code to drive.
 */
#region

using System;
using System.Windows.Forms;

#endregion

namespace Downloader {
    public class LocalInstallForm : Form {
        public ProgressBar progressBar1;
        public Label InstallLabel;
        public Button cancelButton;
        private System.ComponentModel.IContainer components;

        public LocalInstallForm() {
            InitializeComponent();
        }

        private void LocalInstallForm_Load(object sender, EventArgs e) {
            // Runs on Load, so these lookups replace the English defaults set in
            // InitializeComponent.
            cancelButton.Text = MainForm.LocStrings["Cancel"];
            Text = MainForm.LocStrings["LocalInstallForm_Title"];
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Escape or the button closes the dialog with DialogResult.Cancel.
        /// </summary>
        private void InitializeComponent() {
            cancelButton = new Button();
            progressBar1 = new ProgressBar();
            InstallLabel = new Label();
            SuspendLayout();
            // 
            // cancelButton
            // 
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new System.Drawing.Point(255, 76);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new System.Drawing.Size(75, 23);
            cancelButton.TabIndex = 0;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            // 
            // progressBar1
            // 
            progressBar1.Location = new System.Drawing.Point(210, 27);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(335, 23);
            progressBar1.TabIndex = 1;
            // 
            // InstallLabel
            // 
            InstallLabel.AutoSize = true;
            InstallLabel.Location = new System.Drawing.Point(27, 37);
            InstallLabel.Name = "InstallLabel";
            InstallLabel.Size = new System.Drawing.Size(51, 13);
            InstallLabel.TabIndex = 2;
            InstallLabel.Text = "Installing ";
            // 
            // LocalInstallForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = cancelButton;
            ClientSize = new System.Drawing.Size(588, 111);
            Controls.Add(InstallLabel);
            Controls.Add(progressBar1);
            Controls.Add(cancelButton);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "LocalInstallForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Install local packages(s)";
            Load += LocalInstallForm_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
