/*
 * Shows one downloadable package as a panel and drives its install, with an AggregateButton that
 * tracks a group of these panels. When MainForm.LocalFolder is set, InstallFile installs from that
 * folder. Otherwise it first downloads the package with a WebClient into a per-session temp
 * folder, and the download's completion handler starts the install. In both cases
 * MainForm.InstallPackage runs on a fresh BackgroundWorker and the result goes back through
 * MainForm.NotifyInstallFinished. tempFileName carries the package path from InstallFile to the
 * worker. The Status setter is the one place that decides which buttons, labels and progress bar
 * are visible.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Collections.Generic;

namespace Downloader
{
	/// <summary>
	/// "Install all" button whose Enabled state is recomputed from ChildContent only when
	/// UpdateStatus is called.
	/// </summary>
	public class AggregateButton : Button
	{
		public List<ContentControl> ChildContent = new List<ContentControl>();
		public AggregateButton()
		{
			this.Size = new Size(100, 23);
			this.UseVisualStyleBackColor = true;
			Text = MainForm.LocStrings["InstallAllLabel"];
		}
		/// <summary>
		/// Ends enabled if at least one child is NotAvailable; an empty list leaves it disabled.
		/// Example: children Available and Queued give disabled, and adding one NotAvailable child
		/// gives enabled.
		/// </summary>
		public void UpdateStatus()
		{
			this.Enabled = false;
			foreach (ContentControl control in ChildContent)
			{
				if (control.Status == ContentControl.ContentStatus.NotAvailable)
				{
					this.Enabled = true;
				}
			}
		}
	}
 
	public class ContentControl : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Package name; InstallFile appends it to MainForm.Url for a download or combines it with
		/// MainForm.LocalFolder for a local install.
		/// </summary>
		public string FileName;
		public string ImageFileName;
		/// <summary>
		/// Set by DownloadAndDisplayImage and read by image_DownloadFileCompleted once the download
		/// succeeds.
		/// </summary>
		public string downloadedImageFilename;
		/// <summary>
		/// Backing field for Status; write through the property so the visible controls follow.
		/// </summary>
		private ContentStatus status = ContentStatus.NotAvailable;
		/// <summary>
		/// Per-file details that InfoForm lists when the Info menu item is used.
		/// </summary>
		public List<JsonManager.VwxFile> FileInfo;
		/// <summary>
		/// Package path handed to InstallPackage: either the local-folder file or the downloaded
		/// temp file.
		/// </summary>
		private string tempFileName;
		/// <summary>
		/// Created anew for each download in InstallFile; CancelButton_Click cancels through it.
		/// </summary>
		public WebClient webClient;
		private WebClient imageWebClient;
		/// <summary>
		/// Replaced before each install; UpdateInstallProgress reports through whichever worker is
		/// current.
		/// </summary>
		private BackgroundWorker worker = new BackgroundWorker();
		/// <summary>
		/// Set to true when a download is cancelled and to false when a local install starts.
		/// </summary>
		public bool downloadCanceled;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.PictureBox packageImage;
		private System.Windows.Forms.Label PackageLabel;
		private System.Windows.Forms.Label DescriptionLabel;
		private System.Windows.Forms.Label SizeLabel;
		private System.Windows.Forms.Label StatusLabel;
		private System.Windows.Forms.Label DownloadSizeLabel;
		public System.Windows.Forms.Button InstallButton;
		public System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Button CancelButton;

		/// <summary>
		/// Each value selects one control layout in the Status setter.
		/// </summary>
		public enum ContentStatus
		{
			Available = 0,
			Queued = 1,
			Installing = 2,
			Downloading = 3,
			DownloadPaused = 4,
			NotAvailable = 5
		}

		/// <summary>
		/// Goes through the Status setter so the initial layout shows the Install button and hides
		/// the progress controls.
		/// </summary>
		public ContentControl()
		{
			this.InitializeComponent();
			this.Status = ContentStatus.NotAvailable;
		}

		/// <summary>
		/// Localized texts are applied when the window handle is created, so MainForm.LocStrings
		/// must be filled by then.
		/// </summary>
		protected override void CreateHandle()
		{
			base.CreateHandle();
			InstallButton.Text = MainForm.LocStrings["InstallButtonText"];
			DownloadSizeLabel.Text = MainForm.LocStrings["DownloadSizeText"];
			CancelButton.Text = MainForm.LocStrings["Cancel"];
		}

        public string Title
		{
			get
			{
				return PackageLabel.Text;
			}
			set
			{
				PackageLabel.Text = value;
			}
		}

		public string Description
		{
			get
			{
				return DescriptionLabel.Text;
			}

			set
			{
				DescriptionLabel.Text = value;
			}
		}

		public string DownloadSize
		{
			get
			{
				return SizeLabel.Text;
			}
			set
			{
				SizeLabel.Text = value;
			}
		}

		public string PackageImage
		{
			get
			{
				return ImageFileName;
			}
			// Assigning ImageLocation makes the PictureBox load from that path; WaitOnLoad is set
			// in InitializeComponent, so the load happens synchronously.
			set
			{
				// Set the image name
				ImageFileName = value;
				// Then display
 				packageImage.ImageLocation = value;
			}
		}

		/// <summary>
		/// Does nothing until AddContextMenu has attached a menu.
		/// </summary>
		public void SetContextMenuItemState(bool state)
		{
			if (this.ContextMenu != null)
			{
				foreach (MenuItem item in this.ContextMenu.MenuItems)
				{
					item.Enabled = state;
				}
			}
		}

		public ContentStatus Status
		{
			get
			{
				return status;
			}
			// Available and Queued show only the status text, NotAvailable shows only the Install
			// button, and Installing adds the progress bar. Downloading and DownloadPaused also
			// show CancelButton, labelled Cancel or Resume. The context menu is enabled only in
			// Available and NotAvailable.
			set
			{
				status = value;

				switch (status)
				{
					case ContentStatus.Available:
						StatusLabel.Show();
						InstallButton.Hide();
						progressBar.Hide();
						CancelButton.Hide();
						SetContextMenuItemState(true);
						StatusLabel.Text = String.Format(
							"{0} {1}",
							MainForm.LocStrings["Status_Blank"],
							MainForm.LocStrings["Installed"]);
						break;
					case ContentStatus.Queued:
						StatusLabel.Show();
						InstallButton.Hide();
						progressBar.Hide();
						CancelButton.Hide();
						SetContextMenuItemState(false);
						StatusLabel.Text = String.Format(
							"{0} {1}",
							MainForm.LocStrings["Status_Blank"],
							MainForm.LocStrings["Queued"]);
						break;
					case ContentStatus.NotAvailable:
						StatusLabel.Hide();
						InstallButton.Show();
						progressBar.Hide();
						CancelButton.Hide();
						SetContextMenuItemState(true);
						break;
					case ContentStatus.Installing:
						StatusLabel.Show();
						InstallButton.Hide();
						progressBar.Show();
						CancelButton.Hide();
						SetContextMenuItemState(false);
						StatusLabel.Text = String.Format(
							"{0} {1}",
							MainForm.LocStrings["Status_Blank"],
							MainForm.LocStrings["Installing"]);
						break;
					case ContentStatus.Downloading:
						StatusLabel.Show();
						InstallButton.Hide();
						progressBar.Show();
						CancelButton.Show();
						SetContextMenuItemState(false);
						StatusLabel.Text = String.Format(
							"{0} {1}",
							MainForm.LocStrings["Status_Blank"],
							MainForm.LocStrings["Downloading"]);
						// Resets the text because DownloadPaused changes it to the resume label.
						CancelButton.Text = MainForm.LocStrings["Cancel"];
						break;
					case ContentStatus.DownloadPaused:
						StatusLabel.Show();
						InstallButton.Hide();
						progressBar.Show();
						CancelButton.Show();
						SetContextMenuItemState(false);
						StatusLabel.Text = String.Format(
							"{0} {1}",
							MainForm.LocStrings["Status_Blank"],
							MainForm.LocStrings["Paused"]);
						CancelButton.Text = MainForm.LocStrings["ResumeButtonText"];
						break;
				}
			}
		}

		/// <summary>
		/// Passed to InstallPackage as its progress callback and called on the worker thread. The
		/// pointer value is read as a percentage, and ReportProgress raises ProgressChanged on the
		/// thread that started the worker. The return value is always zero.
		/// </summary>
		public IntPtr UpdateInstallProgress(IntPtr progress)
		{
			this.worker.ReportProgress((Int32)progress);
			return IntPtr.Zero;
		}

		/// <summary>
		/// Builds the source URL as MainForm.Url/fileName and the target as
		/// temp/sessionGUID/fileName, deleting an older copy first. The image is shown only after
		/// the asynchronous download completes.
		/// </summary>
		public void DownloadAndDisplayImage(String fileName)
		{
			string downloadString = MainForm.Url + "/" + fileName;
			downloadedImageFilename = Path.Combine(Path.GetTempPath(), MainForm.sessionGUID, fileName);
			if (System.IO.File.Exists(downloadedImageFilename))
			{
				System.IO.File.Delete(downloadedImageFilename);
			}

			imageWebClient = new WebClient();
			if (MainForm.mainProxy != null)
			{
				imageWebClient.Proxy = MainForm.mainProxy;
			}
			imageWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(image_DownloadProgressChanged);
			imageWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(image_DownloadFileCompleted);
			imageWebClient.DownloadFileAsync(new Uri(downloadString), downloadedImageFilename);
		}

		/// <summary>
		/// Does nothing if the file is missing from MainForm.LocalFolder.
		/// </summary>
		public void DisplayLocalImage(String fileName)
		{
			string destImage = Path.Combine(MainForm.LocalFolder, fileName);
			if (File.Exists(destImage))
			{
				PackageImage = destImage;
				this.Invalidate();
			}
		}

		private void image_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// A failed download leaves the current image unchanged.
			if (e.Error == null)
			{
				PackageImage = downloadedImageFilename;
				this.Invalidate();
			}
		}

		private void image_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
            
		}

		private void InstallButton_Click(object sender, EventArgs e)
		{
			// If AddInstall returns false the panel shows Queued; if it returns true the status is
			// left as it is here.
			if (!MainForm.AddInstall(this, true))
			{
				Status = ContentStatus.Queued;
			}
		}

		/// <summary>
		/// An empty LocalFolder selects the download path, and any other value installs directly
		/// from that folder.
		/// </summary>
		public void InstallFile()
		{
			if (MainForm.LocalFolder != "")
			{
				string destGet = Path.Combine(MainForm.LocalFolder, this.FileName);
				tempFileName = destGet;
				
				worker = new BackgroundWorker();
				worker.WorkerReportsProgress = true;
				worker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
				worker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
				worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_Completed);

				// Status is set before RunWorkerAsync so the progress bar is visible before the
				// first report arrives.
				Status = ContentControl.ContentStatus.Installing;

				downloadCanceled = false;
				worker.RunWorkerAsync();
			}
			else
			{
				string downloadString = MainForm.Url + "/" + this.FileName;

				// Build a unique temp file name
				Guid tempGUID = Guid.NewGuid();
				// The "N" format gives 32 hex digits without hyphens. For example, pkg.zip becomes
				// temp/sessionGUID/<32 hex>_pkg.zip.tmp, so repeated downloads of the same name
				// don't collide.
				string tempGUIDString = tempGUID.ToString("N");
				tempFileName = Path.Combine(Path.GetTempPath(), MainForm.sessionGUID, tempGUIDString + "_" + this.FileName + ".tmp");
				if (System.IO.File.Exists(tempFileName))
				{
					System.IO.File.Delete(tempFileName);
				}

				webClient = new WebClient();
				if (MainForm.mainProxy != null)
				{
					webClient.Proxy = MainForm.mainProxy;
				}
				webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(webClient_DownloadFileCompleted);
				webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);
				// Set before the download starts so the Cancel button is already shown.
				Status = ContentStatus.Downloading;
				webClient.DownloadFileAsync(new Uri(downloadString), tempFileName);
			}
		}

		void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// Reuses the worker's handler because DownloadProgressChangedEventArgs derives from
			// ProgressChangedEventArgs.
			backgroundWorker1_ProgressChanged(sender, e);
		}

		void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// A successful download starts the install from the temp file. A cancelled or failed
			// download returns the panel to NotAvailable and reports failure to MainForm.
			if (e.Error == null && !e.Cancelled)
			{
				worker = new BackgroundWorker();
				worker.WorkerReportsProgress = true;
				worker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
				worker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
				worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_Completed);

				Status = ContentControl.ContentStatus.Installing;
				worker.RunWorkerAsync();
			}
			else if (e.Cancelled)
			{
				webClient.Dispose();
				downloadCanceled = true;
				Status = ContentStatus.NotAvailable;
				MainForm.NotifyInstallFinished(this, false);
			}
			else
			{
				Status = ContentStatus.NotAvailable;
				MainForm.NotifyInstallFinished(this, false);
			}
		}

		void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// ProgressPercentage must lie within 0–100, or assigning Value throws
			// ArgumentOutOfRangeException.
			progressBar.Maximum = 100;
			progressBar.Minimum = 0;
			progressBar.Value = e.ProgressPercentage;
		}

		void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Runs on a thread-pool thread; the integer that InstallPackage returns becomes
			// e.Result.
			e.Result = MainForm.InstallPackage(tempFileName, MainForm.InstallDirectory, new MainForm.ProgressUpdateDelegate(this.UpdateInstallProgress));
		}

		void backgroundWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
		{
			// Error is checked first because reading e.Result after the worker threw rethrows that
			// exception. Only a result of 0 counts as installed.
			bool installed = e.Error == null && (int)e.Result == 0;
			Status = installed ? ContentStatus.Available : ContentStatus.NotAvailable;
			MainForm.NotifyInstallFinished(this, installed);
		}

		private void CancelButton_Click(object sender, EventArgs e)
		{
			// Cancelling makes webClient_DownloadFileCompleted run with Cancelled set.
			webClient.CancelAsync();
		}

		/// <summary>
		/// Replaces any existing menu with one holding a single Info item.
		/// </summary>
		public void AddContextMenu()
		{
			// Right click popup menu
			ContextMenu cm = new ContextMenu();
			this.ContextMenu = cm;
			MenuItem itemInfo = new MenuItem();
			itemInfo.Text = MainForm.LocStrings["InfoMenuItem"];
			cm.MenuItems.Add(itemInfo);
			itemInfo.Click += new EventHandler(mnuItemInfo_Click);
		}

		void mnuItemReinstall_Click(object sender, System.EventArgs e)
		{
			Form sourceDestination = new Form();
			sourceDestination.ShowDialog();
		}

		void mnuItemInfo_Click(object sender, System.EventArgs e)
		{
			// The dialog is modal. A confirmed reinstall then goes through AddInstall in the same
			// way as the Install button.
			InfoForm IF = new InfoForm(this);
			IF.ShowDialog();
			if (IF.ReinstallSelected && !MainForm.AddInstall(this, true))
			{
				Status = ContentStatus.Queued;
			}
		}

		private void PackageLabel_Click(object sender, EventArgs e)
		{

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.packageImage = new System.Windows.Forms.PictureBox();
			this.PackageLabel = new System.Windows.Forms.Label();
			this.DescriptionLabel = new System.Windows.Forms.Label();
			this.SizeLabel = new System.Windows.Forms.Label();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.DownloadSizeLabel = new System.Windows.Forms.Label();
			this.InstallButton = new System.Windows.Forms.Button();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.CancelButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.packageImage)).BeginInit();
			this.SuspendLayout();
			// 
			// packageImage
			// 
			this.packageImage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.packageImage.WaitOnLoad = true;
			this.packageImage.ImageLocation = "intro.png";
			this.packageImage.Location = new System.Drawing.Point(3, 14);
			this.packageImage.Name = "packageImage";
			this.packageImage.Size = new System.Drawing.Size(204, 128);
			this.packageImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.packageImage.TabIndex = 0;
			this.packageImage.TabStop = false;
			// 
			// PackageLabel
			// 
			this.PackageLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.PackageLabel.Location = new System.Drawing.Point(215, 14);
			this.PackageLabel.Name = "PackageLabel";
			this.PackageLabel.Size = new System.Drawing.Size(370, 32);
			this.PackageLabel.TabIndex = 1;
			this.PackageLabel.Text = "PackageLabel";
			this.PackageLabel.Click += new System.EventHandler(this.PackageLabel_Click);
			// 
			// DescriptionLabel
			// 
			this.DescriptionLabel.Location = new System.Drawing.Point(215, 46);
			this.DescriptionLabel.Name = "DescriptionLabel";
			this.DescriptionLabel.Size = new System.Drawing.Size(402, 58);
			this.DescriptionLabel.TabIndex = 2;
			this.DescriptionLabel.Text = "Description";
			// 
			// SizeLabel
			// 
			this.SizeLabel.AutoSize = true;
			this.SizeLabel.Location = new System.Drawing.Point(340, 108);
			this.SizeLabel.Name = "SizeLabel";
			this.SizeLabel.Size = new System.Drawing.Size(53, 13);
			this.SizeLabel.TabIndex = 3;
			this.SizeLabel.Text = "SizeLabel";
			// 
			// StatusLabel
			// 
			this.StatusLabel.AutoSize = true;
			this.StatusLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.StatusLabel.Location = new System.Drawing.Point(215, 129);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(43, 13);
			this.StatusLabel.TabIndex = 4;
			this.StatusLabel.Text = "Status";
			// 
			// DownloadSizeLabel
			// 
			this.DownloadSizeLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.DownloadSizeLabel.Location = new System.Drawing.Point(215, 108);
			this.DownloadSizeLabel.Name = "DownloadSizeLabel";
			this.DownloadSizeLabel.Size = new System.Drawing.Size(125, 13);
			this.DownloadSizeLabel.TabIndex = 5;
			this.DownloadSizeLabel.Text = "Download Size:";
			// 
			// InstallButton
			// 
			this.InstallButton.Location = new System.Drawing.Point(218, 124);
			this.InstallButton.Name = "InstallButton";
			this.InstallButton.Size = new System.Drawing.Size(75, 23);
			this.InstallButton.TabIndex = 6;
			this.InstallButton.Text = "Install";
			this.InstallButton.UseVisualStyleBackColor = true;
			this.InstallButton.Click += new System.EventHandler(this.InstallButton_Click);
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(362, 123);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(174, 23);
			this.progressBar.TabIndex = 7;
			// 
			// CancelButton
			// 
			this.CancelButton.Location = new System.Drawing.Point(542, 124);
			this.CancelButton.Name = "CancelButton";
			this.CancelButton.Size = new System.Drawing.Size(75, 23);
			this.CancelButton.TabIndex = 8;
			this.CancelButton.Text = "Cancel";
			this.CancelButton.UseVisualStyleBackColor = true;
			this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
			// 
			// ContentControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.CancelButton);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.DownloadSizeLabel);
			this.Controls.Add(this.StatusLabel);
			this.Controls.Add(this.SizeLabel);
			this.Controls.Add(this.DescriptionLabel);
			this.Controls.Add(this.PackageLabel);
			this.Controls.Add(this.packageImage);
			this.Controls.Add(this.InstallButton);
			this.Name = "ContentControl";
			this.Size = new System.Drawing.Size(630, 160);
			((System.ComponentModel.ISupportInitialize)(this.packageImage)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
