using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TalviLor.Tests
{
    /// <summary>
    /// A fresh settings folder for one test (Mono takes ApplicationData from XDG_CONFIG_HOME), with
    /// Settings.Instance loaded anew from it and a downloads folder chosen beside it.
    /// </summary>
    public class AppFolder
    {
        public readonly String Root = Path.Combine(Path.GetTempPath(), "talvilor-test-" + Guid.NewGuid().ToString("N"));

        public readonly String Downloads;

        public AppFolder()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            ReloadSettings();
            Downloads = Directory.CreateDirectory(Path.Combine(Root, "Downloads")).FullName;
            Settings.Instance.DownloadsPath = Downloads;
        }

        public static void ReloadSettings()
        {
            typeof(Settings).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }

    /// <summary>
    /// MainForm1 run as Program runs it, on a UI thread of its own; the test reaches into it through
    /// Ui(...) and the form's own fields and handlers.
    /// </summary>
    public sealed class FormSession : IDisposable
    {
        public MainForm1 Form;

        private readonly Thread _thread;

        public FormSession()
        {
            ManualResetEvent shown = new ManualResetEvent(false);

            _thread = new Thread(delegate()
            {
                Form = new MainForm1();
                Form.Shown += delegate { shown.Set(); };
                Application.Run(Form);
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();

            Assert.True(shown.WaitOne(TimeSpan.FromSeconds(30)), "the main window did not open");
        }

        public T Ui<T>(Func<T> func)
        {
            return (T)Form.Invoke(func);
        }

        public void Ui(System.Action action)
        {
            Form.Invoke(action);
        }

        public T Field<T>(String name)
        {
            return (T)typeof(MainForm1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>
        /// Polls the condition on the UI thread until it holds.
        /// </summary>
        public void WaitFor(Func<Boolean> condition, String what, Int32 seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();

            while (!Ui(condition))
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public DownloadItemControl Row(Int32 index)
        {
            return Ui(() => (DownloadItemControl)Field<DownloadsListControl>("downloadsListControl1").Controls[index]);
        }

        public static T RowPart<T>(DownloadItemControl row, String name)
        {
            return (T)typeof(DownloadItemControl).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(row);
        }

        public void ClickRow(DownloadItemControl row, String button)
        {
            Ui(() => RowPart<Button>(row, button).PerformClick());
        }

        /// <summary>
        /// Types the address once the supported list is in, and waits until every format has its size.
        /// </summary>
        public List<VideoLinkInfo> LookUp(String url)
        {
            WaitFor(() => Settings.Instance.SupportedDomains != null, "the supported sites");
            Ui(() => Field<TextBox>("textBox1").Text = url);
            WaitFor(() => (Field<VideoObject>("_videoObject") != null) && Field<VideoObject>("_videoObject").Links.All(l => l.Size != null), "the look-up");

            return Ui(() => Field<BindingList<VideoLinkInfo>>("_videoLinkInfos").ToList());
        }

        /// <summary>
        /// Picks the format served from that media file (the MP3 entry: its sound track) and presses
        /// "Скачать"; returns at once, so a dialog it opens stays open.
        /// </summary>
        public void Download(String mediaFile, String format = null)
        {
            Ui(delegate()
            {
                ComboBox formats = Field<ComboBox>("videoFormatsComboBox");
                formats.SelectedIndex = Field<BindingList<VideoLinkInfo>>("_videoLinkInfos").ToList().FindIndex(l => l.Url.EndsWith("/" + mediaFile) && ((format == null) || (l.Format == format)));
                Clicking = true;
                Form.BeginInvoke(new System.Action(delegate()
                {
                    Field<Button>("downloadButton").PerformClick();
                    Clicking = false;
                }));
            });
        }

        /// <summary>
        /// True until the click Download made has returned, dialogs and all.
        /// </summary>
        public Boolean Clicking;

        public List<DownloadItem> Items
        {
            get { return Ui(() => Field<List<DownloadItem>>("_downloadItems").ToList()); }
        }

        public void Dispose()
        {
            try
            {
                Form.Invoke(new System.Action(Form.Close));
            }
            catch (Exception)
            {
            }

            _thread.Join(TimeSpan.FromSeconds(30));
        }
    }
}
