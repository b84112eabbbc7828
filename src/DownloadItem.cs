using System;
using System.ComponentModel;
using System.Drawing;
using Newtonsoft.Json;
using TalviLor.Properties;

namespace TalviLor
{
    /// <summary>
    /// One download in the list, saved as JSON in Settings.Instance.DownloadsInfoPath. Changes of
    /// LoadedSize, Thumbnail and Status are announced through PropertyChanged for its row.
    /// </summary>
    public class DownloadItem : INotifyPropertyChanged
    {
        public enum DownloadStatus
        {
            Active,
            Wait,
            Paused,
            Canceled,
            Failed,
            Completed,
            Conversion
        }

        private Image _thumbnail;

        private Int64 _loadedSize;

        private DownloadStatus _status;

        public event PropertyChangedEventHandler PropertyChanged;

        public DownloadItem(String id, String title, String videoFormat, String videoQuality, Int64 videoFileSize, Int64 audioTrackFileSize,
            String thumbnailUrl, Image thumbnail, String url, String audioTrackUrl, String videoFilePath, DownloadStatus status)
        {
            Id = id;
            Title = title;
            VideoFormat = videoFormat;
            VideoQuality = videoQuality;
            VideoFileSize = videoFileSize;
            AudioTrackFileSize = audioTrackFileSize;
            ThumbnailUrl = thumbnailUrl;
            _thumbnail = thumbnail;
            Url = url;
            AudioTrackUrl = audioTrackUrl;
            VideoFilePath = videoFilePath;
            _status = status;
        }

        public String Id { get; private set; }

        public String Title { get; private set; }

        public String VideoFormat { get; private set; }

        public String VideoQuality { get; private set; }

        public String ThumbnailUrl { get; private set; }

        public String Url { get; private set; }

        /// <summary>
        /// The sound track to join with a video that has none; null otherwise.
        /// </summary>
        public String AudioTrackUrl { get; private set; }

        public String VideoFilePath { get; private set; }

        public Int64 VideoFileSize { get; set; }

        public Int64 AudioTrackFileSize { get; set; }

        /// <summary>
        /// The item file's own path; set after the item is made or loaded.
        /// </summary>
        [JsonIgnore]
        public String FilePath { get; set; }

        [JsonIgnore]
        public Image Thumbnail
        {
            get { return _thumbnail; }
            set
            {
                _thumbnail = value;
                OnPropertyChanged("Thumbnail");
            }
        }

        [JsonIgnore]
        public Int64 TotalSize
        {
            get { return VideoFileSize + AudioTrackFileSize; }
        }

        /// <summary>
        /// An item that needs no conversion and no sound track completes itself when the last byte
        /// of an active download arrives.
        /// </summary>
        public Int64 LoadedSize
        {
            get { return _loadedSize; }
            set
            {
                _loadedSize = value;
                OnPropertyChanged("LoadedSize");

                if (Active && (TotalSize > 0) && (_loadedSize >= TotalSize) &&
                    !VideoFormat.Equals(Resources.MP3_Format_Name) && String.IsNullOrEmpty(AudioTrackUrl))
                {
                    Complete();
                }
            }
        }

        public DownloadStatus Status
        {
            get { return _status; }
            private set
            {
                if (_status == value) return;

                _status = value;
                OnPropertyChanged("Status");
            }
        }

        [JsonIgnore]
        public Boolean Active { get { return Status == DownloadStatus.Active; } }

        [JsonIgnore]
        public Boolean Waiting { get { return Status == DownloadStatus.Wait; } }

        [JsonIgnore]
        public Boolean Paused { get { return Status == DownloadStatus.Paused; } }

        [JsonIgnore]
        public Boolean Canceled { get { return Status == DownloadStatus.Canceled; } }

        [JsonIgnore]
        public Boolean Completed { get { return Status == DownloadStatus.Completed; } }

        [JsonIgnore]
        public Boolean Conversion { get { return Status == DownloadStatus.Conversion; } }

        public void Pause()
        {
            Status = DownloadStatus.Paused;
        }

        public void Cancel()
        {
            Status = DownloadStatus.Canceled;
        }

        public void Wait()
        {
            Status = DownloadStatus.Wait;
        }

        public void Fail()
        {
            Status = DownloadStatus.Failed;
        }

        public void Complete()
        {
            Status = DownloadStatus.Completed;
        }

        public void SetConversionStatus()
        {
            Status = DownloadStatus.Conversion;
        }

        /// <summary>
        /// Makes the item active and tells whether its status changed. An item in conversion stays
        /// there, so that only its conversion runs again.
        /// </summary>
        public Boolean Resume()
        {
            if (Active || Conversion) return false;

            Status = DownloadStatus.Active;

            return true;
        }

        /// <summary>
        /// The item file's base name.
        /// </summary>
        public static String GetUniqId(DownloadItem item)
        {
            return String.Format("{0}_{1}_{2}", item.Id, item.VideoFormat, item.VideoQuality);
        }

        private void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
