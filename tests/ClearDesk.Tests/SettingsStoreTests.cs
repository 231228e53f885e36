using System;
using System.IO;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    [Collection("Statics")]
    public class SettingsStoreTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "cd-" + Guid.NewGuid().ToString("N"));
        string Config => Path.Combine(dir, "settings.json");

        public SettingsStoreTests() { Directory.CreateDirectory(dir); ConfigStore.ReadDelayMs = 0; }
        public void Dispose()
        {
            ConfigStore.BeforeRead = null; ConfigStore.BeforeWrite = null;
            ConfigStore.ReadRetries = 12; ConfigStore.ReadDelayMs = 250; ConfigStore.WriteRetries = 8;
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SavedSettingsLoadBackAndTheLastOneIsKept()
        {
            string error;
            Assert.True(ConfigStore.Write(Config, new Settings { ManualCity = "呼和浩特", DockSize = 56 }, out error));
            Assert.True(ConfigStore.Write(Config, new Settings { ManualCity = "上海", DockSize = 60 }, out error));
            var r = ConfigStore.Load(Config);
            Assert.Equal(Config, r.Source);
            Assert.True(r.Existed && !r.Blocked && !r.Corrupt);
            Assert.Equal("上海", r.S.ManualCity);
            Assert.Contains("呼和浩特", File.ReadAllText(Config + ".bak"));
            Assert.False(File.Exists(Config + ".tmp"));
        }

        [Fact]
        public void CorruptFileFallsBackToBackupOrDefaults()
        {
            File.WriteAllText(Config, "{broken");
            var none = ConfigStore.Load(Config);
            Assert.Null(none.S);
            Assert.True(none.Corrupt);
            Assert.Contains("已损坏", none.Note);

            File.WriteAllText(Config + ".bak", "{\"DockSize\":40}");
            var r = ConfigStore.Load(Config);
            Assert.Equal(40, r.S.DockSize);
            Assert.Equal(Config + ".bak", r.Source);
            Assert.True(r.Corrupt);
            Assert.Contains(".bak", r.Note);

            File.WriteAllText(Config, "   ");
            File.Delete(Config + ".bak");
            Assert.True(ConfigStore.Load(Config).Corrupt);
        }

        [Fact]
        public void UnreadableFileIsReportedBlockedNotReplaced()
        {
            File.WriteAllText(Config, "{\"DockSize\":40}");
            int reads = 0;
            ConfigStore.ReadRetries = 1;
            ConfigStore.BeforeRead = (path, attempt) => { if (path == Config) { reads++; throw new IOException("locked"); } };
            var r = ConfigStore.Load(Config);
            Assert.True(r.Blocked && r.Existed);
            Assert.Null(r.S);
            Assert.Contains("不会改写", r.Note);
            Assert.Equal(2, reads);
        }

        [Fact]
        public void WriteGivesUpAfterItsRetriesAndKeepsOtherFaults()
        {
            int attempts = 0;
            ConfigStore.WriteRetries = 3;
            ConfigStore.BeforeWrite = a => { attempts++; throw new IOException("disk busy"); };
            string error;
            Assert.False(ConfigStore.Write(Config, new Settings(), out error));
            Assert.Equal(3, attempts);
            Assert.Contains("disk busy", error);
            ConfigStore.BeforeWrite = a => { throw new InvalidOperationException(); };
            Assert.Throws<InvalidOperationException>(() => ConfigStore.Write(Config, new Settings(), out error));
        }

        [Fact]
        public void SanitizeRepairsBadGeometryAndDropsBrokenWidgets()
        {
            var s = new Settings { DockOffset = double.NaN };
            s.Boxes.Add(new BoxData { X = double.PositiveInfinity, Y = 5, Width = -1, Height = 200 });
            s.Widgets["clock"] = new BoxData { X = 1, Y = 1, Width = 1e9, Height = 10 };
            s.Widgets["todo"] = new BoxData { X = 1, Y = 1, Width = 100, Height = 100, Scale = double.NaN };
            Assert.True(ConfigStore.Sanitize(s));
            Assert.Equal(70, s.Boxes[0].X);
            Assert.Equal(420, s.Boxes[0].Width);
            Assert.False(s.Widgets.ContainsKey("clock"));
            Assert.Equal(1, s.Widgets["todo"].Scale);
            Assert.Equal(12, s.DockOffset);
            Assert.False(ConfigStore.Sanitize(s));
        }

        [Fact]
        public void ManualPlaceNeedsANameOrValidCoordinates()
        {
            var s = new Settings { ManualDistrict = "赛罕区", ManualLat = 95, ManualLon = 111 };
            Assert.Null(s.ManualPlace());
            s.WeatherManual = true;
            var p = s.ManualPlace();
            Assert.Equal("manual", p.Kind);
            Assert.False(p.HasCoords);
            s.ManualDistrict = ""; s.ManualLat = 0; s.ManualLon = 0;
            Assert.Null(s.ManualPlace());
        }
    }
}
