/*
 * Modal dialog that lists the files of one ContentControl with their expected size and MD5 and can
 * compare them against local copies. Four parallel lists hold the rows: Load fills them from the
 * control's FileInfo, PopulateFileList rebuilds the ListView from them, and the MD5 button
 * recomputes LocalMD5s. Rows are coloured by whether the local MD5 matches. The caller reads
 * ReinstallSelected after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using static Downloader.JsonManager;
using System.Security.Cryptography;
using System.IO;

namespace Downloader
{
	public class InfoForm : Form
	{
		private ContentControl cc;
		/// <summary>
		/// Entry i in each of these four lists describes the same file, so all four must stay the
		/// same length and order.
		/// </summary>
		public List<string> Filenames = new List<string>();
		public List<string> MD5s = new List<string>();
		public List<string> LocalMD5s = new List<string>();
		public List<string> Sizes = new List<string>();
		/// <summary>
		/// Becomes true only after the user confirms the reinstall prompt.
		/// </summary>
		public Boolean ReinstallSelected;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button reinstallButton;
		private System.Windows.Forms.Button md5Button;
		private System.Windows.Forms.Button doneButton;
		private System.Windows.Forms.ListView fileList;
		private System.Windows.Forms.Button CopyButton;

		public InfoForm(ContentControl cc_in)
		{
			cc = cc_in;
			InitializeComponent();
			ReinstallSelected = false;
		}

		/// <summary>
		/// Clear removes both the columns and the items, so they are rebuilt each time. A row turns
		/// green when the local MD5 equals the expected one. It turns red for any other value
		/// except the unknown placeholder, including the size-mismatch and not-found texts, and
		/// stays uncoloured while the value is unknown.
		/// </summary>
		private void PopulateFileList()
		{
			fileList.Clear();
			fileList.View = System.Windows.Forms.View.Details;
			fileList.Columns.Add(MainForm.LocStrings["InfoFormColumnFilename"], 160, HorizontalAlignment.Left);
			fileList.Columns.Add(MainForm.LocStrings["InfoFormColumnSize"], 80, HorizontalAlignment.Left);
			fileList.Columns.Add(MainForm.LocStrings["InfoFormColumnMD5"], 80, HorizontalAlignment.Left);
			fileList.Columns.Add(MainForm.LocStrings["InfoFormColumnLocalMD5"], 80, HorizontalAlignment.Left);
			Int32 idx = 0;
			foreach(string fn in this.Filenames)
			{
				string[] arr = new string[3];
				ListViewItem itm;
				arr[0] = Sizes[idx];
				arr[1] = MD5s[idx];
				arr[2] = LocalMD5s[idx];
				itm = new ListViewItem(fn);
				itm.SubItems.AddRange(arr);
				fileList.Items.Add(itm);
				if (LocalMD5s[idx] != MainForm.LocStrings["InfoFormUnknownMD5"])
				{ 
					if (LocalMD5s[idx] == MD5s[idx])
					{
						fileList.Items[idx].ForeColor = Color.Green;
					}
					else
					{
						fileList.Items[idx].ForeColor = Color.Red;
					}
				}
				idx++;
			}
			//resize the columns as needed.
			for (Int32 idx2 = 0; idx2 < fileList.Columns.Count; ++idx2)
				fileList.Columns[idx2].Width = -1; //auto-sizes the column to fit its contents (-2 auto-sizes to fit the header text)
		}

		/// <summary>
		/// Writes a header row of column titles, then one row per item. Each cell is followed by a
		/// tab and each row ends with "\n", so every line ends in a trailing tab.
		/// </summary>
		public void CopyListViewToClipboard(ListView lv)
		{
			StringBuilder listString = new StringBuilder();
			for (int col = 0; col < lv.Columns.Count; col++)
			{
				listString.Append(lv.Columns[col].Text);
				listString.Append("\t");
			}
			listString.Append("\n");


			//Copy the information
			for (int i = 0; i < lv.Items.Count; i++)
			{
				for (int j = 0; j < lv.Columns.Count; j++)
				{
					listString.Append(lv.Items[i].SubItems[j].Text);
					listString.Append("\t");
				}
				listString.Append("\n");
			}

			//Copy that thar data to the clipboard.
			Clipboard.SetText(listString.ToString());
		}

		private void InfoForm_Load(object sender, EventArgs e)
		{
			// The title is the localized prefix followed directly by the package title, with no
			// separator added.
			this.Text = MainForm.LocStrings["InfoFormTitle"] + cc.Title;
			reinstallButton.Text = MainForm.LocStrings["InfoFormReinstallButton"];
			doneButton.Text = MainForm.LocStrings["InfoFormDoneButton"];
			md5Button.Text = MainForm.LocStrings["InfoFormMD5Button"];
			CopyButton.Text = MainForm.LocStrings["InfoFormCopyButton"];

			//initialize the info from the content control it was called from.
			foreach(VwxFile vf in this.cc.FileInfo)
			{
				Filenames.Add(vf.FileName);
				MD5s.Add(vf.Md5);
				LocalMD5s.Add(MainForm.LocStrings["InfoFormUnknownMD5"]);//by default unknown
				Sizes.Add((vf.Size).ToString());
			}
			PopulateFileList();
			ReinstallSelected = false;
		}

		private void doneButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Opens the file read-only while still letting other readers open it.
		/// </summary>
		public string HashFile(string filePath)
		{
			using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				return HashFile(fs);
			}
		}

		/// <summary>
		/// Returns the hash as lowercase hex, two characters per byte, so 32 characters for MD5. A
		/// null stream yields an empty string. The stream is rewound before and after hashing, so
		/// it is left at position 0.
		/// </summary>
		public string HashFile(FileStream stream)
		{
			StringBuilder sb = new StringBuilder();
			if (stream != null)
			{
				stream.Seek(0, SeekOrigin.Begin);
				using (var md5 = MD5.Create())
				{
					foreach (byte b in md5.ComputeHash(stream))
					{
						sb.Append(b.ToString("x2"));
					}
				}
				stream.Seek(0, SeekOrigin.Begin);
			}
			return sb.ToString();
		}

		private void md5Button_Click(object sender, EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			Cursor.Show();

			// LocalMD5s is rebuilt in Filenames order so its indexes line up with the other lists
			// again.
			this.LocalMD5s.Clear();
			Int32 idx = -1;
			foreach (string fn in this.Filenames)
			{
				++idx;
				// The path is relative to the parent of the process's current directory.
				string destFilePath = Path.Combine("..", fn);

				if(File.Exists(destFilePath))
				{
					string str;

					//first see if the file size is different. No size, no hash.
					//and no need to test or verify.
					FileInfo fi = new FileInfo(destFilePath);
					// Sizes holds text produced by vf.Size.ToString(), so it converts back to the
					// expected byte count. A size mismatch skips hashing altogether.
					if (fi.Length != Convert.ToInt64(Sizes[idx]))
					{
						LocalMD5s.Add(MainForm.LocStrings["InfoFormFileSizeDifference"]);
					}
					else
					{
						str = HashFile(destFilePath);
						LocalMD5s.Add(str);
					}
				}
				else
				{
					LocalMD5s.Add(MainForm.LocStrings["InfoFormFileNotFoundMD5"]);
				}
			}
			PopulateFileList();
			Cursor.Current = Cursors.Arrow;
		}

		private void reinstallButton_Click(object sender, EventArgs e)
		{
			DialogResult answer = MessageBox.Show(MainForm.LocStrings["Warning_ReallyInstallMsg"],
				  MainForm.LocStrings["Warning_ReallyInstallTitle"],
				  MessageBoxButtons.YesNo, 
				  MessageBoxIcon.Question);
			// Only a Yes answer sets the flag and closes the dialog; No leaves the dialog open.
			if(answer == DialogResult.Yes)
			{
				this.ReinstallSelected = true;
				Close();
			}
		}

		private void CopyButton_Click(object sender, EventArgs e)
		{
			CopyListViewToClipboard(fileList);
			MessageBox.Show(MainForm.LocStrings["Info_CopiedToClipboard"]);
		}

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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InfoForm));
			this.reinstallButton = new System.Windows.Forms.Button();
			this.md5Button = new System.Windows.Forms.Button();
			this.doneButton = new System.Windows.Forms.Button();
			this.fileList = new System.Windows.Forms.ListView();
			this.CopyButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// reinstallButton
			// 
			this.reinstallButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.reinstallButton.Location = new System.Drawing.Point(12, 429);
			this.reinstallButton.Name = "reinstallButton";
			this.reinstallButton.Size = new System.Drawing.Size(96, 23);
			this.reinstallButton.TabIndex = 0;
			this.reinstallButton.Text = "Reinstall";
			this.reinstallButton.UseVisualStyleBackColor = true;
			this.reinstallButton.Click += new System.EventHandler(this.reinstallButton_Click);
			// 
			// md5Button
			// 
			this.md5Button.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.md5Button.AutoSize = true;
			this.md5Button.Location = new System.Drawing.Point(296, 429);
			this.md5Button.Name = "md5Button";
			this.md5Button.Size = new System.Drawing.Size(101, 23);
			this.md5Button.TabIndex = 1;
			this.md5Button.Text = "MD5Check";
			this.md5Button.UseVisualStyleBackColor = true;
			this.md5Button.Click += new System.EventHandler(this.md5Button_Click);
			// 
			// doneButton
			// 
			this.doneButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.doneButton.Location = new System.Drawing.Point(856, 429);
			this.doneButton.Name = "doneButton";
			this.doneButton.Size = new System.Drawing.Size(103, 23);
			this.doneButton.TabIndex = 2;
			this.doneButton.Text = "Done";
			this.doneButton.UseVisualStyleBackColor = true;
			this.doneButton.Click += new System.EventHandler(this.doneButton_Click);
			// 
			// fileList
			// 
			this.fileList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.fileList.Location = new System.Drawing.Point(12, 12);
			this.fileList.Name = "fileList";
			this.fileList.Size = new System.Drawing.Size(947, 411);
			this.fileList.TabIndex = 5;
			this.fileList.UseCompatibleStateImageBehavior = false;
			// 
			// CopyButton
			// 
			this.CopyButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.CopyButton.AutoSize = true;
			this.CopyButton.Location = new System.Drawing.Point(603, 429);
			this.CopyButton.Name = "CopyButton";
			this.CopyButton.Size = new System.Drawing.Size(101, 23);
			this.CopyButton.TabIndex = 6;
			this.CopyButton.Text = "Copy Info";
			this.CopyButton.UseVisualStyleBackColor = true;
			this.CopyButton.Click += new System.EventHandler(this.CopyButton_Click);
			// 
			// InfoForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(971, 478);
			this.Controls.Add(this.CopyButton);
			this.Controls.Add(this.fileList);
			this.Controls.Add(this.doneButton);
			this.Controls.Add(this.md5Button);
			this.Controls.Add(this.reinstallButton);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "InfoForm";
			this.Text = "Package Information";
			this.Load += new System.EventHandler(this.InfoForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
