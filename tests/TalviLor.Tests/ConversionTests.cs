/*
 * Drives the main window on its own UI thread against the stub server and checks the steps that
 * run ffmpeg: the install dialog met on a first MP3 request, joining a soundless video with a
 * sound track, cancelling while ffmpeg works, and opening a finished file in Explorer. The helpers
 * run ffprobe on results, search control trees, wait for dialogs listed in Application.OpenForms
 * and press their buttons by posting the click. Posting keeps the test thread from being held by a
 * modal window that the click opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace TalviLor.Tests
{
    public class ConversionTests
    {
        /// <summary>
        /// Runs ffprobe with CSV output and no prefix, so the requested fields of each stream come
        /// back comma-joined on one line, e.g. "mp3,128000" for codec_name,bit_rate. Every
        /// non-empty line handed to the callback is kept, in order.
        /// </summary>
        private static List<String> Probe(String file, String entries)
        {
            List<String> lines = new List<String>();

            StubServer.Run("ffprobe", String.Format("-v error -show_entries {0} -of csv=p=0 \"{1}\"", entries, file), (s, e) => { if (!String.IsNullOrEmpty(e.Data)) lines.Add(e.Data); });

            return lines;
        }

        /// <summary>
        /// Depth-first search: each child is tested before its own subtree. Because Select is lazy,
        /// FirstOrDefault stops at the first hit, and null comes back when nothing in the tree
        /// matches.
        /// </summary>
        private static Control Find(Control parent, Func<Control, Boolean> match)
        {
            return parent.Controls.Cast<Control>().Select(c => match(c) ? c : Find(c, match)).FirstOrDefault(c => c != null);
        }

        private static Form OpenForm(FormSession session, Func<Form, Boolean> match)
        {
            Form found = null;

            // The assignment inside the condition keeps the form found by the last, successful
            // poll. OpenForms is read on the UI thread because WaitFor evaluates the condition
            // there.
            session.WaitFor(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(match)) != null, "a dialog");

            return found;
        }

        private static void Click(FormSession session, Control button)
        {
            // The click is posted rather than run inside Invoke. A button that opens a modal
            // dialog would otherwise keep Invoke, and with it the test thread, waiting until that
            // dialog closes.
            session.Ui(() => button.BeginInvoke(new System.Action(((Button)button).PerformClick)));
        }

        private static void InstallFFMpeg()
        {
            // The folder is created first because File.Copy does not create missing directories.
            Directory.CreateDirectory(Settings.FFMpegPath);
            File.Copy("/usr/bin/ffmpeg", Settings.FFMpegExePath);
        }

        [Fact]
        public void HintIsNotText()
        {
            // Only the side effects matter here: a fresh settings folder and a reset Settings
            // instance before the form loads.
            new AppFolder();

            using (FormSession session = new FormSession())
            {
                PlaceholderTextBox address = session.Field<PlaceholderTextBox>("textBox1");

                Assert.Equal("Вставьте ссылку на видео", session.Ui(() => address.PlaceholderText));
                // The hint is shown while Text itself stays empty.
                Assert.Equal("", session.Ui(() => address.Text));

                // Typing and then clearing must leave Text empty, not refilled with the hint, and
                // must not flag the empty address as unsupported.
                session.Ui(() => address.Text = "x");
                session.Ui(() => address.Text = "");
                Assert.False(session.Ui(() => session.Field<Label>("errorTextLabel").Visible));
                Assert.Equal("", session.Ui(() => address.Text));
            }
        }

        [Fact]
        public void FFMpegDialogInstallsItThenMp3Converts()
        {
            AppFolder folder = new AppFolder();

            using (new StubServer())
            using (FormSession session = new FormSession())
            {
                // LookUp waits until every format has a size, so the combo box index that Download
                // picks is final.
                session.LookUp("https://youtu.be/demo1");

                // Cancelled: nothing is installed and nothing downloads.
                session.Download("128.audio.m4a", "mp3");
                // Download only posts the click, so the install dialog opened by that click can be
                // found here while it stays open.
                Form dialog = OpenForm(session, f => f is FFMpegInstallForm);
                Click(session, Find(dialog, c => c.Text == "Отмена"));
                // Clicking turns false only after the posted click, dialog included, has returned;
                // checking the list earlier could miss an item added late.
                session.WaitFor(() => !session.Clicking, "the click to end");
                Assert.Empty(session.Items);
                Assert.False(((FFMpegInstallForm)dialog).Installed);

                session.Download("128.audio.m4a", "mp3");
                dialog = OpenForm(session, f => f is FFMpegInstallForm);
                // The second attempt takes the choose-a-file button, whose picker is a form of its
                // own, found by its title.
                Click(session, Find(dialog, c => c.Text.StartsWith("Выбрать")));
                Form picker = OpenForm(session, f => f.Text == "Укажите программу ffmpeg");
                // Types the path into the picker's editable DropDown-style combo box, then
                // confirms with Open.
                session.Ui(() => Find(picker, c => (c is ComboBox) && (((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown)).Text = "/usr/bin/ffmpeg");
                Click(session, Find(picker, c => (c is Button) && (c.Text == "Open")));

                // Install, download and conversion together get up to 60 s.
                session.WaitFor(() => (session.Items.Count == 1) && session.Items[0].Completed, "the converted download", 60);
                DownloadItem item = session.Items[0];

                Assert.True(File.Exists(Settings.FFMpegExePath));
                Assert.EndsWith(".mp3", item.VideoFilePath);
                Assert.Equal(new[] { "mp3,128000" }, Probe(item.VideoFilePath, "stream=codec_name,bit_rate"));
                // The downloads folder holds just the MP3, with no m4a source or other file left
                // beside it.
                Assert.Equal(new[] { Path.GetFileName(item.VideoFilePath) }, Directory.GetFiles(folder.Downloads).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void VideoWithoutSoundIsJoinedWithItsTrack()
        {
            AppFolder folder = new AppFolder();
            // ffmpeg is put in place beforehand, so no install dialog opens.
            InstallFFMpeg();

            using (new StubServer())
            using (FormSession session = new FormSession())
            {

                session.LookUp("https://www.youtube.com/watch?v=demo1");
                session.Download("360p.video.mp4");
                session.WaitFor(() => (session.Items.Count == 1) && session.Items[0].Completed, "the joined mp4", 60);
                // One line per stream: the mp4 video now carries an aac sound stream.
                Assert.Equal(new[] { "h264", "aac" }, Probe(session.Items[0].VideoFilePath, "stream=codec_name"));

                // Elsewhere the webm video is listed too, and takes the webm track.
                session.LookUp("https://vimeo.com/demo1");
                session.Download("360p.video.webm");
                // Items lists the newest first, so Items[0] is now the webm download.
                session.WaitFor(() => (session.Items.Count == 2) && session.Items[0].Completed, "the joined webm", 60);
                Assert.Equal(new[] { "vp8", "opus" }, Probe(session.Items[0].VideoFilePath, "stream=codec_name"));

                // Both sides are sorted because Directory.GetFiles gives no fixed order; the
                // folder must hold exactly the two joined files.
                Assert.Equal(session.Items.Select(i => Path.GetFileName(i.VideoFilePath)).OrderBy(f => f),
                    Directory.GetFiles(folder.Downloads).Select(Path.GetFileName).OrderBy(f => f));
            }
        }

        [Fact]
        public void CancelDuringConversionOrJoinEndsCanceled()
        {
            new AppFolder();

            // ffmpeg reading its input at playing speed, so each step runs about 20 s.
            Directory.CreateDirectory(Settings.FFMpegPath);
            // The executable the app runs is a shell script that execs the system ffmpeg with -re
            // and passes every argument through, so input is read at its native rate.
            File.WriteAllText(Settings.FFMpegExePath, "#!/bin/sh\nexec ffmpeg -re \"$@\"\n");
            // The script needs the execute bit before the app can start it.
            StubServer.Run("chmod", "+x \"" + Settings.FFMpegExePath + "\"");

            using (new StubServer())
            using (FormSession session = new FormSession())
            {
                // The same video as MP3 and as a soundless mp4: both run ffmpeg at once.
                session.LookUp("https://youtu.be/demo1");
                session.Download("128.audio.m4a", "mp3");
                // LoadedSize above zero shows ffmpeg has begun, so the cancel lands
                // mid-conversion.
                session.WaitFor(() => (session.Items.Count == 1) && session.Items[0].Conversion && (session.Items[0].LoadedSize > 0), "the conversion");
                session.Download("360p.video.mp4");
                // After the second Download, Items[0] is the newer soundless mp4, so this waits
                // for its join to be under way while the MP3 conversion still runs.
                session.WaitFor(() => (session.Items.Count == 2) && session.Items[0].Conversion && (session.Items[0].LoadedSize > 0), "the join", 15);

                // Rows follow the order of Items, so row 1 is the MP3 conversion and row 0 is the
                // join.
                session.ClickRow(session.Row(1), "buttonCancel");
                session.ClickRow(session.Row(0), "buttonCancel");
                // The pause lets any late report from the ffmpeg runs come in, so a status written
                // after the cancel would show below.
                Thread.Sleep(5000);

                foreach (DownloadItem item in session.Items)
                {
                    Assert.Equal(DownloadItem.DownloadStatus.Canceled, session.Ui(() => item.Status));
                    // The item's saved JSON must agree with the in-memory status.
                    Assert.Equal(DownloadItem.DownloadStatus.Canceled, JsonConvert.DeserializeObject<DownloadItem>(File.ReadAllText(item.FilePath)).Status);
                }
            }
        }

        [Fact]
        public void OpenShowsFileOrElseFolderInExplorer()
        {
            AppFolder folder = new AppFolder();
            String calls = Path.Combine(folder.Root, "explorer-calls.txt");
            // The test reads each Explorer call as one line of this file, which a program from the
            // repository's stubs folder writes.
            Environment.SetEnvironmentVariable("EXPLORER_CALLS", calls);
            // The stubs folder goes ahead of the rest of PATH, with ':' as the separator, so its
            // explorer is the one started.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(StubServer.RepoRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));

            using (new StubServer())
            using (FormSession session = new FormSession())
            {
                session.LookUp("https://vimeo.com/demo1");
                session.Download("360p.mp4");
                session.WaitFor(() => (session.Items.Count == 1) && session.Items[0].Completed, "the download");
                String file = session.Items[0].VideoFilePath;

                session.ClickRow(session.Row(0), "buttonOpen");
                session.WaitFor(() => File.Exists(calls), "Explorer");
                // An existing file is opened as "/select," followed by its path.
                Assert.Equal(new[] { "/select," + file }, File.ReadAllLines(calls));

                // With the file gone, a second Open falls back to the downloads folder, passed
                // bare as the second recorded call.
                File.Delete(file);
                session.ClickRow(session.Row(0), "buttonOpen");
                session.WaitFor(() => File.ReadAllLines(calls).Length == 2, "Explorer again");
                Assert.Equal(folder.Downloads, File.ReadAllLines(calls)[1]);
            }
        }
    }
}
