/*
 * Checks downloads end to end through the main window and the stub server. The tests confirm that
 * a finished file equals its source byte for byte and that a second download waits for the first.
 * They also check that pause and resume, a failing item, clearing the list and a restart with a
 * saved half-file each lead to the expected status, files and row labels. SaveItem writes items as
 * JSON into the downloads info folder before the form opens, so the form loads them at start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace TalviLor.Tests
{
    public class DownloadTests
    {
        private static void AssertSameFile(String expected, String actual)
        {
            // Reads both files whole and compares their bytes; the failure message names both
            // paths.
            Assert.True(File.ReadAllBytes(expected).SequenceEqual(File.ReadAllBytes(actual)), actual + " differs from " + expected);
        }

        [Fact]
        public void DownloadEndsCompleteAndEqual()
        {
            AppFolder folder = new AppFolder();

            using (new StubServer())
            using (FormSession session = new FormSession())
            {
                session.LookUp("https://vimeo.com/demo1");
                session.Download("360p.mp4");

                session.WaitFor(() => (session.Items.Count == 1) && session.Items[0].Completed, "the download");
                DownloadItem item = session.Items[0];

                AssertSameFile(StubServer.MediaFile("360p.mp4"), item.VideoFilePath);
                Assert.Equal(folder.Downloads, Path.GetDirectoryName(item.VideoFilePath));
                // The item's JSON file records Completed too, and lives in DownloadsInfoPath.
                Assert.Equal(DownloadItem.DownloadStatus.Completed, JsonConvert.DeserializeObject<DownloadItem>(File.ReadAllText(item.FilePath)).Status);
                Assert.Equal(Settings.Instance.DownloadsInfoPath, Path.GetDirectoryName(item.FilePath));
                // A finished row offers Open, and label1, which the clearing test expects on an
                // empty list, stays hidden.
                Assert.True(session.Ui(() => FormSession.RowPart<Button>(session.Row(0), "buttonOpen").Visible));
                Assert.False(session.Ui(() => session.Field<Label>("label1").Visible));
            }
        }

        [Fact]
        public void SecondDownloadWaitsForFirst()
        {
            new AppFolder();

            using (new StubServer(200000))
            using (FormSession session = new FormSession())
            {
                session.LookUp("https://vimeo.com/demo1");
                session.Download("360p.mp4");
                // Requiring Active makes the second request meet a running download rather than an
                // idle queue.
                session.WaitFor(() => (session.Items.Count == 1) && session.Items[0].Active, "the first download");
                session.Download("128.audio.m4a");
                session.WaitFor(() => session.Items.Count == 2, "the second download");

                // Items lists the newest first: index 1 is the first download and index 0 the
                // second.
                DownloadItem first = session.Items[1], second = session.Items[0];
                Assert.True(second.Waiting);
                // The waiting row's status label shows a waiting text instead of a time left.
                Assert.True(session.Ui(() => FormSession.RowPart<Label>(session.Row(0), "label3").Text.StartsWith("Ожидание")));

                // The second download may become Active only once the first has Completed.
                session.WaitFor(() => first.Completed && second.Active, "the first to end and the second to start", 60);
                session.WaitFor(() => second.Completed, "the second download", 60);
                AssertSameFile(StubServer.MediaFile("128.audio.m4a"), second.VideoFilePath);
            }
        }

        [Fact]
        public void PausedDownloadResumesToEqualFile()
        {
            new AppFolder();

            using (new StubServer(100000))
            using (FormSession session = new FormSession())
            {
                session.LookUp("https://vimeo.com/demo1");
                session.Download("360p.mp4");
                // Waits for more than 100000 bytes so some data exists to keep across the pause.
                session.WaitFor(() => (session.Items.Count == 1) && (session.Items[0].LoadedSize > 100000), "a part of the download", 60);

                DownloadItem item = session.Items[0];
                DownloadItemControl row = session.Row(0);
                // A running row's label3 shows the time remaining.
                Assert.StartsWith("Осталось", session.Ui(() => FormSession.RowPart<Label>(row, "label3").Text));

                // ClickRow runs on the UI thread and returns after the handler, so Paused is
                // already set.
                session.ClickRow(row, "buttonPause");
                Assert.True(item.Paused);
                // The first second lets writes already under way finish; after that, the length
                // must stay put for another second.
                Thread.Sleep(1000);
                Int64 pausedLength = new FileInfo(item.VideoFilePath).Length;
                Thread.Sleep(1000);
                Assert.Equal(pausedLength, new FileInfo(item.VideoFilePath).Length);
                // The file is still partial, so the resume must fetch the rest.
                Assert.True(pausedLength < item.TotalSize);
                Assert.True(session.Ui(() => FormSession.RowPart<Button>(row, "buttonResume").Visible));

                session.ClickRow(row, "buttonResume");
                session.WaitFor(() => item.Completed, "the resumed download", 60);
                AssertSameFile(StubServer.MediaFile("360p.mp4"), item.VideoFilePath);
            }
        }

        /// <summary>
        /// Two saved waiting items; the first one's file is gone from the server.
        /// </summary>
        [Fact]
        public void FailedDownloadLetsNextWaitingStart()
        {
            AppFolder folder = new AppFolder();

            using (StubServer server = new StubServer())
            {
                // Both item files are written before the form starts, so it loads them at start.
                DownloadItem[] saved =
                {
                    SaveItem("a", server.Url + "media/demo1/gone.mp4", folder, DownloadItem.DownloadStatus.Wait),
                    SaveItem("b", server.Url + "media/demo1/360p.mp4", folder, DownloadItem.DownloadStatus.Wait)
                };

                using (FormSession session = new FormSession())
                {
                    // Items are matched by URL rather than by their loaded order.
                    DownloadItem gone = session.Items.Single(i => i.Url.EndsWith("gone.mp4"));
                    DownloadItem good = session.Items.Single(i => i.Url.EndsWith("360p.mp4"));

                    session.WaitFor(() => gone.Status == DownloadItem.DownloadStatus.Failed, "the failure", 60);
                    // The failure must not stall the queue: the next waiting item still runs to
                    // completion.
                    session.WaitFor(() => good.Completed, "the next download", 60);
                    // The row is found through the item's index, since rows follow the order of
                    // Items.
                    Assert.Equal("Ошибка загрузки", session.Ui(() => FormSession.RowPart<Label>(session.Row(session.Items.IndexOf(gone)), "label3").Text));
                    // saved[1] has the same target path that the loaded item uses.
                    AssertSameFile(StubServer.MediaFile("360p.mp4"), saved[1].VideoFilePath);
                }
            }
        }

        [Fact]
        public void ClearingCancelsAndDeletesItemFiles()
        {
            new AppFolder();

            using (new StubServer(100000))
            using (FormSession session = new FormSession())
            {
                session.LookUp("https://vimeo.com/demo1");
                session.Download("360p.mp4");
                session.WaitFor(() => (session.Items.Count == 1) && (session.Items[0].LoadedSize > 0), "the download to start");
                DownloadItem item = session.Items[0];

                // Invoke waits for the click handler, so its effects are all in place for the
                // asserts below.
                session.Ui(() => session.Field<Button>("buttonCleanDownloads").PerformClick());

                Assert.True(item.Canceled);
                // Every item file in the info folder is removed.
                Assert.Empty(Directory.GetFiles(Settings.Instance.DownloadsInfoPath));
                Assert.Equal(0, session.Ui(() => session.Field<DownloadsListControl>("downloadsListControl1").Count));
                Assert.True(session.Ui(() => session.Field<Label>("label1").Visible));
                // After 1.5 s the info folder is still empty, so the cancelled download writes no
                // item file back once stopped.
                Thread.Sleep(1500);
                Assert.Empty(Directory.GetFiles(Settings.Instance.DownloadsInfoPath));
            }
        }

        [Fact]
        public void RestartGoesOnWithSavedPartialDownload()
        {
            AppFolder folder = new AppFolder();

            using (StubServer server = new StubServer())
            {
                // The item is saved as Active, as if the app had stopped mid-download.
                DownloadItem saved = SaveItem("partial", server.Url + "media/demo1/360p.mp4", folder, DownloadItem.DownloadStatus.Active);
                Byte[] source = File.ReadAllBytes(StubServer.MediaFile("360p.mp4"));
                // Half the source, rounded down by integer division (1001 bytes gives 500), is
                // already on disk at the target path.
                File.WriteAllBytes(saved.VideoFilePath, source.Take(source.Length / 2).ToArray());

                using (FormSession session = new FormSession())
                {
                    DownloadItem item = session.Items.Single();

                    session.WaitFor(() => item.Completed, "the restored download", 60);
                    AssertSameFile(StubServer.MediaFile("360p.mp4"), saved.VideoFilePath);
                    // LoadedSize must equal the whole source length, not just the bytes fetched
                    // after the restart.
                    Assert.Equal(source.Length, item.LoadedSize);
                }
            }
        }

        /// <summary>
        /// An item file as DownloadButtonClick writes it, for a download into the chosen folder.
        /// </summary>
        private static DownloadItem SaveItem(String id, String url, AppFolder folder, DownloadItem.DownloadStatus status)
        {
            // The thumbnail URL swaps 360p.mp4 for thumb.jpg; for ".../gone.mp4" nothing matches,
            // so it stays the media URL itself. The target file is the id plus ".mp4" in the
            // downloads folder, e.g. a.mp4.
            DownloadItem item = new DownloadItem(id, "Сохранённое видео " + id, "mp4", "360p", 0, 0, url.Replace("360p.mp4", "thumb.jpg"), null, url, null,
                Path.Combine(folder.Downloads, id + ".mp4"), status);

            // The item file is named after DownloadItem.GetUniqId and holds the item as
            // Newtonsoft.Json serializes it.
            File.WriteAllText(Path.Combine(Settings.Instance.DownloadsInfoPath, DownloadItem.GetUniqId(item) + ".json"), JsonConvert.SerializeObject(item));
            // Spaces saves made back to back more than a second apart.
            Thread.Sleep(1100);

            return item;
        }
    }
}
