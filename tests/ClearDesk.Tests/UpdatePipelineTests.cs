using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    // The update pipeline through the program's own classes: check → download → stage → apply → roll back.
    // Network traffic goes only to UpdateTestServer on 127.0.0.1 or through UpdateClient's hooks.
    // Under Mono UpdateCrypto.Verify is always false, so only refusals of the signature are tested.
    [Collection("Statics")]
    public class UpdatePipelineTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "cd-" + Guid.NewGuid().ToString("N"));

        public UpdatePipelineTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            UpdateClient.TextFetcher = null; UpdateClient.StreamOpener = null; UpdateClient.RetryDelayMs = 300;
            try { Directory.Delete(dir, true); } catch { }
        }

        static string Hash(byte[] b) { return UpdateCrypto.Sha256Hex(b); }

        static void Put(string root, string rel, string text)
        {
            string p = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
        }

        static void WriteSums(string root, params string[] rels)
        {
            File.WriteAllText(Path.Combine(root, "SHA256SUMS.txt"),
                string.Concat(rels.Select(r => UpdateCrypto.Sha256Hex(Path.Combine(root, r)) + "  " + r + "\r\n")));
        }

        // A flat package with a checksum list; `sums` overrides the listed content of a file, `extra` adds an
        // unlisted file. The test project has only ZipFile, so "../x" is written as "xx/x" and renamed in place.
        byte[] Zip(Dictionary<string, string> files, Dictionary<string, string> sums = null, string extra = null)
        {
            string src = Path.Combine(dir, "pack-" + Guid.NewGuid().ToString("N")), zip = src + ".zip";
            foreach (var kv in files) Put(src, kv.Key, kv.Value);
            Put(src, "SHA256SUMS.txt", string.Join("\r\n", files.Keys.Select(k => Hash(Encoding.UTF8.GetBytes(sums != null && sums.ContainsKey(k) ? sums[k] : files[k])) + "  " + k)));
            bool slip = extra != null && extra.StartsWith("../");
            if (extra != null) Put(src, slip ? "xx" + extra.Substring(2) : extra, "x");
            ZipFile.CreateFromDirectory(src, zip);
            byte[] bytes = File.ReadAllBytes(zip);
            if (slip)
            {
                string text = Encoding.GetEncoding(28591).GetString(bytes).Replace("xx" + extra.Substring(2), extra);
                bytes = Encoding.GetEncoding(28591).GetBytes(text);
            }
            return bytes;
        }

        static Dictionary<string, string> Payload()
        {
            return new Dictionary<string, string> { { "ClearDesk.exe", "MZ-new" }, { "a.txt", "new a" }, { "sub/b.txt", "b" } };
        }

        static UpdateManifest Manifest(byte[] zip, string source)
        {
            return new UpdateManifest { Latest = "2.3.0", FileName = "ClearDesk-2.3.0.zip", File = "downloads/ClearDesk-2.3.0.zip",
                Size = zip.Length, Sha256 = Hash(zip), Signature = "x", SourceUrl = source };
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Runs UpdateTestServer over `root` for the duration of `body`, then sends it GET /quit.
        static void WithServer(string root, Action<string> body)
        {
            int port = FreePort();
            var t = new Thread(() => UpdateTestServer.RunBlocking(new[] { "--update-test-server", "--root", root, "--port", port.ToString() })) { IsBackground = true };
            t.Start();
            string url = "http://127.0.0.1:" + port + "/";
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; } catch { Thread.Sleep(50); }
            }
            try { body(url); }
            finally
            {
                try { new WebClient().DownloadString(url + "quit"); } catch { }
                Assert.True(t.Join(5000));
            }
        }

        // UpdateApplier.Apply/RecoverInterrupted mention Program (a log call on a path that does not run
        // here); Mono compiles them only once Program has failed to load.
        static void LetProgramFailFirst()
        {
            try { RuntimeHelpers.RunClassConstructor(typeof(Program).TypeHandle); } catch { }
        }

        [Fact]
        public void CheckOverLocalServerSkipsDeadSourceAndRefusesUnverifiedManifests()
        {
            string sig = Convert.ToBase64String(new byte[64]);
            Put(dir, "versions.json", "{\"latest\":\"2.3.0\",\"filename\":\"ClearDesk-2.3.0.zip\",\"file\":\"downloads/ClearDesk-2.3.0.zip\",\"size\":10,\"sha256\":\"" + new string('a', 64) + "\",\"signature\":\"" + sig + "\"}");
            Put(dir, "plain/versions.json", "{\"latest\":\"2.3.0\"}");
            string dead = "http://127.0.0.1:" + FreePort() + "/versions.json";
            WithServer(dir, url =>
            {
                var r = UpdateClient.Check("2.2.9", new[] { dead, url + "versions.json" }, false, UpdateCrypto.ProductionPublicKey);
                Assert.False(r.Completed);
                Assert.Contains("签名无效", r.Error);
                Assert.StartsWith(dead, r.Log[0]);
                Assert.Contains("签名无效", r.Log[1]);

                var plain = UpdateClient.Check("2.2.9", new[] { url + "plain/versions.json" }, false, UpdateCrypto.ProductionPublicKey);
                Assert.False(plain.Completed);
                Assert.Contains("没有签名", plain.Error);
            });
        }

        [Fact]
        public void DownloadResumesFromLocalServerThenStages()
        {
            var files = Payload();
            var noise = new byte[400000];
            new Random(5).NextBytes(noise);
            files["big.txt"] = Convert.ToBase64String(noise);     // large enough that a restart from 0 shows
            byte[] zip = Zip(files);
            Directory.CreateDirectory(Path.Combine(dir, "srv", "downloads"));
            File.WriteAllBytes(Path.Combine(dir, "srv", "downloads", "ClearDesk-2.3.0.zip"), zip);
            string folder = Path.Combine(dir, "download");
            Directory.CreateDirectory(folder);
            string part = Path.Combine(folder, "ClearDesk-2.3.0.zip.part");
            int half = zip.Length / 2;
            File.WriteAllBytes(part, zip.Take(half).ToArray());
            File.WriteAllText(part + ".json", "{\"sha256\":\"" + Hash(zip) + "\",\"size\":" + zip.Length + ",\"url\":\"u\"}");

            WithServer(Path.Combine(dir, "srv"), url =>
            {
                var m = Manifest(zip, url + "versions.json");
                Assert.Equal(url + "downloads/ClearDesk-2.3.0.zip", UpdateClient.DownloadUrls(m, null)[0]);
                var seen = new List<long>();
                var dl = UpdateClient.Download(m, null, folder, (got, total) => seen.Add(got), CancellationToken.None);
                Assert.True(dl.Ok, dl.Error);
                Assert.True(seen[0] > half);                       // carried on after the stored half (Range)
                Assert.Equal(zip, File.ReadAllBytes(dl.Path));
                Assert.False(File.Exists(part) || File.Exists(part + ".json"));

                var staged = UpdatePackage.Stage(dl.Path, Path.Combine(dir, "stage"));
                Assert.Contains("sub/b.txt", staged.Files);
                Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "stage", "sub", "b.txt")));
                Assert.Equal(Hash(Encoding.UTF8.GetBytes("new a")), staged.Sums["a.txt"]);
            });
        }

        [Fact]
        public void DownloadRetriesAfterFailureAndShortReadAndRefusesWrongSizeOrHash()
        {
            var zip = new byte[50000];
            new Random(3).NextBytes(zip);
            var m = Manifest(zip, "http://127.0.0.1/versions.json");
            string folder = Path.Combine(dir, "dl");
            UpdateClient.RetryDelayMs = 0;
            var starts = new List<long>();
            UpdateClient.StreamOpener = (url, start) =>
            {
                starts.Add(start);
                if (starts.Count == 1) return new KeyValuePair<int, Stream>(503, null);    // the server fails once
                int end = starts.Count == 2 ? 20000 : zip.Length;    // then the connection drops early
                return new KeyValuePair<int, Stream>(start > 0 ? 206 : 200, new MemoryStream(zip, (int)start, end - (int)start));
            };
            var ok = UpdateClient.Download(m, null, folder, null, CancellationToken.None);
            Assert.True(ok.Ok, ok.Error);
            Assert.Equal(new long[] { 0, 0, 20000 }, starts);
            File.Delete(ok.Path);

            var bad = (byte[])zip.Clone(); bad[100] ^= 1;
            // The first source serves a tampered package, the mirror only 404s: the hash failure is what is reported.
            UpdateClient.StreamOpener = (url, start) => url.StartsWith("http://127.0.0.1/") ? new KeyValuePair<int, Stream>(200, new MemoryStream(bad)) : new KeyValuePair<int, Stream>(404, null);
            var d1 = UpdateClient.Download(m, new[] { "http://127.0.0.1:1/" }, folder, null, CancellationToken.None);
            Assert.False(d1.Ok);
            Assert.Contains("SHA256", d1.Error);

            UpdateClient.StreamOpener = (url, start) => new KeyValuePair<int, Stream>(200, new MemoryStream(zip.Concat(new byte[1]).ToArray()));
            Assert.False(UpdateClient.Download(m, null, folder, null, CancellationToken.None).Ok);
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void StageRefusesEscapingUnlistedAndChangedFiles()
        {
            Action<string, byte[]> refused = (name, zip) =>
            {
                string z = Path.Combine(dir, name + ".zip"), s = Path.Combine(dir, "s-" + name);
                File.WriteAllBytes(z, zip);
                Assert.ThrowsAny<Exception>(() => UpdatePackage.Stage(z, s));
                Assert.False(Directory.Exists(s));
            };
            refused("slip", Zip(Payload(), null, "../evil.txt"));
            refused("unlisted", Zip(Payload(), null, "unlisted.dll"));
            refused("changed", Zip(Payload(), new Dictionary<string, string> { { "a.txt", "what was signed" } }));
            var notExe = Payload(); notExe["ClearDesk.exe"] = "not a program";
            refused("notexe", Zip(notExe));
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        }

        [Fact]
        public void SumsListIsParsedStrictly()
        {
            string h = new string('A', 64);
            var sums = UpdatePackage.ParseSums("\uFEFF" + h + "  a/b.txt\r\n\r\n" + h + " *c.txt\n");
            Assert.Equal(new string('a', 64), sums["A/B.TXT"]);
            Assert.True(sums.ContainsKey("c.txt"));
            Assert.Throws<FormatException>(() => UpdatePackage.ParseSums(h + "  ../x.txt"));
            Assert.Throws<FormatException>(() => UpdatePackage.ParseSums(h + "  a.txt\n" + h + "  A.TXT"));
            Assert.Throws<FormatException>(() => UpdatePackage.ParseSums("abc  a.txt"));
            Assert.Null(UpdatePackage.SafeRelative("a/../../x"));
            Assert.Null(UpdatePackage.SafeRelative("sub\\..\\x"));
        }

        // An installed 2.2.9 with a release file that 2.3.0 drops, a user file, and a staged 2.3.0.
        string Install(out string target, out string data)
        {
            target = Path.Combine(dir, "ClearDesk");
            data = Path.Combine(dir, "data");
            string stage = Path.Combine(dir, "stage");
            Put(target, "ClearDesk.exe", "MZ-old"); Put(target, "a.txt", "old a"); Put(target, "gone.txt", "old only"); Put(target, "mine.txt", "user");
            WriteSums(target, "ClearDesk.exe", "a.txt", "gone.txt");
            Put(stage, "ClearDesk.exe", "MZ-new"); Put(stage, "a.txt", "new a"); Put(stage, "sub/n.txt", "added");
            WriteSums(stage, "ClearDesk.exe", "a.txt", "sub/n.txt");
            Directory.CreateDirectory(data);
            return stage;
        }

        [Fact]
        public void ApplyReplacesReleaseFilesKeepsUserFilesAndReports()
        {
            LetProgramFailFirst();
            string target, data, stage = Install(out target, out data);
            var r = UpdateApplier.Apply(new ApplyOptions { Stage = stage, Target = target, Data = data, FromVersion = "2.2.9", ToVersion = "2.3.0", NoRestart = true, WaitMs = 100 });
            Assert.True(r.Ok, r.Message);
            Assert.Equal("MZ-new", File.ReadAllText(Path.Combine(target, "ClearDesk.exe")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(target, "sub", "n.txt")));
            Assert.False(File.Exists(Path.Combine(target, "gone.txt")));
            Assert.Equal("user", File.ReadAllText(Path.Combine(target, "mine.txt")));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(data, "update", "backup", "2.2.9", "a.txt")));
            Assert.False(File.Exists(UpdateApplier.JournalPath(data)) || Directory.Exists(stage));
            Assert.Contains("\"ok\":true", File.ReadAllText(UpdateApplier.ResultPath(data)));
        }

        [Fact]
        public void FailedApplyRollsEveryFileBack()
        {
            LetProgramFailFirst();
            string target, data, stage = Install(out target, out data);
            var before = Directory.GetFiles(target, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);
            var r = UpdateApplier.Apply(new ApplyOptions { Stage = stage, Target = target, Data = data, FromVersion = "2.2.9", ToVersion = "2.3.0",
                NoRestart = true, WaitMs = 100, FailFor = rel => rel == "ClearDesk.exe" });
            Assert.False(r.Ok);
            Assert.True(r.RolledBack);
            Assert.Contains("恢复", r.Message);
            Assert.Equal(before, Directory.GetFiles(target, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText));
            Assert.False(File.Exists(UpdateApplier.JournalPath(data)));
            Assert.Contains("\"ok\":false", File.ReadAllText(UpdateApplier.ResultPath(data)));
        }

        [Fact]
        public void InterruptedSwapIsUndoneFromTheJournal()
        {
            LetProgramFailFirst();
            string data = Path.Combine(dir, "data"), dest = Path.Combine(dir, "a.txt"), old = dest + ".cdold-x1", added = Path.Combine(dir, "n.txt");
            File.WriteAllText(old, "old a"); File.WriteAllText(dest, "half new"); File.WriteAllText(added, "new");
            Func<string, string> js = s => s.Replace("\\", "\\\\");
            Put(data, "update/journal.json", "{\"From\":\"2.2.9\",\"To\":\"2.3.0\",\"Entries\":[{\"Kind\":\"replace\",\"Dest\":\"" + js(dest) + "\",\"Old\":\"" + js(old)
                + "\"},{\"Kind\":\"add\",\"Dest\":\"" + js(added) + "\"}]}");
            Assert.True(UpdateApplier.RecoverInterrupted(data, false));
            Assert.Equal("old a", File.ReadAllText(dest));
            Assert.False(File.Exists(old) || File.Exists(added) || File.Exists(UpdateApplier.JournalPath(data)));
        }

        [Fact]
        public void GithubReleaseIsNotifyOnlyUnlessItsManifestVerifies()
        {
            UpdateClient.TextFetcher = url => url.EndsWith("/versions.json") ? "{\"latest\":\"2.3.0\",\"filename\":\"ClearDesk-2.3.0.zip\",\"signature\":\"x\"}" : null;
            var m = UpdateClient.FromGithub("{\"tag_name\":\"v2.3.0\",\"html_url\":\"http://127.0.0.1/rel\",\"body\":\"- fix\",\"published_at\":\"2026-11-02T10:00:00Z\","
                + "\"assets\":[{\"name\":\"versions.json\",\"browser_download_url\":\"http://127.0.0.1/versions.json\"}]}", UpdateCrypto.ProductionPublicKey);
            Assert.True(m.NotifyOnly && !m.Signed);
            Assert.Equal("2.3.0", m.Latest);
            Assert.Equal("2026-11-02", m.Date);
            Assert.Equal("- fix", m.NotesText);
            Assert.NotNull(m.ValidateInstallable());
            Assert.Throws<FormatException>(() => UpdateClient.FromGithub("{\"tag_name\":\"latest\"}", UpdateCrypto.ProductionPublicKey));
        }
    }
}
