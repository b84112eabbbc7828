/*
 * Runs the main window of a video downloader. Text typed into the box or read from the clipboard
 * is checked against a list of supported domains, and a server is asked for the video's formats.
 * The chosen format becomes a DownloadItem, which is saved as JSON and shown in the downloads
 * list. Items are kept newest first in _downloadItems, and StartDownloading lets only
 * MaxDownloadThreads of them run at once, setting the rest to waiting. LoadItem does the work on a
 * worker: it reads remote sizes, downloads with HTTP ranges so partial files resume, and calls
 * ffmpeg through RunCmd for MP3 conversion or audio muxing. Item state is changed back on the UI
 * thread through SyncDoInMainThread, and each finished item starts the next waiting one.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Reflection;
using Action = Newtonsoft.Json.Serialization.Action;
using Func = Newtonsoft.Json.Serialization.Func<bool>;

namespace TalviLor
{
    public class MainForm1 : Form
    {
        /// <summary>
        /// StartDownloading compares the number of other active items with this value. At 1, an
        /// item started while another is active is set to waiting instead of running.
        /// </summary>
        public const int MaxDownloadThreads = 1;

        /// <summary>
        /// LoadThumbnail applies any result whose captured generation is negative, whatever this
        /// value is. That is how thumbnails for restored downloads skip the staleness check.
        /// </summary>
        private Int32 _currentLookUpGeneration = 0;

        /// <summary>
        /// Kept newest first, because AddNewDownload inserts at index 0 both here and in
        /// downloadsListControl1, so the two stay index-aligned. StartNextWaitingDownloadItem walks
        /// from the front, so the newest waiting item starts first.
        /// </summary>
        private List<DownloadItem> _downloadItems = new List<DownloadItem>();

        /// <summary>
        /// Null while no supported URL has been resolved. AdjustForm hides the title, format list
        /// and download button on null, and DownloadButtonClick returns early on null.
        /// </summary>
        private VideoObject _videoObject;

        /// <summary>
        /// Wraps _videoObject.Links and is the combo box's data source, so DownloadButtonClick can
        /// index it directly with the combo's SelectedIndex.
        /// </summary>
        private BindingList<VideoLinkInfo> _videoLinkInfos;

        /// <summary>
        /// Set at load from whether the ffmpeg executable exists, and updated after the install
        /// dialog. While it is false, MP3 and video formats cannot be queued.
        /// </summary>
        private Boolean _ffmpegInstalled = false;

        /// <summary>
        /// True until the first click after the box regains focus. That click selects all the text
        /// and clears the flag, and LostFocus sets it again.
        /// </summary>
        private Boolean _selectAllInTextBox = true;

        /// <summary>
        /// Holds the audio-only links of the current video and is rebuilt on each lookup.
        /// DownloadButtonClick pairs a chosen video format with the first entry whose container
        /// matches it.
        /// </summary>
        List<VideoLinkInfo> _audioLinksCache = new List<VideoLinkInfo>();

        public MainForm1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// MainForm_Load adds this to ServicePointManager, so it applies to every HTTPS request in
        /// the process. It accepts a server certificate only when the default validation reported
        /// no policy errors.
        /// </summary>
        static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error) { return error == SslPolicyErrors.None; }

        /// <summary>
        /// Sets up the form in one pass. It detects ffmpeg, sets process-wide HTTP and thread-pool
        /// settings, hooks events, refreshes the supported domains in the background and restores
        /// saved downloads oldest first. It ends by taking a URL from a single command-line
        /// argument.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            Logger logger = new Logger("MainForm_Load");

            logger.WriteLine(Settings.FFMpegExePath);

            _ffmpegInstalled = System.IO.File.Exists(Settings.FFMpegExePath);


            logger.WriteLine(String.Format("_ffmpegInstalled = {0}", _ffmpegInstalled));

            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            // Caps worker and I/O completion threads at 10 each. This call returns false and
            // changes nothing if 10 is below the processor count.
            ThreadPool.SetMaxThreads(10, 10);

            // Each activation rereads the clipboard, so a copied supported link shows up in the
            // box when the user switches back to the window.
            Activated += OnMainFormActivated;

            textBox1.Click += delegate(object a, EventArgs b)
            {
                if (_selectAllInTextBox)
                {
                    textBox1.SelectAll();
                    _selectAllInTextBox = false;
                }
            };

            textBox1.LostFocus += delegate(object o, EventArgs args) { _selectAllInTextBox = true; };

            // The result is handled on the UI thread through BeginInvoke. A null or empty list
            // keeps the domains already held in Settings. Otherwise the new list is stored and the
            // whole Settings object is rewritten to its file.
            ServerAPI.GetSupportedServicesAsync(delegate(List<String> servicesList)
            {
                BeginInvoke(new Action(() =>
                {
                    if ((servicesList == null) || (servicesList.Count < 1)) return;

                    Settings.Instance.SupportedDomains = servicesList;

                    String settingsSer = JsonConvert.SerializeObject(Settings.Instance);

                    System.IO.File.WriteAllText(Settings.SettingsFilePath, settingsSer);
                }));
            });

            // Each file in the downloads-info folder is one saved DownloadItem in JSON form.
            var dir = new DirectoryInfo(Settings.Instance.DownloadsInfoPath);
            var files = dir.GetFiles();

            // Sorted oldest first by creation time. Because AddNewDownload inserts at the front,
            // the newest saved item ends up at the top of the list.
            Array.Sort(files, delegate(FileInfo f1, FileInfo f2)
            {
                return f1.CreationTime.CompareTo(f2.CreationTime);
            });

            foreach(FileInfo file in files)
            {
                // A file that cannot be read or parsed is skipped silently, and the remaining
                // files still load.
                try
                {
                    var diString = System.IO.File.ReadAllText(file.FullName);

                    DownloadItem di = JsonConvert.DeserializeObject<DownloadItem>(diString);

                    // FilePath is always replaced by the file actually read, whatever the JSON
                    // held, so later saves overwrite this same file.
                    di.FilePath = file.FullName;

                    var desiredFile = di.VideoFilePath;

                    var desiredFileExists = System.IO.File.Exists(desiredFile);

                    // For an unfinished item, the bytes already on disk become LoadedSize. For
                    // example, a 40 MB partial video shows 40 MB done, the same offset from which
                    // DownloadFile's range request resumes.
                    if (!di.Completed && desiredFileExists)
                    {
                        di.LoadedSize = new System.IO.FileInfo(desiredFile).Length;
                    }

                    // AddNewDownload restarts any item that was active, waiting or converting when
                    // it was saved.
                    AddNewDownload(di);
                }
                catch (Exception) {}
            }
     
            // The folder icon swaps between its normal and highlighted images as the mouse leaves
            // and enters it.
            selectFolderPictureBox.MouseLeave += delegate(object o, EventArgs args)
            {
                selectFolderPictureBox.Image = TalviLor.Properties.Resources.Folder_Settings_48_norm;
            };

            selectFolderPictureBox.MouseEnter += delegate(object o, EventArgs args)
            {
                selectFolderPictureBox.Image = Properties.Resources.Folder_Settings_48_sel;
            };

            AdjustForm();

            // Only a single argument after the program path is used. Quotes are trimmed before
            // spaces at each end, so "' url '" becomes "url", and the result is then
            // URL-unescaped.
            String[] cmdArgs = Environment.GetCommandLineArgs();

            if (cmdArgs.Length == 2)
            {
                String argumentUrl = cmdArgs[1];

                argumentUrl = argumentUrl.TrimStart(new Char[] { '\'' });
                argumentUrl = argumentUrl.TrimStart(new Char[] { ' ' });

                argumentUrl = argumentUrl.TrimEnd(new Char[] { '\'' });
                argumentUrl = argumentUrl.TrimEnd(new Char[] { ' ' });

                argumentUrl = Uri.UnescapeDataString(argumentUrl);

                // Only a supported URL is put into the box. Setting Text raises
                // textBox1_TextChanged_1, which starts the lookup.
                if(IsSupportedUrl(argumentUrl))
                {
                    textBox1.Text = argumentUrl;
                }
            }
        }

        /// <summary>
        /// Only spaces are trimmed before the check. A supported link on the clipboard replaces
        /// whatever the box holds each time the window is activated.
        /// </summary>
        void OnMainFormActivated(object sender, EventArgs e)
        {
            var url = System.Windows.Forms.Clipboard.GetText();
            url = url.TrimStart(new Char[] { ' '});
            url = url.TrimEnd(new Char[] { ' ' });

            if (IsSupportedUrl(url))
            {
                textBox1.Text = url;
            }
        }

        /// <summary>
        /// Derives control visibility and form height from _videoObject, loadingPictureBox.Visible
        /// and the download count, so callers run it after changing any of these.
        /// </summary>
        private void AdjustForm()
        {
            if (_videoObject == null)
            {
                mainVideoTitle.Visible = false;
                videoFormatsComboBox.Visible = false;
                downloadButton.Visible = false;
                thumbnailPictureBox.Visible = false;
                // With no video, the placeholder arrow shows only while the loading animation is
                // hidden.
                placeholderPictureBox.Visible = !loadingPictureBox.Visible;
                videoTimeLabel.Visible = false;
            }
            else
            {
                mainVideoTitle.Visible = true;
                videoFormatsComboBox.Visible = true;
                downloadButton.Visible = true;
                thumbnailPictureBox.Visible = true;
                placeholderPictureBox.Visible = false;
                loadingPictureBox.Visible = false;
                videoTimeLabel.Visible = true;
            }

            // One row is the item height plus its top and bottom margins.
            Int32 itemHeight = (downloadsListControl1.ItemHeight + downloadsListControl1.ItemMarginTop + downloadsListControl1.ItemMarginBottom);

            // heights holds 0 to 4 rows: [0, h, 2h, 3h, 4h].
            Int32[] heights = Enumerable.Range(0, 5).Select(idx => itemHeight * idx).ToArray();

            Int32 downloadsCount = downloadsListControl1.Count;

            if (downloadsCount > 0)
            {
                // The list grows one row per download up to 3, then stays at 4 rows. With h = 60,
                // 1, 2 and 3 downloads give 60, 120 and 180, and 4 or more give 240.
                downloadsListControl1.Height = (heights.Length - 1) > downloadsCount ? heights[downloadsCount] : heights[(heights.Length - 1)];

                // The clean button sits 20 px below the list and the form ends 40 px below the
                // button. The separator line is placed 8 px above the button.
                buttonCleanDownloads.Top = downloadsListControl1.Top + downloadsListControl1.Height + 20;
                Height = buttonCleanDownloads.Top + buttonCleanDownloads.Height + 40;

                bottomLine.Top = (buttonCleanDownloads.Top - 8);

                label1.Visible = false;
            }
            else
            {
                // With no downloads, the form height is measured from the thumbnail area and the
                // empty-list label is shown.
                Height = (thumbnailPictureBox.Top + thumbnailPictureBox.Height + 140);
                label1.Visible = true;
            }

            // Pins the duration label 2 px inside the thumbnail's right edge, but only once an
            // image is present.
            if(thumbnailPictureBox.Image != null)
                videoTimeLabel.Left = (thumbnailPictureBox.Right - videoTimeLabel.Width - 2);
        }

        /// <summary>
        /// Inserting at the front of both the list and the control keeps their indexes aligned. The
        /// control's pause, cancel and resume events are routed back to this form. The thumbnail
        /// comes from the local cache file named after its URL, or is fetched in the background
        /// when that file is missing. An unreadable cached file leaves Thumbnail null.
        /// </summary>
        private void AddNewDownload(DownloadItem di)
        {
            _downloadItems.Insert(0, di);

            DownloadItemControl c;

            downloadsListControl1.Insert(0, (c = new DownloadItemControl(di)));

            c.PauseClick += OnPauseClicked;
            c.CancelClick += OnCancelClicked;
            c.ResumeClick += OnResumeClicked;

            var thumbnailFile = ThumbnailFileFullNameFromUrl(di.ThumbnailUrl);

            var thumbUrl = di.ThumbnailUrl;

            if (!System.IO.File.Exists(thumbnailFile))
            {
                LoadThumbnailForExistingDownload(thumbnailFile, thumbUrl);
            }
            else
            {
                try
                {
                    di.Thumbnail = System.Drawing.Image.FromFile(thumbnailFile);
                }
                catch (Exception)
                {
                    di.Thumbnail = null;
                }
            }

            // Saved items in these states are resumed. With one download slot, any item that finds
            // another already active is set back to waiting.
            if (di.Active || di.Waiting || di.Conversion)
            {
                StartDownloading(di);
            }
        }

        /// <summary>
        /// Overwrites the item's JSON file at FilePath, so FilePath must be set first, as
        /// MainForm_Load and DownloadButtonClick both do.
        /// </summary>
        static void SerializeDownloadItem(DownloadItem item)
        {
            var s = JsonConvert.SerializeObject(item);

            System.IO.File.WriteAllText(item.FilePath, s);
        }

        void OnResumeClicked(DownloadItemControl sender)
        {
            StartDownloading(sender.DownloadItem);
        }

        /// <summary>
        /// The new cancelled state is saved first, then the freed slot goes to
        /// StartNextWaitingDownloadItem.
        /// </summary>
        void OnCancelClicked(DownloadItemControl sender)
        {
            sender.DownloadItem.Cancel();

            SerializeDownloadItem(sender.DownloadItem);

            StartNextWaitingDownloadItem();
        }

        /// <summary>
        /// Starts at most one item: the first waiting one in list order, which is the newest.
        /// </summary>
        private void StartNextWaitingDownloadItem()
        {
            foreach (var di in _downloadItems)
            {
                if (di.Waiting)
                {
                    StartDownloading(di);
                    break;
                }
            }
        }

        /// <summary>
        /// Mirrors the cancel handler: save the paused state, then hand the slot to the next
        /// waiting item.
        /// </summary>
        void OnPauseClicked(DownloadItemControl sender)
        {
            sender.DownloadItem.Pause();

            SerializeDownloadItem(sender.DownloadItem);

            StartNextWaitingDownloadItem();
        }

        /// <summary>
        /// Turns the selected format into a saved DownloadItem, in this order: ffmpeg must be
        /// present for MP3 or video formats, a downloads folder must be set, and unique names are
        /// picked for both the media file and its JSON record. Only then is the item added and
        /// started. Any exception is shown in a message box and nothing is added.
        /// </summary>
        private void DownloadButtonClick(object sender, EventArgs e)
        {
            Logger logger = new Logger("DownloadButtonClick");
            if (_videoObject == null) return;

            try
            {
                // SelectedIndex is -1 when nothing is selected. The indexer then throws, and the
                // message box below reports it.
                var selectedItemLinkInfo = _videoLinkInfos[videoFormatsComboBox.SelectedIndex];

                String videoHash = VideoObject.NordeViaHashCode(_videoObject);

                if (selectedItemLinkInfo != null)
                {
                    // MP3 needs ffmpeg for conversion, and any video format may need it for
                    // joining audio. When ffmpeg is missing, the install dialog runs modally and
                    // the download goes ahead only if the dialog reports success.
                    Boolean showInstallFFmpegDlg = ((selectedItemLinkInfo.Format.Equals(TalviLor.Properties.Resources.MP3_Format_Name) || (selectedItemLinkInfo.IsVideo == 1)) && !_ffmpegInstalled);

                    logger.WriteLine(String.Format("showInstallFFmpegDlg={0}", showInstallFFmpegDlg));

                    if (showInstallFFmpegDlg)
                    {
                        FFMpegInstallForm ffmpegInstallForm = new FFMpegInstallForm();
                        ffmpegInstallForm.ShowDialog(this);

                        _ffmpegInstalled = ffmpegInstallForm.Installed;

                        if (!_ffmpegInstalled) return;
                    }

                    // A cancelled folder dialog leaves DownloadsPath null, and the click does
                    // nothing more.
                    if (Settings.Instance.DownloadsPath == null)
                    {
                        RequestFromUserDownloadsPath();

                        if (Settings.Instance.DownloadsPath == null) return;
                    }

                    // Avoids existing files by adding a counter: "hash.ext", then "hash (1).ext",
                    // "hash (2).ext" and so on, until a name is free.
                    var fileName = DownloadVideoFileFullPath(videoHash, selectedItemLinkInfo.Format);

                    int i = 1;

                    while (System.IO.File.Exists(fileName))
                    {
                        fileName = DownloadVideoFileFullPath(videoHash + " (" + i + ")", selectedItemLinkInfo.Format);

                        i++;
                    }

                    VideoLinkInfo audioVideoLinkInfo = null;

                    // Only video formats get a separate audio track. A webm video pairs with a
                    // webm audio link and an mp4 video with an m4a one, and the first match wins.
                    // With no match, no audio URL is stored and the video downloads alone.
                    if (selectedItemLinkInfo.IsVideo == 1)
                    {
                        foreach (var linkInfo in _audioLinksCache)
                        {
                            if ((linkInfo.Format.Equals("webm", StringComparison.CurrentCultureIgnoreCase) && selectedItemLinkInfo.Format.Equals("webm", StringComparison.CurrentCultureIgnoreCase)) ||
                                (linkInfo.Format.Equals("m4a", StringComparison.CurrentCultureIgnoreCase) &&
                                 selectedItemLinkInfo.Format.Equals("mp4", StringComparison.CurrentCultureIgnoreCase)))
                            {
                                if (audioVideoLinkInfo == null)
                                {
                                    audioVideoLinkInfo = linkInfo;
                                    break;
                                }
                            }
                        }
                    }

                    // Unknown sizes count as 0, and the audio size is included only when a track
                    // was chosen. The item starts in the Wait status, and StartDownloading decides
                    // whether it runs once AddNewDownload reaches it.
                    DownloadItem item = new DownloadItem(
                        videoHash, _videoObject.Info.Title, selectedItemLinkInfo.Format, selectedItemLinkInfo.Quality, selectedItemLinkInfo.Size ?? 0, audioVideoLinkInfo != null ? audioVideoLinkInfo.Size ?? 0 : 0,
                        _videoObject.Info.Thumbnail, thumbnailPictureBox.Image, selectedItemLinkInfo.Url, audioVideoLinkInfo != null ? audioVideoLinkInfo.Url : null,
                        fileName, DownloadItem.DownloadStatus.Wait);

                    // The JSON record name gets the same counter suffix as the media file, so two
                    // records never share a file.
                    var desiredItemFile = DownloadItemFileFullPath(DownloadItem.GetUniqId(item));

                    i = 1;

                    while (System.IO.File.Exists(desiredItemFile))
                    {
                        desiredItemFile = DownloadItemFileFullPath(DownloadItem.GetUniqId(item) + " (" + i + ")");

                        i++;
                    }

                    item.FilePath = desiredItemFile;

                    // Saved before AddNewDownload, so the record exists on disk before
                    // StartDownloading writes state changes to it.
                    SerializeDownloadItem(item);

                    AddNewDownload(item);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Runs even after an error, so the layout always matches the current state.
            AdjustForm();
        }

        /// <summary>
        /// The dialog opens at the current folder. Only OK changes DownloadsPath and rewrites the
        /// settings file; cancelling keeps the old value, which may be null.
        /// </summary>
        private void RequestFromUserDownloadsPath()
        {
            var d = new System.Windows.Forms.FolderBrowserDialog();

            d.Description = TalviLor.Properties.Resources.SelectFolderDialogDescription;
            d.SelectedPath = Settings.Instance.DownloadsPath;

            if (d.ShowDialog() == DialogResult.OK)
            {
                Settings.Instance.DownloadsPath = d.SelectedPath;

                String settingsSer = JsonConvert.SerializeObject(Settings.Instance);

                System.IO.File.WriteAllText(Settings.SettingsFilePath, settingsSer);
            }
        }

        /// <summary>
        /// Counts active items other than this one, compared by GetHashCode, so an item that is
        /// already active does not count against itself. At or above MaxDownloadThreads, the item
        /// is set to waiting and saved. Otherwise Resume is called, the item is saved only when
        /// Resume returns true, and LoadItem starts either way.
        /// </summary>
        private void StartDownloading(DownloadItem item)
        {
            Int32 numberOfActiveDownloads = 0;

            foreach (var di in _downloadItems)
            {
                numberOfActiveDownloads += di.Active && (di.GetHashCode() != item.GetHashCode()) ? 1 : 0;
            }

            if (numberOfActiveDownloads >= MainForm1.MaxDownloadThreads)
            {
                item.Wait();
                SerializeDownloadItem(item);

                return;
            }

            if (item.Resume())
            {
                SerializeDownloadItem(item);
            }

            LoadItem(item);
        }

        /// <summary>
        /// Captures paths and flags on the UI thread, then runs the whole job on a worker: sizes,
        /// video download, optional audio download, optional MP3 conversion or muxing, and a final
        /// status update on the UI thread. The do/while(false) lets any step break out to the
        /// shared finish, where ok decides between failure and the final state.
        /// </summary>
        private void LoadItem(DownloadItem item)
        {
            Logger logger = new Logger("LoadItem_");

            string mainUrl = item.Url;
            logger.WriteLine(String.Format("mainUrl={0}", mainUrl));

            string mainFilePath = item.VideoFilePath;
            logger.WriteLine(String.Format("mainFilePath={0}", mainFilePath));

            // The separate audio track goes into the downloads folder under the video's base name
            // with ".m4a". For example, "abc (1).mp4" uses "abc (1).m4a".
            string audioTrackFilePath = Path.Combine(Settings.Instance.DownloadsPath, System.IO.Path.GetFileNameWithoutExtension(item.VideoFilePath)) + ".m4a";
            logger.WriteLine(String.Format("audioTrackFilePath={0}", audioTrackFilePath));

            string audioTrackUrl = item.AudioTrackUrl;
            logger.WriteLine(String.Format("audioTrackUrl={0}", audioTrackUrl));

            bool needsAudioTrack = !string.IsNullOrEmpty(item.AudioTrackUrl);
            logger.WriteLine(String.Format("needsAudioTrack={0}", needsAudioTrack));

            bool needsMp3Conversion = item.VideoFormat.Equals(TalviLor.Properties.Resources.MP3_Format_Name);
            logger.WriteLine(String.Format("needsMp3Conversion={0}", needsMp3Conversion));

            // Muxing is needed whenever an audio track URL was stored.
            bool needsVideoAudioMuxing = needsAudioTrack;
            logger.WriteLine(String.Format("needsVideoAudioMuxing={0}", needsVideoAudioMuxing));

            // Holds the audio bytes already added into LoadedSize. Each audio progress report
            // swaps that old amount for the new one instead of adding both.
            long loadedSizeTmp = 0;

            // For MP3 items the quality string is used as the bitrate in kbps, so ConvertM4aToMp3
            // fails unless it parses as an integer.
            string audioBitrate = item.VideoQuality;
            logger.WriteLine(String.Format("audioBitrate={0}", audioBitrate));

            // An item saved in the conversion state skips downloading and goes straight to the MP3
            // step.
            bool onlyConversion = item.Conversion;
            logger.WriteLine(String.Format("onlyConversion={0}", onlyConversion));

            Async.Run(delegate()
            {
                bool stop = false;

                bool ok = false;

                bool procPaused = false;

                bool procCanceled = false;

                // Each stop check also records why it stopped in procPaused or procCanceled, which
                // the steps below read after each call. The download checks stop on pause or
                // cancel.
                Func isStop = delegate()
                {
                    procPaused = item.Paused;
                    procCanceled = item.Canceled;

                    return procPaused || procCanceled;
                };

                Func isStop2 = delegate()
                {
                    procPaused = item.Paused;
                    procCanceled = item.Canceled;

                    return procPaused || procCanceled;
                };

                // The conversion checks react only to cancel, so a pause during an ffmpeg run lets
                // it finish.
                Func isStopConversion = delegate()
                {
                    procCanceled = item.Canceled;

                    return procCanceled;
                };

                Func isStopConversion2 = delegate()
                {
                    procCanceled = item.Canceled;

                    return procCanceled;
                };


                try
                {
                    do
                    {
                        if (onlyConversion)
                        {
                            // Resuming a saved conversion forces the MP3 step.
                            needsMp3Conversion = true;
                        }
                        else
                        {
                            // A size of 0 after the retries means every HEAD request failed, so
                            // the item ends as failed.
                            long vsize = TryGetRemoteFileSize(mainUrl);

                            if (vsize == 0) break;

                            long asize = 0;

                            if (needsAudioTrack)
                            {
                                asize = TryGetRemoteFileSize(audioTrackUrl);
                            }

                            if ((needsAudioTrack) && (asize == 0)) break;

                            // The clean button may have removed the item while the sizes were
                            // fetched. If so, nothing more is written and the worker stops.
                            SyncDoInMainThread(delegate()
                            {
                                stop = ItemIsRemoved(item);

                                if (!stop)
                                {
                                    item.VideoFileSize = vsize;
                                    item.AudioTrackFileSize = asize;

                                    logger.WriteLine(string.Format("VideoFileSize={0}, AudioTrackFileSize={1}", vsize, asize));

                                    SerializeDownloadItem(item);
                                }
                            });

                            if (stop)
                            {
                                break;
                            }

                            // DOWNLOAD THE VIDEO
                            if (item.LoadedSize < vsize)
                            {
                                if (!DownloadFile(mainUrl, mainFilePath, isStop, delegate(long loadedBytes)
                                {
                                    SyncDoInMainThread(delegate()
                                    {
                                        logger.WriteLine(string.Format("Video loaded bytes:{0}", loadedBytes));

                                        item.LoadedSize = loadedBytes;
                                    });
                                })) break;
                            }

                            // A pause or cancel during the video ends the worker with ok set to
                            // true, so the item is not marked failed.
                            if (procCanceled || procPaused)
                            {
                                ok = true;
                                break;
                            }

                            // download the audio track
                            if (needsAudioTrack && (item.LoadedSize < (vsize + asize)))
                            {
                                if (!DownloadFile(audioTrackUrl, audioTrackFilePath, isStop2, delegate(long loadedBytes)
                                {
                                    SyncDoInMainThread(delegate()
                                    {
                                        // With the video done at 100 and audio reports of 3 and
                                        // then 7, LoadedSize goes 100, 103, 107.
                                        item.LoadedSize -= loadedSizeTmp;

                                        item.LoadedSize += loadedBytes;
                                        loadedSizeTmp = loadedBytes;

                                        logger.WriteLine(string.Format("Audio loaded bytes:{0}", loadedBytes));
                                    });
                                })) break;
                            }

                            if (procPaused || procCanceled)
                            {
                                ok = true;
                                break;
                            }
                        }

                        if (needsMp3Conversion)
                        {
                            SyncDoInMainThread(delegate()
                            {
                                // LoadedSize restarts at 0 because progress now measures the MP3
                                // output size.
                                item.SetConversionStatus();
                                item.LoadedSize = 0;
                            });

                            // The download is renamed to its own path without the extension, and
                            // ffmpeg writes that path plus ".mp3". For example, "x.ext" moves to
                            // "x" and the result is "x.mp3".
                            string newFilePath = System.IO.Path.Combine(Path.GetDirectoryName(mainFilePath), Path.GetFileNameWithoutExtension(mainFilePath));

                            if (!TryMoveFile(mainFilePath, newFilePath))
                            {
                                break;
                            }

                            if (!ConvertM4aToMp3(newFilePath, audioBitrate, isStopConversion, delegate(long progressBytes)
                            {
                                SyncDoInMainThread(delegate()
                                {
                                    // Capped at TotalSize - 1. For example, 5 MB of MP3 output
                                    // against a 4 MB total shows just short of full instead of
                                    // over it.
                                    item.LoadedSize = progressBytes > item.TotalSize ? item.TotalSize - 1 : progressBytes;
                                });
                            }))
                            {
                                break;
                            }
                        }

                        // Muxing and success are reached only when no pause or cancel was seen.
                        if (!(procCanceled || procPaused))
                        {
                            if (needsVideoAudioMuxing)
                            {
                                // newLoadedSize is 70% of the current count, using integer
                                // division. For example, 1,000,550 becomes 1,000,550 - 10,005 × 30
                                // = 700,400. This fixed value is shown while the mux runs.
                                var newLoadedSize = item.LoadedSize - (item.LoadedSize / 100) * 30;

                                SyncDoInMainThread(delegate()
                                {
                                    item.SetConversionStatus();
                                    item.LoadedSize = 0;
                                });

                                // The video moves to "<name>.video", so ffmpeg can write the muxed
                                // result under the original mainFilePath. The path without an
                                // extension is left to the MP3 step of the same video.
                                String newMp4FilePath = Path.ChangeExtension(mainFilePath, ".video");

                                if (!TryMoveFile(mainFilePath, newMp4FilePath))
                                {
                                    break;
                                }
                                // ffmpeg copies both streams without re-encoding. Progress reports
                                // only set the fixed newLoadedSize.
                                if (!JoinAudioAndVideo(newMp4FilePath, audioTrackFilePath, mainFilePath, isStopConversion2, delegate(long progressBytes)
                                    {
                                        SyncDoInMainThread(delegate()
                                        {
                                            item.LoadedSize = newLoadedSize;
                                        });
                                    }))
                                {
                                    break;
                                }
                                // A cancel during the mux breaks out here, leaving both inputs on
                                // disk.
                                if (procCanceled || procPaused)
                                {
                                    break;
                                }

                                // The two inputs are deleted on the UI thread, and any delete
                                // error is ignored.
                                SyncDoInMainThread(delegate()
                                {
                                    try
                                    {
                                        File.Delete(audioTrackFilePath);
                                        File.Delete(newMp4FilePath);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }); 
                            }
                            ok = true;
                        }
                    } while (false);
                }
                catch (Exception){}

                // A cancel that stops ffmpeg mid-conversion or mid-mux is the user's, not a failure.
                ok = ok || procCanceled;

                // The final state is applied on the UI thread, and a removed item gets no update.
                // Only items that needed ffmpeg are set to cancelled, paused or complete here. A
                // plain download that finished without error keeps the status it has and is only
                // saved.
                SyncDoInMainThread(delegate()
                {
                    if (ItemIsRemoved(item)) return;

                    if (ok && (needsMp3Conversion || needsVideoAudioMuxing))
                    {
                        if (procCanceled)
                        {
                            item.Cancel();
                        }
                        else if (procPaused)
                        {
                            item.Pause();
                        }
                        else
                        {
                            item.Complete();
                        }
                    }

                    if (!ok)
                    {
                        item.Fail();
                    }

                    SerializeDownloadItem(item);

                    // Every finishing worker, successful or not, starts the next waiting item.
                    StartNextWaitingDownloadItem();
                });
            });
        }

        /// <summary>
        /// Runs ffmpeg with stream copy to combine the video and audio inputs into outputFile.
        /// Progress comes from ffmpeg's stderr "size=...kB" lines and is reported in bytes. The
        /// result reflects only whether an exception escaped, not ffmpeg's exit code; for example,
        /// a missing input makes FileInfo.Length throw and returns false.
        /// </summary>
        private Boolean JoinAudioAndVideo(String inputVideoFile, String inputAudioFile, String outputFile, Func isStop, Action<long> progressDelegate)
        {
            bool failed = false;

            Logger logger = new Logger("JoinAudioAndVideo_");

            try
            {
                String ffArgs = String.Format("-i \"{0}\" -i \"{1}\" -acodec copy -vcodec copy \"{2}\"", inputVideoFile, inputAudioFile, outputFile);

                logger.WriteLine(String.Format("ffmpeg.exe {0}", ffArgs));
                Int64 vfsize = new FileInfo(inputVideoFile).Length;
                Int64 afsize = new FileInfo(inputAudioFile).Length;

                RunCmd(System.IO.Path.Combine(Settings.FFMpegPath, "ffmpeg.exe"), ffArgs, delegate(String s)
                {
                    logger.WriteLine(String.Format("{0}", s));
                },
                delegate(String s)
                {
                    logger.WriteLine(String.Format("{0}", s));

                    // The pattern needs a space after "kB". For example, "size=    2048kB
                    // time=..." yields 2048, reported as 2,097,152 bytes.
                    Match match = Regex.Match(s ?? "", "size=[^0-9]*([0-9]+)kB ");

                    if (match.Success && (match.Groups.Count > 1))
                    {
                        try
                        {
                            var kbytesCuted = Convert.ToInt32(match.Groups[1].Value);

                            progressDelegate(kbytesCuted * 1024);
                        }
                        catch (Exception e2)
                        {
                            logger.WriteLine(String.Format("Exception {0}", e2.Message));
                        }
                    }
                }, isStop);
            }
            catch (Exception e)
            {
                logger.WriteLine(String.Format("Failed {0}", e.Message));
                failed = true;
            }

            return !failed;
        }

        /// <summary>
        /// Makes up to 3 attempts, sleeping 1 s after each failure, and returns false after the
        /// third. File.Move also throws when the destination exists, which counts as a failed
        /// attempt.
        /// </summary>
        private Boolean TryMoveFile(String fromFile, String toFile)
        {
            Boolean ok = false;

            Int32 retries = 3;

            while (!ok && (retries > 0))
            {
                try
                {
                    File.Move(fromFile, toFile);
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);

                    retries--;

                    continue;
                }

                ok = true;
            }

            return ok;
        }

        /// <summary>
        /// Compares by GetHashCode against _downloadItems. It returns true once the clean button
        /// has emptied the list.
        /// </summary>
        private Boolean ItemIsRemoved(DownloadItem item)
        {
            foreach (var i in _downloadItems)
            {
                if (item.GetHashCode() == i.GetHashCode()) return false;
            }

            return true;
        }

        /// <summary>
        /// Makes up to 3 HEAD attempts, sleeping 500, 1000 and then 1500 ms after each zero result.
        /// A total failure costs 3 s of waiting plus the request times, and returns 0.
        /// </summary>
        private static long TryGetRemoteFileSize(String videoUrl)
        {
            long size = 0;

            int delay = 500;

            for (int i = 1; (i < 4) && (size == 0); i++)
            {
                size = GetRemoteFileSize(videoUrl);

                if(size == 0)
                Thread.Sleep(delay * i);
            }

            return size;
        }

        /// <summary>
        /// Writes "&lt;input&gt;.mp3" next to the input and then deletes the input. It returns
        /// false if the bitrate does not parse, ffmpeg cannot be started or the delete fails.
        /// </summary>
        private Boolean ConvertM4aToMp3(String m4aFilePath, String bitrate, Func isStop, Action<long> progressAction)
        {
            bool failed = false;

            try
            {
                ConvertToMp3(m4aFilePath, m4aFilePath + ".mp3", Convert.ToInt32(bitrate), progressAction, isStop);

                System.IO.File.Delete(m4aFilePath);
            }
            catch (Exception)
            {
                failed = true;
            }

            return !failed;
        }

        /// <summary>
        /// A missing input or ffmpeg is only logged. A missing input then makes the FileInfo length
        /// call throw to the caller.
        /// </summary>
        private void ConvertToMp3(String inputAudioFile, String mp3File, Int32 bitrate, Action<long> progressDelegate, Func isStop)
        {
            Logger logger = new Logger("ffmpeg_" + Path.GetFileNameWithoutExtension(inputAudioFile));

            if(!File.Exists(inputAudioFile))
            {
                logger.WriteLine(String.Format("File does not exists {0}", inputAudioFile));
            }

            if (!File.Exists(Settings.FFMpegPath + "\\ffmpeg.exe"))
            {
                logger.WriteLine(String.Format("File does not exists {0}", Settings.FFMpegPath + "\\ffmpeg.exe"));
            }

            // With bitrate 128 this gives: -i "in" -acodec libmp3lame -ab 128k "in.mp3".
            String ffArgs = "-i \"" + inputAudioFile + String.Format("\" -acodec libmp3lame -ab {0}k \"", bitrate) + mp3File + "\"";

            logger.WriteLine(Settings.FFMpegPath + "\\ffmpeg.exe " + ffArgs);
            Int64 vfsize = new FileInfo(inputAudioFile).Length;

            RunCmd(System.IO.Path.Combine(Settings.FFMpegPath, "ffmpeg.exe"), ffArgs, delegate(String s)
            {

            },
            delegate(String s)
            {
                Match match = Regex.Match(s ?? "", "size=[^0-9]*([0-9]+)kB ");

                if (match.Success && (match.Groups.Count > 1))
                {
                    try
                    {
                        var kbytesCuted = Convert.ToInt32(match.Groups[1].Value);

                        progressDelegate(kbytesCuted * 1024);
                    }
                    catch (Exception)
                    {
                    }
                }
            }, isStop);
        }

        /// <summary>
        /// Starts the program hidden, with both output streams redirected and read line by line
        /// through callbacks, and blocks until it exits. isStop is polled only when a stderr line
        /// arrives, which is where ffmpeg writes its progress, so a stop takes effect at the next
        /// such line. Each callback gets null when its stream ends.
        /// </summary>
        public static void RunCmd(String program, String args, Action<String> outputDataReceived,
                                  Action<String> errorDataReceived, Func isStop)
        {
            var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = program,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                }
            };

            proc.OutputDataReceived += delegate(Object s, DataReceivedEventArgs e)
            {
                outputDataReceived(e.Data);
            };

            proc.ErrorDataReceived += delegate(Object s, DataReceivedEventArgs e)
            {
                errorDataReceived(e.Data);

                // After a kill, proc is set to null so the Dispose after WaitForExit is skipped.
                if (isStop() && (proc != null))
                {
                    proc.Kill();
                    proc.Dispose();
                    proc = null;
                }
            };

            proc.Start();

            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            proc.WaitForExit();

            if (proc != null) proc.Dispose();
        }
    
        private Boolean IsSupportedUrl(String url)
        {
            var domains = Settings.Instance.SupportedDomains;

            if (domains == null) return false;

            foreach (var domain in domains)
            {
                var domainInUrlIndex = url.IndexOf(domain);

                if (domainInUrlIndex < 0) continue;

                var hasHttpInUrl = url.StartsWith("http://") || url.StartsWith("https://");

                int slashesCountButDomain = 0;

                for (int i = 0; i < domainInUrlIndex; i++)
                {
                    slashesCountButDomain += ((url[i] == '/') ||
                                              (url[i] == '\\') ||
                                              (url[i] == '&') ||
                                              (url[i] == '?') ||
                                              (url[i] == '|')) ? 1 : 0;
                }

                if ((!hasHttpInUrl) || (slashesCountButDomain > 2))
                {
                    if (hasHttpInUrl || (slashesCountButDomain > 0)) continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Cancels active items and deletes every saved JSON record but not the media files, then
        /// empties both lists. Running workers then see ItemIsRemoved and skip their final update.
        /// </summary>
        private void buttonCleanDownloads_Click(object sender, EventArgs e)
        {
            foreach (var di in _downloadItems) {

                if(di.Active)
                    di.Cancel();

                System.IO.File.Delete(di.FilePath);

            }

            _downloadItems.Clear();

            downloadsListControl1.Clear();

            AdjustForm();
        }

        private void selectFolderPictureBox_Click(object sender, EventArgs e)
        {
            RequestFromUserDownloadsPath();
        }

        /// <summary>
        /// Each text change makes a new request generation. The callbacks compare their captured
        /// generation with _currentLookUpGeneration and drop results that belong to older text.
        /// </summary>
        private void textBox1_TextChanged_1(object sender, EventArgs e)
        {
            String url = textBox1.Text;

            url = url.TrimEnd(new Char[] { ' ' });
            url = url.TrimStart(new Char[] { ' ' });

            // Unsupported text also advances the generation, so a lookup still running for earlier
            // text is discarded. The error label shows only for non-empty text.
            if (!IsSupportedUrl(url))
            {
                _currentLookUpGeneration++;

                errorTextLabel.Text = TalviLor.Properties.Resources.ErrorServiceNotSupported;

                errorTextLabel.Visible = (url.Length != 0);

                _videoObject = null;

                AdjustForm();

                return;
            }

            errorTextLabel.Visible = false;

            var generation = ++_currentLookUpGeneration;

            // The old result is cleared and the loading animation is shown until a callback
            // arrives.
            _videoObject = null;

            AdjustForm();

            loadingPictureBox.Visible = true;
            placeholderPictureBox.Visible = false;

            thumbnailPictureBox.Image = null;

            ServerAPI.GetUrlInfoAsync(url, delegate(VideoObject vo)
            {
                BeginInvoke(new Action(() =>
                {
                    // Results for older text, and null results, are dropped.
                    if ((generation != _currentLookUpGeneration) || (vo == null)) return;

                    _videoObject = vo;

                    mainVideoTitle.Text = _videoObject.Info.Title;

                    var thumbnailFile = ThumbnailFileFullNameFromUrl(_videoObject.Info.Thumbnail);

                    var thumbnailUrl = _videoObject.Info.Thumbnail;

                    if (!System.IO.File.Exists(thumbnailFile))
                    {
                        LoadThumbnail(thumbnailFile, thumbnailUrl, generation);
                    }
                    else
                    {
                        try
                        {
                            thumbnailPictureBox.Image = System.Drawing.Image.FromFile(thumbnailFile);
                        }
                        catch (Exception)
                        {
                            thumbnailPictureBox.Image = null;
                        }
                    }

                    // Links are split in two. Audio links go to _audioLinksCache. Non-audio links
                    // are kept only if they are not video or are mp4 video, so webm video is left
                    // out of linksWithoutAudio.
                    _audioLinksCache.Clear();

                    var linksWithoutAudio = new List<VideoLinkInfo>();

                    foreach (var v in _videoObject.Links)
                    {
                        if (v.IsAudio != 1)
                        {
                            if ((v.IsVideo != 1) || (v.Format.Equals("mp4")))
                            {
                                linksWithoutAudio.Add(v);
                            }
                        }
                        else
                        {
                            _audioLinksCache.Add(v);
                        }
                    }

                    VideoLinkInfo mp3Link = null;

                    // Runs only for the two domain strings checked here. The audio link with the
                    // highest numeric quality is cloned and relabelled with the MP3 format, so
                    // qualities "128" and "160" pick "160". When one is found, the format list
                    // becomes linksWithoutAudio plus that entry. A non-numeric quality is skipped
                    // by the catch.
                    if (_videoObject.Links.Count > 0)
                    {
                        if (url.Contains("youtube.com") || url.Contains("youtu.be"))
                        {
                            foreach (var audioLink in _videoObject.Links)
                            {
                                if (audioLink.IsAudio == 1)
                                {
                                    try
                                    {
                                        if (
                                            (mp3Link == null) ||
                                            (Convert.ToInt32(audioLink.Quality) > Convert.ToInt32(mp3Link.Quality))
                                            )
                                        {
                                            mp3Link = audioLink.Clone();
                                            mp3Link.Format = TalviLor.Properties.Resources.MP3_Format_Name;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }

                            if (mp3Link != null)
                            {
                                _videoObject.Links = linksWithoutAudio;
                                _videoObject.Links.Add(mp3Link);
                            }
                        }
                    }

                    _videoLinkInfos = new BindingList<VideoLinkInfo>(_videoObject.Links);

                    videoFormatsComboBox.DataSource = _videoLinkInfos;

                    // A copy is iterated on the worker, so later changes to _videoObject.Links do
                    // not affect the loop.
                    var linkInfos = new List<VideoLinkInfo>();

                    linkInfos.AddRange(_videoObject.Links);

                    Async.Run(() =>
                    {
                        foreach (var linkInfo in linkInfos)
                        {
                            // Links with a known non-zero size are skipped unless they are video.
                            // Video sizes are always fetched, so the MP3 link's size can be added:
                            // a 50 MB video plus a 4 MB audio shows 54 MB.
                            if ((linkInfo.Size != null) && (linkInfo.Size != 0) && (linkInfo.IsVideo != 1)) continue;

                            Int64 fileSize = TryGetRemoteFileSize(linkInfo.Url);

                            if ((linkInfo.IsVideo == 1) && (mp3Link != null) && ((mp3Link.Size ?? 0) > 0))
                            {
                                fileSize += TryGetRemoteFileSize(mp3Link.Url);
                            }

                            // A size that could not be read leaves the entry unchanged.
                            if (fileSize == 0) continue;

                            BeginInvoke(new Action(() =>
                            {
                                // The size is applied on the UI thread, and only if the text has
                                // not changed since this lookup began.
                                if (generation != _currentLookUpGeneration) return;

                                foreach (var li in _videoObject.Links)
                                {
                                    if (li.GetHashCode() == linkInfo.GetHashCode())
                                    {
                                        li.Size = fileSize;
                                    }
                                }

                                // Calls the non-public ComboBox.RefreshItems through reflection so
                                // the displayed item text picks up the new sizes.
                                typeof (ComboBox).InvokeMember("RefreshItems",
                                                                BindingFlags.Instance | BindingFlags.InvokeMethod |
                                                                BindingFlags.NonPublic,
                                                                null, videoFormatsComboBox, new Object[] {});
                            }));
                        }
                    });

                    // An empty link list leaves the combo box empty, with nothing selected.
                    if (_videoLinkInfos.Count > 0) videoFormatsComboBox.SelectedIndex = 0;
                    videoTimeLabel.Text = ValuesBeautifier.GetDisplayTimeShortString(_videoObject.Info.Duration);
                    AdjustForm();
                }));
            }, delegate(String errorMsg)
            {
                BeginInvoke(new Action(() =>
                {
                    if (generation != _currentLookUpGeneration) return;

                    errorTextLabel.Text = errorMsg.Equals("") ? TalviLor.Properties.Resources.ErrorServerFailure : errorMsg;
                    errorTextLabel.Visible = true;

                    loadingPictureBox.Visible = false;
                    placeholderPictureBox.Visible = true;

                    AdjustForm();
                }));
            });
        }

        /// <summary>
        /// Passes generation -1, so the image is applied whatever lookup is current.
        /// </summary>
        private void LoadThumbnailForExistingDownload(String thumbnailFile, String thumbUrl)
        {
            LoadThumbnail(thumbnailFile, thumbUrl, -1);
        }

        /// <summary>
        /// Downloads the image bytes on a worker and writes them to the cache file before switching
        /// to the UI thread. There a stale generation (non-negative and not current) is dropped.
        /// Otherwise the image goes into the main thumbnail box and onto every download item with
        /// the same thumbnail URL; a -1 call also replaces the main box image.
        /// </summary>
        private void LoadThumbnail(String thumbFileFullPath, String thumbUrl, int generation)
        {
            Async.Run(delegate()
            {
                using (WebClient wc = new WebClient())
                {
                    try
                    {
                        byte[] thumbData = wc.DownloadData(thumbUrl);

                        System.IO.File.WriteAllBytes(thumbFileFullPath, thumbData);

                        BeginInvoke(new Action(() =>
                        {
                            if((generation != _currentLookUpGeneration) && (generation >= 0)) return;

                            try
                            {
                                var image = System.Drawing.Image.FromFile(thumbFileFullPath);

                                thumbnailPictureBox.Image = image;

                                foreach (var di in _downloadItems)
                                {
                                    if (di.ThumbnailUrl == thumbUrl)
                                    {
                                        di.Thumbnail = image;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                thumbnailPictureBox.Image = null;
                            }

                            AdjustForm();
                        }));
                    }
                    catch (Exception e)
                    {
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with '-', so "a/b:c" becomes
        /// "a-b-c". Different inputs can therefore map to the same name.
        /// </summary>
        private static String RandomStringToFileName(String str)
        {
            var fileName = str;

            char[] s = Path.GetInvalidFileNameChars();
            
            foreach (var chi in s)
            {
                fileName = fileName.Replace(chi, '-');
            }

            return fileName;
        }

        /// <summary>
        /// The cache name comes from the whole thumbnail URL, so the same URL always maps to the
        /// same file.
        /// </summary>
        private static String ThumbnailFileFullNameFromUrl(String thumbnailUrl)
        {
            return Path.Combine(Settings.Instance.ThumbnailsPath, RandomStringToFileName(thumbnailUrl) + ".jpg");
        }

        private static String DownloadItemFileFullPath(String itemFileName)
        {
            return Path.Combine(Settings.Instance.DownloadsInfoPath, RandomStringToFileName(itemFileName) + ".json");
        }

        private static String DownloadVideoFileFullPath(String voHash, String extension)
        {
            return Path.Combine(Settings.Instance.DownloadsPath, RandomStringToFileName(voHash) + "." + extension);
        }

        /// <summary>
        /// Sends a HEAD request with a 60 s timeout and a browser User-Agent, and returns
        /// Content-Length. It returns 0 when the header is missing or unparsable or the request
        /// throws, and callers treat 0 as unknown.
        /// </summary>
        static Int64 GetRemoteFileSize(String url)
        {
            Trace.WriteLine("GetRemoteFileSizeFromVideoServer: " + url);

            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = (60000);
                request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/51.0.2704.103 Safari/537.36";
                
                using (WebResponse response = request.GetResponse())
                {
                    Int64 length;
                    if (Int64.TryParse(response.Headers.Get("Content-Length"), out length))
                    {
                        Trace.WriteLine("Got file length: " + length);
                        return length;
                    }
                }
            }
            catch (Exception e)
            {

            }

            return 0L;
        }

        /// <summary>
        /// Resumes from the existing file length: that length is reported at once, the file is
        /// opened for append and a Range request asks for the rest. Each chunk is written, added to
        /// the running total, reported and followed by a 10 ms sleep. The method returns true when
        /// the stream ends or isStoped turns true. A 416 response, found in the exception message,
        /// also counts as success.
        /// </summary>
        static Boolean DownloadFile(String sSourceURL, String sDestinationPath, Func isStoped, Action<long> progressAction ) 
        {
            Int32 bufSize = (10 * 1024);

            // 10 × 1024 × 1000 = 10,240,000-byte buffer.
            bufSize = bufSize * 1000;

            long existLen = 0;

            Boolean ok = false;

            try
            {
                if (System.IO.File.Exists(sDestinationPath))
                {
                    System.IO.FileInfo destinationFileInfo = new System.IO.FileInfo(sDestinationPath);
                    
                    existLen = destinationFileInfo.Length;

                    progressAction(existLen);
                }
                
                // Create truncates an empty existing file; any file with data is appended to.
                System.IO.FileMode fileMode = (existLen > 0) ? System.IO.FileMode.Append : System.IO.FileMode.Create;  

                using (System.IO.FileStream saveFileStream = new System.IO.FileStream(sDestinationPath, fileMode, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                {
                        
                    HttpWebRequest httpReq = (HttpWebRequest)HttpWebRequest.Create(sSourceURL);
                    httpReq.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/51.0.2704.103 Safari/537.36";
                    httpReq.AddRange(existLen); //Устанавливаем диапазон обкачки файла  

                    using (System.Net.WebResponse httpRes = httpReq.GetResponse())
                    {
                        Stream resStream = httpRes.GetResponseStream();

                        Int32 size;
                        
                        byte[] buffer = new byte[bufSize];
                        
                        // isStoped is checked after each read, so the chunk just read is not
                        // written when stopping. The next resume requests it again from the file
                        // length.
                        while (((size = resStream.Read(buffer, 0, buffer.Length)) > 0) && !isStoped())
                        {
                            saveFileStream.Write(buffer, 0, size);

                            existLen += size;

                            Trace.WriteLine("DownloadFile:downloaded: " + existLen);

                            progressAction(existLen);

                            Thread.Sleep(10);
                        }

                        ok = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("(416)"))
                {
                    ok = true;
                }
            }

            return ok;
        }

        /// <summary>
        /// The custom activation message shows the window and passes through Minimized to Normal to
        /// bring it up. That message is not passed to the base handler, but all others are.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == Program.WM_TALVILOR_ACTIVATE)
            {
                this.WindowState = FormWindowState.Minimized;
                this.Show();
                this.WindowState = FormWindowState.Normal;
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Queues the action on the UI thread and blocks until it has run. It must be called from a
        /// worker, because on the UI thread the wait would block the very thread that has to run
        /// the action.
        /// </summary>
        private void SyncDoInMainThread(Action action)
        {
            var asyncResult = BeginInvoke(action);

            asyncResult.AsyncWaitHandle.WaitOne();
        }

        /// <summary>
        /// Queues the action on the UI thread and returns without waiting.
        /// </summary>
        private void AsyncDoInMainThread(Action action)
        {
            BeginInvoke(action);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer-created components before the base form.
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm1));
            this.downloadButton = new System.Windows.Forms.Button();
            this.mainVideoTitle = new System.Windows.Forms.Label();
            this.videoFormatsComboBox = new System.Windows.Forms.ComboBox();
            this.thumbnailPictureBox = new System.Windows.Forms.PictureBox();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonCleanDownloads = new System.Windows.Forms.Button();
            this.selectFolderPictureBox = new System.Windows.Forms.PictureBox();
            this.placeholderPictureBox = new System.Windows.Forms.PictureBox();
            this.topLine = new System.Windows.Forms.Panel();
            this.bottomLine = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.videoTimeLabel = new System.Windows.Forms.Label();
            this.loadingPictureBox = new System.Windows.Forms.PictureBox();
            this.errorTextLabel = new System.Windows.Forms.Label();
            this.mainFormBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.textBox1 = new TalviLor.PlaceholderTextBox();
            this.downloadsListControl1 = new TalviLor.DownloadsListControl();
            ((System.ComponentModel.ISupportInitialize)(this.thumbnailPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.selectFolderPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.placeholderPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.loadingPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.mainFormBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // downloadButton
            // 
            this.downloadButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.downloadButton.Location = new System.Drawing.Point(356, 167);
            this.downloadButton.Name = "downloadButton";
            this.downloadButton.Size = new System.Drawing.Size(87, 31);
            this.downloadButton.TabIndex = 1;
            this.downloadButton.Text = "Скачать\r\n";
            this.downloadButton.UseVisualStyleBackColor = true;
            this.downloadButton.Visible = false;
            this.downloadButton.Click += new System.EventHandler(this.DownloadButtonClick);
            // 
            // mainVideoTitle
            // 
            this.mainVideoTitle.AutoEllipsis = true;
            this.mainVideoTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 12.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mainVideoTitle.Location = new System.Drawing.Point(293, 63);
            this.mainVideoTitle.Name = "mainVideoTitle";
            this.mainVideoTitle.Size = new System.Drawing.Size(292, 49);
            this.mainVideoTitle.TabIndex = 2;
            this.mainVideoTitle.Text = "Бизнес секреты 2.0: Ведущий дневника Иван Петров";
            this.mainVideoTitle.Visible = false;
            // 
            // videoFormatsComboBox
            // 
            this.videoFormatsComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.videoFormatsComboBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.videoFormatsComboBox.Font = new System.Drawing.Font("Courier New", 12.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.videoFormatsComboBox.ForeColor = System.Drawing.SystemColors.WindowText;
            this.videoFormatsComboBox.FormattingEnabled = true;
            this.videoFormatsComboBox.Location = new System.Drawing.Point(293, 126);
            this.videoFormatsComboBox.Name = "videoFormatsComboBox";
            this.videoFormatsComboBox.Size = new System.Drawing.Size(319, 26);
            this.videoFormatsComboBox.TabIndex = 3;
            this.videoFormatsComboBox.Visible = false;
            // 
            // thumbnailPictureBox
            // 
            this.thumbnailPictureBox.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.thumbnailPictureBox.Location = new System.Drawing.Point(17, 63);
            this.thumbnailPictureBox.Margin = new System.Windows.Forms.Padding(0);
            this.thumbnailPictureBox.Name = "thumbnailPictureBox";
            this.thumbnailPictureBox.Size = new System.Drawing.Size(260, 145);
            this.thumbnailPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.thumbnailPictureBox.TabIndex = 4;
            this.thumbnailPictureBox.TabStop = false;
            this.thumbnailPictureBox.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 18.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(12, 235);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(173, 29);
            this.label2.TabIndex = 5;
            this.label2.Text = "Мои загрузки";
            // 
            // buttonCleanDownloads
            // 
            this.buttonCleanDownloads.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonCleanDownloads.Location = new System.Drawing.Point(237, 576);
            this.buttonCleanDownloads.Name = "buttonCleanDownloads";
            this.buttonCleanDownloads.Size = new System.Drawing.Size(153, 29);
            this.buttonCleanDownloads.TabIndex = 8;
            this.buttonCleanDownloads.Text = "Очистить Загрузки";
            this.buttonCleanDownloads.UseVisualStyleBackColor = true;
            this.buttonCleanDownloads.Click += new System.EventHandler(this.buttonCleanDownloads_Click);
            // 
            // selectFolderPictureBox
            // 
            this.selectFolderPictureBox.Image = global::TalviLor.Properties.Resources.Folder_Settings_48_norm;
            this.selectFolderPictureBox.InitialImage = global::TalviLor.Properties.Resources.Folder_Settings_48_sel;
            this.selectFolderPictureBox.Location = new System.Drawing.Point(564, 225);
            this.selectFolderPictureBox.Margin = new System.Windows.Forms.Padding(0);
            this.selectFolderPictureBox.Name = "selectFolderPictureBox";
            this.selectFolderPictureBox.Size = new System.Drawing.Size(48, 48);
            this.selectFolderPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.selectFolderPictureBox.TabIndex = 9;
            this.selectFolderPictureBox.TabStop = false;
            this.selectFolderPictureBox.Click += new System.EventHandler(this.selectFolderPictureBox_Click);
            // 
            // placeholderPictureBox
            // 
            this.placeholderPictureBox.Image = global::TalviLor.Properties.Resources.Arrowhead_Up_128;
            this.placeholderPictureBox.InitialImage = global::TalviLor.Properties.Resources.Arrowhead_Up_128;
            this.placeholderPictureBox.Location = new System.Drawing.Point(262, 80);
            this.placeholderPictureBox.Name = "placeholderPictureBox";
            this.placeholderPictureBox.Size = new System.Drawing.Size(128, 128);
            this.placeholderPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.placeholderPictureBox.TabIndex = 10;
            this.placeholderPictureBox.TabStop = false;
            // 
            // topLine
            // 
            this.topLine.BackColor = System.Drawing.SystemColors.ButtonShadow;
            this.topLine.Location = new System.Drawing.Point(17, 271);
            this.topLine.Name = "topLine";
            this.topLine.Size = new System.Drawing.Size(596, 1);
            this.topLine.TabIndex = 11;
            // 
            // bottomLine
            // 
            this.bottomLine.BackColor = System.Drawing.SystemColors.ButtonShadow;
            this.bottomLine.Location = new System.Drawing.Point(16, 569);
            this.bottomLine.Name = "bottomLine";
            this.bottomLine.Size = new System.Drawing.Size(596, 1);
            this.bottomLine.TabIndex = 12;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(259, 285);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(123, 17);
            this.label1.TabIndex = 13;
            this.label1.Text = "Список пока пуст";
            // 
            // videoTimeLabel
            // 
            this.videoTimeLabel.AutoSize = true;
            this.videoTimeLabel.BackColor = System.Drawing.Color.Black;
            this.videoTimeLabel.ForeColor = System.Drawing.Color.White;
            this.videoTimeLabel.Location = new System.Drawing.Point(238, 195);
            this.videoTimeLabel.Margin = new System.Windows.Forms.Padding(0);
            this.videoTimeLabel.Name = "videoTimeLabel";
            this.videoTimeLabel.Size = new System.Drawing.Size(34, 13);
            this.videoTimeLabel.TabIndex = 15;
            this.videoTimeLabel.Text = "00:00";
            this.videoTimeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // loadingPictureBox
            // 
            this.loadingPictureBox.Image = global::TalviLor.Properties.Resources.loading;
            this.loadingPictureBox.Location = new System.Drawing.Point(250, 126);
            this.loadingPictureBox.Name = "loadingPictureBox";
            this.loadingPictureBox.Size = new System.Drawing.Size(160, 24);
            this.loadingPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.loadingPictureBox.TabIndex = 16;
            this.loadingPictureBox.TabStop = false;
            this.loadingPictureBox.Visible = false;
            // 
            // errorTextLabel
            // 
            this.errorTextLabel.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.errorTextLabel.BackColor = System.Drawing.Color.Pink;
            this.errorTextLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.errorTextLabel.ForeColor = System.Drawing.Color.Maroon;
            this.errorTextLabel.Location = new System.Drawing.Point(17, 42);
            this.errorTextLabel.Name = "errorTextLabel";
            this.errorTextLabel.Size = new System.Drawing.Size(595, 16);
            this.errorTextLabel.TabIndex = 17;
            this.errorTextLabel.Text = "Введенный для видео сервис не поддерживается";
            this.errorTextLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.errorTextLabel.Visible = false;
            // 
            // mainFormBindingSource
            // 
            this.mainFormBindingSource.DataSource = typeof(TalviLor.MainForm1);
            // 
            // textBox1
            // 
            this.textBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox1.Location = new System.Drawing.Point(17, 13);
            this.textBox1.Name = "textBox1";
            this.textBox1.PlaceholderText = "Вставьте ссылку на видео";
            this.textBox1.Size = new System.Drawing.Size(596, 26);
            this.textBox1.TabIndex = 14;
            this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged_1);
            // 
            // downloadsListControl1
            // 
            this.downloadsListControl1.Location = new System.Drawing.Point(17, 273);
            this.downloadsListControl1.Margin = new System.Windows.Forms.Padding(0);
            this.downloadsListControl1.Name = "downloadsListControl1";
            this.downloadsListControl1.Padding = new System.Windows.Forms.Padding(16, 0, 0, 0);
            this.downloadsListControl1.Size = new System.Drawing.Size(595, 300);
            this.downloadsListControl1.TabIndex = 7;
            // 
            // MainForm1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.ClientSize = new System.Drawing.Size(629, 618);
            this.Controls.Add(this.errorTextLabel);
            this.Controls.Add(this.loadingPictureBox);
            this.Controls.Add(this.videoTimeLabel);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.bottomLine);
            this.Controls.Add(this.topLine);
            this.Controls.Add(this.placeholderPictureBox);
            this.Controls.Add(this.selectFolderPictureBox);
            this.Controls.Add(this.buttonCleanDownloads);
            this.Controls.Add(this.downloadsListControl1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.thumbnailPictureBox);
            this.Controls.Add(this.videoFormatsComboBox);
            this.Controls.Add(this.mainVideoTitle);
            this.Controls.Add(this.downloadButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm1";
            this.Text = "NordeVia.org";
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.thumbnailPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.selectFolderPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.placeholderPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.loadingPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.mainFormBindingSource)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button downloadButton;
        private System.Windows.Forms.Label mainVideoTitle;
        private System.Windows.Forms.ComboBox videoFormatsComboBox;
        private System.Windows.Forms.PictureBox thumbnailPictureBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.BindingSource mainFormBindingSource;
        /// <summary>
        /// Shows one DownloadItemControl per entry of _downloadItems, in the same order.
        /// </summary>
        private DownloadsListControl downloadsListControl1;
        private System.Windows.Forms.Button buttonCleanDownloads;
        private System.Windows.Forms.PictureBox selectFolderPictureBox;
        private System.Windows.Forms.PictureBox placeholderPictureBox;
        private System.Windows.Forms.Panel topLine;
        private System.Windows.Forms.Panel bottomLine;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Its TextChanged event starts each URL lookup.
        /// </summary>
        private PlaceholderTextBox textBox1;
        private System.Windows.Forms.Label videoTimeLabel;
        private System.Windows.Forms.PictureBox loadingPictureBox;
        private System.Windows.Forms.Label errorTextLabel;
    }
}
