/*
 * A Windows Forms control that shows one DownloadItem as a row: thumbnail, title, format and
 * quality, a progress bar with a percentage, a status line and Pause, Resume, Cancel and Open
 * buttons. It subscribes to the item's PropertyChanged, and each notification runs
 * HandleStatusChanged, which sets which buttons are visible and redraws text and progress for the
 * current status. Button clicks raise the matching public event with this control and then refresh
 * the same way. Speed is an average: bytes loaded since a baseline, divided by time since the
 * first LoadedSize change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalviLor.Properties;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;

namespace TalviLor
{
	public class DownloadItemControl : UserControl
	{
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern uint SendMessage(IntPtr hWnd, uint Msg, uint wParam, uint lParam);

		private DownloadItem _downloadItem;
		private Logger logger = new Logger("DownloadItemControl_");
		/// <summary>
		/// Starts at 1 and is never set below 1, so the time-left division in HandleStatusChanged
		/// never divides by zero.
		/// </summary>
		private long _bytesPerSec = 1;

		/// <summary>
		/// Baseline byte count for the speed average. It is set at construction and only lowered
		/// when LoadedSize drops below it.
		/// </summary>
		private long _oldLoadedBytesValue;
		/// <summary>
		/// Runs from the first LoadedSize notification and is never reset, so the speed is an
		/// average since then.
		/// </summary>
		private Stopwatch timer = new Stopwatch();
		/// <summary>
		/// Throttles the speed, time-left and progress redraw to at most once per 100 ms of this
		/// stopwatch.
		/// </summary>
		private Stopwatch _showLeftTimeTimer = new Stopwatch();
		private int _roundProgressPos;

		private IContainer components;
		private PictureBox pictureBox1;
		private Label label1;
		private Label label2;
		private ProgressBar progressBar1;
		private Label label3;
		private Button buttonPause;
		private Button buttonCancel;
		private Label progressLabel;
		private Button buttonResume;
		private Button buttonOpen;

		public DownloadItem DownloadItem
		{
			get
			{
				return _downloadItem;
			}
		}

		public event ButtonClickEventHandler PauseClick;
		public event ButtonClickEventHandler CancelClick;
		public event ButtonClickEventHandler ResumeClick;
		public event ButtonClickEventHandler OpenClick;

		public DownloadItemControl(DownloadItem downloadItem)
		{
			InitializeComponent();

			_downloadItem = downloadItem;

			label1.Text = downloadItem.Title;
			label2.Text = downloadItem.VideoFormat + "  " + downloadItem.VideoQuality;
			if (downloadItem.Thumbnail != null)
			{
				pictureBox1.Image = downloadItem.Thumbnail;
			}

			downloadItem.PropertyChanged += HandleDataItemPropertyChanged;

			buttonPause.Click += PauseClickHandler;
			buttonCancel.Click += CancelClickHandler;
			buttonResume.Click += ResumeClickHandler;
			buttonOpen.Click += OpenClickHandler;

			label3.Text = "";
			_oldLoadedBytesValue = downloadItem.LoadedSize;
			progressLabel.Text = "0%";

			// ProgressBar takes int values, so sizes over Int32.MaxValue are capped. Example:
			// 3,000,000,000 bytes gives Maximum 2,147,483,647, and Value is scaled to match.
			progressBar1.Maximum = Int32.MaxValue < this.DownloadItem.TotalSize ? Int32.MaxValue : (int)this.DownloadItem.TotalSize;
			progressBar1.Value = this.DownloadItem.LoadedSize >= this.DownloadItem.TotalSize ? progressBar1.Maximum : (int)(this.DownloadItem.LoadedSize * (double)progressBar1.Maximum / this.DownloadItem.TotalSize);
			logger.WriteLine(downloadItem.Title);
			HandleStatusChanged();
		}

		/// <summary>
		/// Applies the current status to the UI. It is called after construction, after every
		/// property change and after every button click, so it must be cheap and repeatable. The
		/// status branches are independent ifs, and each one only touches its own labels and bar
		/// state.
		/// </summary>
		private void HandleStatusChanged()
		{
			var status = this.DownloadItem.Status;

			buttonPause.Visible = status == DownloadItem.DownloadStatus.Active || status == DownloadItem.DownloadStatus.Wait;
			buttonCancel.Visible = 
				!(status == DownloadItem.DownloadStatus.Completed || 
				status == DownloadItem.DownloadStatus.Failed || 
				status == DownloadItem.DownloadStatus.Canceled);

			buttonResume.Visible = (status == DownloadItem.DownloadStatus.Paused);

			if (status == DownloadItem.DownloadStatus.Active || status == DownloadItem.DownloadStatus.Conversion)
			{
				logger.WriteLine("Active");
				// The first call only starts the throttle stopwatch, so numbers appear on the
				// first call after more than 100 ms.
				if (!_showLeftTimeTimer.IsRunning)
					_showLeftTimeTimer.Start();

				if (_showLeftTimeTimer.ElapsedMilliseconds > 100)
				{
					// Example: 10,000,000 bytes since the baseline over 5,000 ms gives 2,000,000
					// bytes/s. With 6,000,000 bytes remaining, timeLeftSec is 3.
					_bytesPerSec = (long)((this.DownloadItem.LoadedSize - _oldLoadedBytesValue) / (timer.ElapsedMilliseconds / 1000d));
					if (_bytesPerSec < 1) _bytesPerSec = 1;
					long timeLeftSec = (this.DownloadItem.TotalSize - this.DownloadItem.LoadedSize) / _bytesPerSec;

					// During Conversion the progress still updates, but the status text keeps the
					// conversion message set further down.
					if (status == DownloadItem.DownloadStatus.Active)
					{
						label3.Text = string.Format(Resources.DownloadLeftTimeTemplate,
							GetDisplayTimeShortString(timeLeftSec), GetDisplayTimeMeasureShortStr(timeLeftSec)) + " " + GetDownloadedBytesString(true);
					}

					progressBar1.Maximum = Int32.MaxValue < this.DownloadItem.TotalSize ? Int32.MaxValue : (int)this.DownloadItem.TotalSize;
					progressBar1.Value = this.DownloadItem.LoadedSize >= this.DownloadItem.TotalSize ? progressBar1.Maximum : (int)(this.DownloadItem.LoadedSize * (double)progressBar1.Maximum / this.DownloadItem.TotalSize);

					// Example: 1,500 of 6,000 bytes gives (1,500*100)/6,000 = 25%. The cast
					// truncates, so 99.9% shows as 99%.
					progressLabel.Text = (long)((double)(this.DownloadItem.LoadedSize * 100) / this.DownloadItem.TotalSize) + "%";

					_showLeftTimeTimer.Reset();
					_showLeftTimeTimer.Start();
				}

				// Progress bar window messages are sent per status: wParam 1 for Active and
				// Conversion, 3 for Paused, 2 for Failed, and 1 again for Canceled.
				SendMessage(progressBar1.Handle, 1040, 1, 0);
			}
			if (status == DownloadItem.DownloadStatus.Paused)
			{
				logger.WriteLine("Paused");
				label3.Text = Resources.StatusPause + " " + GetDownloadedBytesString(false);
				SendMessage(progressBar1.Handle, 1040, 3, 0);
			}
			if (status == DownloadItem.DownloadStatus.Canceled)
			{
				logger.WriteLine("Canceled");
				label3.Text = Resources.StatusCanceled;
				SendMessage(progressBar1.Handle, 1040, 1, 0);
				// A zero range empties the bar after a cancel.
				progressBar1.Maximum = 0;
				progressBar1.Value = 0;
				
			}
			if (status == DownloadItem.DownloadStatus.Failed)
			{
				logger.WriteLine("Failed");
				label3.Text = Resources.StatusFailed;
				SendMessage(progressBar1.Handle, 1040, 2, 0);
			}
			if (status == DownloadItem.DownloadStatus.Completed)
			{
				logger.WriteLine("Completed");
				label3.Text = Resources.StatusCompleted;
				progressBar1.Maximum = Int32.MaxValue < this.DownloadItem.TotalSize ? Int32.MaxValue : (int)this.DownloadItem.TotalSize;
				progressBar1.Value = progressBar1.Maximum;
				progressLabel.Text = "100%";
				// Open is only shown from Completed. Conversion hides it again if that status
				// follows.
				buttonOpen.Visible = true;
			}
			if (status == DownloadItem.DownloadStatus.Wait)
			{
				logger.WriteLine("Wait");
				label3.Text = Resources.StatusWait + " " + GetDownloadedBytesString(false);
			}
			if (status == DownloadItem.DownloadStatus.Conversion)
			{
				logger.WriteLine("Conversion");
				label3.Text = Resources.DownloadItemStatusConversionToMp3;
				buttonOpen.Visible = false;
			}
		}

		/// <summary>
		/// Returns the remaining time in the largest unit that holds at least one whole unit,
		/// rounded to a whole number. Example: 5,000 s is 1.39 hours and gives "1".
		/// </summary>
		private string GetDisplayTimeShortString(long timeLeftSec)
		{
			double day = (timeLeftSec / 60d / 60 / 24);
			double hour = (timeLeftSec / 60d / 60);
			double min = (timeLeftSec / 60d);
			if ((long)day > 0)
			{
				return string.Format("{0:0}", (day));
			}
			if ((long)hour > 0)
			{
				return string.Format("{0:0}", (hour));
			}
			if ((long)min > 0)
			{
				return string.Format("{0:0}", (min));
			}
			return string.Format("{0:0}", timeLeftSec);
		}

		/// <summary>
		/// Uses the same thresholds as GetDisplayTimeShortString, so the unit always matches that
		/// number. Example: 5,000 s gives HourShort.
		/// </summary>
		private string GetDisplayTimeMeasureShortStr(long timeLeftSec)
		{
			double day = (timeLeftSec / 60d / 60 / 24);
			double hour = (timeLeftSec / 60d / 60);
			double min = (timeLeftSec / 60d);
			if ((long)day > 0)
			{
				return Resources.DayShort;
			}
			if ((long)hour > 0)
			{
				return Resources.HourShort;
			}
			if ((long)min > 0)
			{
				return Resources.MinuteShort;
			}
			return Resources.SecondShort;
		}

		/// <summary>
		/// The click handlers raise their event first and then refresh, so the row shows whatever
		/// status the subscriber set.
		/// </summary>
		private void ResumeClickHandler(object sender, EventArgs e)
		{
			ResumeClick(this);

			HandleStatusChanged();
		}

		private void CancelClickHandler(object sender, EventArgs e)
		{
			CancelClick(this);

			HandleStatusChanged();
		}

		private void PauseClickHandler(object sender, EventArgs e)
		{
			PauseClick(this);

			HandleStatusChanged();
		}

		/// <summary>
		/// If the file exists, Explorer opens with that file selected. Otherwise it opens the
		/// configured downloads folder.
		/// </summary>
		private void OpenClickHandler(object sender, EventArgs e)
		{
			if (File.Exists(this.DownloadItem.VideoFilePath))
			{
				Process.Start("explorer.exe", "/select,\"" + this.DownloadItem.VideoFilePath + "\"");
			}
			else
			{
				Process.Start("explorer.exe", Settings.Instance.DownloadsPath);
			}
		}

		/// <summary>
		/// Builds the loaded and total sizes with their units. The speed variant adds the current
		/// _bytesPerSec average, which is only used while Active.
		/// </summary>
		private string GetDownloadedBytesString(bool withSpeed)
		{
			if (withSpeed == false)
				return string.Format(Resources.DownloadedBytesStringTemplate,
							ValuesBeautifier.GetDisplaySizeShortString(_downloadItem.LoadedSize), ValuesBeautifier.GetDisplaySizeShortMeasure(_downloadItem.LoadedSize),
							ValuesBeautifier.GetDisplaySizeShortString(_downloadItem.TotalSize), ValuesBeautifier.GetDisplaySizeShortMeasure(_downloadItem.TotalSize)
							);
			else
				return string.Format(Resources.DownloadedBytesStringTemplate2,
							ValuesBeautifier.GetDisplaySizeShortString(_downloadItem.LoadedSize), ValuesBeautifier.GetDisplaySizeShortMeasure(_downloadItem.LoadedSize),
							ValuesBeautifier.GetDisplaySizeShortString(_downloadItem.TotalSize), ValuesBeautifier.GetDisplaySizeShortMeasure(_downloadItem.TotalSize),
							ValuesBeautifier.GetDisplaySpeedShortString(_bytesPerSec), ValuesBeautifier.GetDisplaySpeedShortMeasure(_bytesPerSec));
		}

		/// <summary>
		/// Notifications from any sender that is not a DownloadItem are ignored. Every other
		/// property change, listed here or not, still ends in a full HandleStatusChanged.
		/// </summary>
		public void HandleDataItemPropertyChanged(Object o, PropertyChangedEventArgs eventArgs)
		{
			var di = o as DownloadItem;
			if (di == null)
				return;

			switch (eventArgs.PropertyName)
			{
				case "LoadedSize":
					if (!timer.IsRunning)
						timer.Start();

					// If LoadedSize goes down, the baseline moves down with it so the speed
					// difference stays non-negative.
					if (_oldLoadedBytesValue > di.LoadedSize)
					{
						_oldLoadedBytesValue = di.LoadedSize;
					}
					break;

				case "Thumbnail":

					pictureBox1.Image = di.Thumbnail;

					break;
			}

			HandleStatusChanged();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Resume sits at the same position as Pause, and Open is placed next to it near Cancel.
		/// Visibility in HandleStatusChanged decides which of the overlapping buttons is shown.
		/// </summary>
		private void InitializeComponent()
		{
			this.pictureBox1 = new PictureBox();
			this.label1 = new Label();
			this.label2 = new Label();
			this.progressBar1 = new ProgressBar();
			this.label3 = new Label();
			this.buttonPause = new Button();
			this.buttonCancel = new Button();
			this.progressLabel = new Label();
			this.buttonResume = new Button();
			this.buttonOpen = new Button();
			((ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = Color.Black;
			this.pictureBox1.Location = new Point(1, 3);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new Size(90, 59);
			this.pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// label1
			// 
			this.label1.AutoEllipsis = true;
			this.label1.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new Point(104, 4);
			this.label1.Name = "label1";
			this.label1.Size = new Size(369, 17);
			this.label1.TabIndex = 1;
			this.label1.Text = "label1";
			// 
			// label2
			// 
			this.label2.Font = new Font("Verdana", 7.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.label2.ForeColor = SystemColors.ControlDark;
			this.label2.Location = new Point(489, 4);
			this.label2.Name = "label2";
			this.label2.Size = new Size(73, 16);
			this.label2.TabIndex = 2;
			this.label2.Text = "label2";
			// 
			// progressBar1
			// 
			this.progressBar1.Enabled = false;
			this.progressBar1.Location = new Point(105, 24);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new Size(424, 10);
			this.progressBar1.TabIndex = 3;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Font = new Font("Calibri", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.label3.Location = new Point(104, 36);
			this.label3.Name = "label3";
			this.label3.Size = new Size(42, 14);
			this.label3.TabIndex = 4;
			this.label3.Text = "label3";
			// 
			// buttonPause
			// 
			this.buttonPause.Location = new Point(386, 38);
			this.buttonPause.Name = "buttonPause";
			this.buttonPause.Size = new Size(84, 26);
			this.buttonPause.TabIndex = 6;
			this.buttonPause.Text = "Пауза";
			this.buttonPause.UseVisualStyleBackColor = true;
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new Point(475, 38);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new Size(84, 26);
			this.buttonCancel.TabIndex = 7;
			this.buttonCancel.Text = "Отмена";
			this.buttonCancel.UseVisualStyleBackColor = true;
			// 
			// progressLabel
			// 
			this.progressLabel.Location = new Point(532, 23);
			this.progressLabel.Margin = new Padding(0);
			this.progressLabel.Name = "progressLabel";
			this.progressLabel.Size = new Size(33, 13);
			this.progressLabel.TabIndex = 8;
			this.progressLabel.Text = "100%";
			this.progressLabel.TextAlign = ContentAlignment.MiddleRight;
			// 
			// buttonResume
			// 
			this.buttonResume.Location = new Point(386, 38);
			this.buttonResume.Name = "buttonResume";
			this.buttonResume.Size = new Size(84, 26);
			this.buttonResume.TabIndex = 9;
			this.buttonResume.Text = "Продолжить";
			this.buttonResume.UseVisualStyleBackColor = true;
			this.buttonResume.Visible = false;
			// 
			// buttonOpen
			// 
			this.buttonOpen.Location = new Point(476, 38);
			this.buttonOpen.Name = "buttonOpen";
			this.buttonOpen.Size = new Size(84, 26);
			this.buttonOpen.TabIndex = 10;
			this.buttonOpen.Text = "Открыть";
			this.buttonOpen.UseVisualStyleBackColor = true;
			this.buttonOpen.Visible = false;
			// 
			// DownloadItemControl
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.buttonOpen);
			this.Controls.Add(this.buttonResume);
			this.Controls.Add(this.progressLabel);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonPause);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.pictureBox1);
			this.Margin = new Padding(0, 8, 0, 0);
			this.Name = "DownloadItemControl";
			this.Size = new Size(562, 68);
			((ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
