using System;
using System.IO;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    public class UpdateRulesTests
    {
        [Fact]
        public void VersionCompareOrdersReleasesAndPreReleases()
        {
            Assert.True(UpdateVersion.IsNewer("2.2.10", "2.2.9"));
            Assert.True(UpdateVersion.IsNewer("v2.3.0", "2.2.9"));
            Assert.False(UpdateVersion.IsNewer("2.2.9-rc.1", "2.2.9"));
            Assert.Equal(-1, UpdateVersion.Compare("1.0-rc", "1.0-rc.1"));
            Assert.Equal(-1, UpdateVersion.Compare("1.0-1", "1.0-a"));
            Assert.Equal(0, UpdateVersion.Compare("1.2.3+45", "1.2.3"));
        }

        [Fact]
        public void BrokenVersionsNeverOfferAnUpdate()
        {
            Assert.False(UpdateVersion.IsNewer("garbage", "2.2.9"));
            Assert.False(UpdateVersion.IsNewer("3.0", ""));
            Assert.False(UpdateVersion.IsNewer("1.2-", "1.0"));
            Assert.False(UpdateVersion.IsNewer("1.2.3.4.5", "1.0"));
            Assert.Equal(-1, UpdateVersion.Compare("x", "1.0"));
        }

        [Fact]
        public void ManifestIsReadAndCheckedBeforeInstall()
        {
            string hash = new string('A', 64);
            var m = UpdateManifest.Parse("\uFEFF{\"latest\":\"2.3.0\",\"filename\":\"ClearDesk-2.3.0.zip\",\"file\":\"http://127.0.0.1/p.zip\","
                + "\"sha256\":\"" + hash + "\",\"size\":1048576,\"signature\":\"sig\",\"mirrors\":[\" http://127.0.0.1/m \",\"\"]}");
            Assert.Equal("2.3.0", m.Latest);
            Assert.Equal(1048576, m.Size);
            Assert.Equal(new[] { "http://127.0.0.1/m" }, m.Mirrors);
            Assert.Null(m.ValidateInstallable());
            Assert.Contains("size=1048576\nsha256=" + hash.ToLowerInvariant() + "\n", m.SignedPayload());

            m.Signature = "";
            Assert.NotNull(m.ValidateInstallable());
            m.Signature = "sig"; m.Size = UpdateManifest.MaxPackage + 1;
            Assert.NotNull(m.ValidateInstallable());
            m.Size = 1; m.FileName = "evil.exe";
            Assert.NotNull(m.ValidateInstallable());
        }

        [Fact]
        public void ManifestWithoutValidVersionOrNotAnObjectIsRefused()
        {
            Assert.Throws<FormatException>(() => UpdateManifest.Parse("{\"latest\":\"soon\"}"));
            Assert.Throws<FormatException>(() => UpdateManifest.Parse("[1,2]"));
            Assert.Throws<FormatException>(() => UpdateManifest.Parse(""));
            Assert.Equal(0, UpdateManifest.Parse("{\"latest\":\"1.0\",\"size\":\"-1\"}").Size);
        }

        [Fact]
        public void SourcesAreResolvedInPriorityOrderWithoutRepeats()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "update-source.json"), "{\"sources\":[\"http://127.0.0.1:8000/rel\",\"ftp://x\"],\"github\":false}");
                var cfg = UpdateSources.ReadConfig(null, dir);
                Assert.False(cfg.GithubFallback);
                var list = UpdateSources.Resolve("http://127.0.0.1:9000/v/versions.json?x=1", cfg, "HTTP://127.0.0.1:8000/rel/", new[] { "bad" });
                Assert.Equal("http://127.0.0.1:9000/v/versions.json?x=1", list[0]);
                Assert.Equal("http://127.0.0.1:8000/rel/versions.json", list[1]);
                Assert.Equal(2 + UpdateSources.Defaults.Length, list.Count);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
