/*
 * Checks how sizes, speeds and durations are formatted for display, then round-trips settings
 * through a JSON file. The settings test writes Settings.Instance to Settings.SettingsFilePath and
 * reloads it. It expects the stored values back, with the info and thumbnail paths rebuilt from
 * the app folder instead of saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace TalviLor.Tests
{
    public class SettingsAndDisplayTests
    {
        [Fact]
        public void SizesSpeedsAndDurationsShowNumberWithMatchingUnit()
        {
            // The invariant culture makes the decimal separator a dot, so "1.5" and "12.3" match
            // on any machine.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            Func<Int64, String> size = b => ValuesBeautifier.GetDisplaySizeShortString(b) + " " + ValuesBeautifier.GetDisplaySizeShortMeasure(b);

            Assert.Equal("0 байт", size(0));
            Assert.Equal("1023 байт", size(1023));
            Assert.Equal("1 КБ", size(1024));
            Assert.Equal("1.5 КБ", size(1536));
            // 1048575 bytes is 1023.999 KB, still below one MB, so it stays in KB and rounds to
            // 1024.
            Assert.Equal("1024 КБ", size(1024 * 1024 - 1));
            // 12900000 / 1048576 is about 12.30, which is shown with one decimal.
            Assert.Equal("12.3 МБ", size(12900000));
            Assert.Equal("2 ГБ", size(2L * 1024 * 1024 * 1024));
            // Three terabytes show as 3 × 1024 = 3072 ГБ, so ГБ is the largest unit expected.
            Assert.Equal("3072 ГБ", size(3L * 1024 * 1024 * 1024 * 1024));

            Assert.Equal("500", ValuesBeautifier.GetDisplaySpeedShortString(500));
            Assert.Equal("байт/с", ValuesBeautifier.GetDisplaySpeedShortMeasure(500));
            Assert.Equal("1.5", ValuesBeautifier.GetDisplaySpeedShortString(1572864));
            Assert.Equal("МБ/с", ValuesBeautifier.GetDisplaySpeedShortMeasure(1572864));

            Assert.Equal("00:00", ValuesBeautifier.GetDisplayTimeShortString(0));
            Assert.Equal("01:05", ValuesBeautifier.GetDisplayTimeShortString(65));
            Assert.Equal("59:59", ValuesBeautifier.GetDisplayTimeShortString(3599));
            Assert.Equal("1:00:00", ValuesBeautifier.GetDisplayTimeShortString(3600));
            // 93784 = 26 × 3600 + 3 × 60 + 4, and the hours are not rolled over into days.
            Assert.Equal("26:03:04", ValuesBeautifier.GetDisplayTimeShortString(93784));
        }

        [Fact]
        public void SettingsFileWrittenByFormLoadsBack()
        {
            AppFolder folder = new AppFolder();

            Settings.Instance.SupportedDomains = new List<String> { "youtube.com", "vimeo.com" };
            Settings.Instance.DownloadsPath = folder.Downloads;
            Settings.Instance.ServerUrl = "http://127.0.0.1:1/";
            String written = JsonConvert.SerializeObject(Settings.Instance);
            File.WriteAllText(Settings.SettingsFilePath, written);

            // The derived paths must stay out of the JSON, and after the reload they are rebuilt
            // from the app folder.
            Assert.DoesNotContain("DownloadsInfo", written);
            Assert.DoesNotContain("Thumbnails", written);

            AppFolder.ReloadSettings();

            Assert.Equal(new[] { "youtube.com", "vimeo.com" }, Settings.Instance.SupportedDomains);
            Assert.Equal(folder.Downloads, Settings.Instance.DownloadsPath);
            Assert.Equal("http://127.0.0.1:1/", Settings.Instance.ServerUrl);
            Assert.Equal(Path.Combine(folder.Root, "TalviLor", "DownloadsInfo"), Settings.Instance.DownloadsInfoPath);
            Assert.True(Directory.Exists(Settings.Instance.ThumbnailsPath));
        }
    }
}
