/*
 * Shows a small fixed dialog asking for the ffmpeg executable. Picking a file copies it to
 * Settings.FFMpegExePath and closes with OK; the cancel button, or Esc, closes with Cancel.
 * Installed only checks that a file exists at that path.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TalviLor
{
    /// <summary>
    /// Asks for the ffmpeg program, needed to convert to MP3 and to join a video with its sound, and
    /// copies it to Settings.FFMpegExePath.
    /// </summary>
    public class FFMpegInstallForm : Form
    {
        public FFMpegInstallForm()
        {
            InitializeComponent();
        }

        public Boolean Installed
        {
            get { return File.Exists(Settings.FFMpegExePath); }
        }

        private void SelectButtonClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Укажите программу ffmpeg";

                // Dismissing the file dialog leaves this form open, so the user can pick again or
                // cancel.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                // The folder is created only if absent, and the copy replaces any earlier
                // ffmpeg.exe.
                Directory.CreateDirectory(Settings.FFMpegPath);
                File.Copy(dialog.FileName, Settings.FFMpegExePath, true);
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButtonClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.messageLabel = new System.Windows.Forms.Label();
            this.selectButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.messageLabel.Location = new System.Drawing.Point(12, 12);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(396, 60);
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "Для конвертации в MP3 и соединения видео со звуком нужна программа FFmpeg. Укажите файл ffmpeg на этом компьютере.";
            // 
            // selectButton
            // 
            this.selectButton.Location = new System.Drawing.Point(188, 84);
            this.selectButton.Name = "selectButton";
            this.selectButton.Size = new System.Drawing.Size(130, 29);
            this.selectButton.TabIndex = 1;
            this.selectButton.Text = "Выбрать ffmpeg...";
            this.selectButton.UseVisualStyleBackColor = true;
            this.selectButton.Click += new System.EventHandler(this.SelectButtonClick);
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(324, 84);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(84, 29);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Отмена";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.CancelButtonClick);
            // 
            // FFMpegInstallForm
            // 
            this.AcceptButton = this.selectButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(420, 125);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.selectButton);
            this.Controls.Add(this.messageLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FFMpegInstallForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "FFmpeg";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label messageLabel;
        private System.Windows.Forms.Button selectButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
