/*
 * Checks the address box and the video look-up of the main window against the stub server. It
 * covers the supported-site list saved to the settings file and the red error line for unsupported
 * addresses. It also covers the title, length, thumbnail and format list shown for a found video.
 * The last test checks the messages for a missing video, a video without files and a server that
 * has stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace TalviLor.Tests
{
    public class LookUpTests
    {
        [Fact]
        public void SupportedSitesAreSavedIntoSettingsFile()
        {
            new AppFolder();

            using (new StubServer())
            using (FormSession session = new FormSession())
            {
                // The settings file appears once the supported sites are fetched and saved.
                session.WaitFor(() => File.Exists(Settings.SettingsFilePath), "the settings file");

                Settings saved = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(Settings.SettingsFilePath));

                // The saved list holds these three domains, in this order.
                Assert.Equal(new[] { "youtube.com", "youtu.be", "vimeo.com" }, saved.SupportedDomains);
            }
        }

        [Fact]
        public void AddressCheckShowsRedLineForUnsupportedOnly()
        {
            new AppFolder();

            using (new StubServer())
            using (FormSession session = new FormSession())
            {
                TextBox address = session.Field<TextBox>("textBox1");
                Label error = session.Field<Label>("errorTextLabel");
                // Typing waits for the supported list, which the address check needs.
                session.WaitFor(() => Settings.Instance.SupportedDomains != null, "the supported sites");

                // The label is read at once, so the test relies on the check running within the
                // Text change.
                session.Ui(() => address.Text = "https://example.org/video/1");
                Assert.True(session.Ui(() => error.Visible));
                Assert.Equal("Введенный для видео сервис не поддерживается", session.Ui(() => error.Text));

                // A domain named only in the page's own path or query is not the page's site.
                session.Ui(() => address.Text = "https://example.org/a/b/youtube.com/watch?v=demo1");
                Assert.True(session.Ui(() => error.Visible));

                // An empty box is not an error.
                session.Ui(() => address.Text = "");
                Assert.False(session.Ui(() => error.Visible));

                // Surrounding spaces and a missing scheme still pass for youtu.be.
                session.Ui(() => address.Text = "  youtu.be/x ");
                Assert.False(session.Ui(() => error.Visible));

                // Typed a letter at a time: each supported prefix starts a look-up of its own.
                String url = "https://www.youtube.com/watch?v=demo1";

                // Each prefix is set in its own Invoke, as typing would; the look-ups for earlier
                // prefixes must not leave an error once the full address is in.
                for (Int32 length = 1; length <= url.Length; length++)
                {
                    session.Ui(() => address.Text = url.Substring(0, length));
                }

                session.WaitFor(() => session.Field<Label>("mainVideoTitle").Visible, "the video's title");
                Assert.False(session.Ui(() => error.Visible));
            }
        }

        [Fact]
        public void LookUpShowsVideoWithSizesAndMp3ForYouTube()
        {
            new AppFolder();

            using (new StubServer())
            using (FormSession session = new FormSession())
            {
                List<VideoLinkInfo> links = session.LookUp("https://www.youtube.com/watch?v=demo1");

                Assert.Equal("Пробное видео: таблица настройки", session.Ui(() => session.Field<Label>("mainVideoTitle").Text));
                // The length is shown as minutes and seconds.
                Assert.Equal("00:20", session.Ui(() => session.Field<Label>("videoTimeLabel").Text));
                session.WaitFor(() => session.Field<PictureBox>("thumbnailPictureBox").Image != null, "the thumbnail");
                // Exactly one thumbnail file is stored in the thumbnails folder.
                Assert.Single(Directory.GetFiles(Settings.Instance.ThumbnailsPath));

                // Sound tracks leave the list, a video-only webm too; the best track comes back as MP3.
                Assert.Equal(new[] { "mp4 360p", "mp4 360p", "mp3 128" }, links.Select(l => l.Format + " " + l.Quality));
                // Sizes equal the lengths of the files the stub server serves; the MP3 entry takes
                // the size of its m4a source track.
                Assert.Equal(new FileInfo(StubServer.MediaFile("360p.mp4")).Length, links[0].Size);
                Assert.Equal(new FileInfo(StubServer.MediaFile("360p.video.mp4")).Length, links[1].Size);
                Assert.Equal(new FileInfo(StubServer.MediaFile("128.audio.m4a")).Length, links[2].Size);
                // ToString pads format and quality into columns and ends with a size in kilobytes.
                Assert.StartsWith("mp4   360p     ", links[0].ToString());
                Assert.EndsWith(" КБ", links[0].ToString());

                // Other sites keep the server's list as it is, with no MP3 entry.
                links = session.LookUp("https://vimeo.com/demo1");
                // Five entries as the server lists them, none of them MP3.
                Assert.Equal(5, links.Count);
                Assert.DoesNotContain(links, l => l.Format == "mp3");
            }
        }

        [Fact]
        public void LookUpErrorsShowServerMessageOrGenericText()
        {
            new AppFolder();

            using (StubServer server = new StubServer())
            using (FormSession session = new FormSession())
            {
                TextBox address = session.Field<TextBox>("textBox1");
                Label error = session.Field<Label>("errorTextLabel");
                session.WaitFor(() => Settings.Instance.SupportedDomains != null, "the supported sites");

                session.Ui(() => address.Text = "https://www.youtube.com/watch?v=missing");
                // The server's own message text is shown as the error.
                session.WaitFor(() => error.Visible, "the server's message");
                Assert.Equal("Видео не найдено", session.Ui(() => error.Text));
                // The loading indicator is hidden again after a failed look-up.
                Assert.False(session.Ui(() => session.Field<PictureBox>("loadingPictureBox").Visible));

                // A video the server lists no files for still shows, with an empty list.
                String empty = Directory.CreateDirectory(Path.Combine(StubServer.MediaFolder, "empty")).FullName;
                File.Copy(StubServer.MediaFile("info.json"), Path.Combine(empty, "info.json"), true);
                session.Ui(() => address.Text = "https://www.youtube.com/watch?v=empty");
                session.WaitFor(() => session.Field<Label>("mainVideoTitle").Visible, "the video without files");
                Assert.False(session.Ui(() => session.Field<PictureBox>("loadingPictureBox").Visible));
                // The format box stays empty.
                Assert.Equal(0, session.Ui(() => session.Field<ComboBox>("videoFormatsComboBox").Items.Count));

                // With the server stopped, the next look-up gets no answer, and the generic text
                // shows instead of a server message.
                server.Dispose();
                session.Ui(() => address.Text = "https://www.youtube.com/watch?v=demo1");
                session.WaitFor(() => error.Visible, "the generic error");
                Assert.Equal("Сервер не отвечает, попробуйте позже", session.Ui(() => error.Text));
            }
        }
    }
}
