/*
 * Checks two pieces of shared state. Lines that Logger writes from parallel threads must all reach
 * a saved copy of the log. SettingsData must keep its values through an XmlSerializer round trip,
 * and each call to Defaults must give an instance that callers can change without affecting the
 * next one.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Serialization;
using OpticalLaserControl;
using Xunit;

namespace Tests
{
    public class LoggerSettingsTests
    {
        [Fact]
        public void LinesLoggedFromManyThreadsAreAllInTheSavedCopy()
        {
            // A fresh GUID tags this run's lines, so the check finds them even if the log already
            // holds lines from other tests.
            var id = Guid.NewGuid().ToString();
            Parallel.For(0, 20, i => Logger.Log(LogType.User, id + " " + i));
            var copy = Path.GetTempFileName();
            Logger.SaveLog(copy);
            var text = File.ReadAllText(copy);
            File.Delete(copy);
            // Each line is matched together with its trailing newline, so "id 1" cannot be
            // satisfied by the text of "id 10".
            Assert.All(Enumerable.Range(0, 20), i => Assert.Contains(id + " " + i + Environment.NewLine, text));
        }

        // Written and read as MainWindow.SaveSettings and ReadSettings do.
        [Fact]
        public void SettingsKeepTheirValuesThroughTheSettingsFile()
        {
            var path = Path.GetTempFileName();
            // ScanSerial and ScanEthernet are set to false, the opposite of what Defaults gives,
            // so reading false back shows the values were stored rather than defaulted.
            var saved = new SettingsData { EStopActive = false, EStopKey = Key.F5, EnableLDDPanelResize = true, ScanSerial = false, ScanEthernet = false };
            saved.BlacklistedIds.Add("{ADAPTER-1}");
            using (var writer = new StreamWriter(path))
            {
                new XmlSerializer(typeof(SettingsData)).Serialize(writer, saved);
            }
            SettingsData read;
            using (var reader = new FileStream(path, FileMode.Open))
            {
                read = new XmlSerializer(typeof(SettingsData)).Deserialize(reader) as SettingsData;
            }
            File.Delete(path);
            Assert.False(read.EStopActive);
            Assert.Equal(Key.F5, read.EStopKey);
            Assert.True(read.EnableLDDPanelResize);
            Assert.False(read.ScanSerial);
            Assert.False(read.ScanEthernet);
            Assert.Equal(new[] { "{ADAPTER-1}" }, read.BlacklistedIds);
        }

        // ReadSettings falls back to Defaults on a missing file; MainWindow then changes that
        // instance in place, which must not change the next Defaults.
        [Fact]
        public void MissingSettingsFileGivesFreshDefaults()
        {
            SettingsData settings;
            try
            {
                // A GUID file name in the temp folder does not exist, so FileMode.Open throws
                // FileNotFoundException and the catch takes the Defaults path.
                using (var reader = new FileStream(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"), FileMode.Open))
                {
                    settings = new XmlSerializer(typeof(SettingsData)).Deserialize(reader) as SettingsData;
                }
            }
            catch (FileNotFoundException)
            {
                settings = SettingsData.Defaults;
            }
            Assert.True(settings.ScanSerial && settings.ScanEthernet);
            Assert.Empty(settings.BlacklistedIds);
            settings.EStopActive = !settings.EStopActive;
            settings.BlacklistedIds.Add("x");
            // Defaults is read again after the changes. If it returned one shared instance, this
            // assert and the next would both fail.
            Assert.NotEqual(settings.EStopActive, SettingsData.Defaults.EStopActive);
            Assert.Empty(SettingsData.Defaults.BlacklistedIds);
        }
    }
}
