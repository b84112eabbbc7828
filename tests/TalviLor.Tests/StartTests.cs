/*
 * Opens the main form on a fresh app folder with no saved settings, and checks that the empty-list
 * label shows its text and the download list holds no items.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace TalviLor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWithEmptySettingsShowsEmptyList()
        {
            new AppFolder();

            using (FormSession session = new FormSession())
            {
                Label emptyLabel = session.Field<Label>("label1");

                Assert.True(session.Ui(() => emptyLabel.Visible));
                Assert.Equal("Список пока пуст", session.Ui(() => emptyLabel.Text));
                Assert.Equal(0, session.Ui(() => session.Field<DownloadsListControl>("downloadsListControl1").Count));
            }
        }
    }
}
