using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ClearDesk
{
    /// <summary>
    /// Checks of the players' local lyric caches. Run works on fixture caches in a temp folder
    /// (QQ Music file names and cipher, NetEase queue and lyric files, client-first provider);
    /// Live runs the same checks and then reads the caches that are really on this PC, writing
    /// counts only (never lyric text or song names) to client-lyrics-test.txt.
    /// </summary>
    internal static class ClientLyricsTests
    {
        static MusicSnapshot Song(string source, string title, double seconds)
        {
            return new MusicSnapshot { Key = "test", Source = source, Title = title, Artist = "ClearDesk 演示", Album = "演示专辑", Duration = TimeSpan.FromSeconds(seconds), Playing = true };
        }

        internal static async Task Run(Action<bool, string> check)
        {
            // FIPS 81 / standard DES known answer: with K1 = K2 = K3 the EDE chain is one DES.
            byte[] single = { 0x13, 0x34, 0x57, 0x79, 0x9B, 0xBC, 0xDF, 0xF1 };
            byte[] cipher = { 0x85, 0xE8, 0x13, 0x54, 0x0F, 0x0A, 0xB4, 0x05 }, plain = new byte[8];
            var keys = Schedule(single.Concat(single).Concat(single).ToArray());
            QrcCodec.DESHelper.TripleDESCrypt(cipher, plain, keys);
            check(plain.SequenceEqual(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF }), "QRC cipher decrypts the standard DES known answer");
            // Three different keys: a block encrypted by the platform's triple DES comes back.
            byte[] key = Encoding.ASCII.GetBytes("ClearDesk lyric test key"), block = Encoding.ASCII.GetBytes("QRC-blok"), sealedBlock;
            using (var des = TripleDES.Create())
            {
                des.Mode = CipherMode.ECB; des.Padding = PaddingMode.None; des.Key = key;
                using (var encryptor = des.CreateEncryptor()) sealedBlock = encryptor.TransformFinalBlock(block, 0, 8);
            }
            QrcCodec.DESHelper.TripleDESCrypt(sealedBlock, plain, Schedule(key));
            check(plain.SequenceEqual(block), "QRC cipher is triple DES in EDE order (K3, K2, K1 for decryption)");

            string root = Path.Combine(Path.GetTempPath(), "cd-client-lyrics-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string qq = Path.Combine(root, "qq"), netease = Path.Combine(root, "netease");
            try
            {
                Directory.CreateDirectory(qq);
                var song = Song("qq", "客户端测试", 60);
                string exact = Path.Combine(qq, "ClearDesk 演示 - 客户端测试 - 60 - 演示专辑_qm.qrc");
                string longer = Path.Combine(qq, "ClearDesk 演示 - 客户端测试 - 200 - 演示专辑_qm.qrc");
                string live = Path.Combine(qq, "ClearDesk 演示、嘉宾 - 客户端测试 (Live) - 61 - 现场_qm.qrc");
                string other = Path.Combine(qq, "ClearDesk 演示 - 另一首 - 60 - 演示专辑_qm.qrc");
                // The cache holds no valid QRC data: a damaged file must give no lyrics, not an error.
                foreach (string path in new[] { exact, longer, live, other }) File.WriteAllBytes(path, new byte[19]);
                check(ClientLyrics.QQMatches(song, exact) && !ClientLyrics.QQMatches(song, longer) && !ClientLyrics.QQMatches(song, live),
                    "QQ cache names match title, artist and duration exactly");
                int exactScore = ClientLyrics.QQFuzzyScore(song, exact), liveScore = ClientLyrics.QQFuzzyScore(song, live);
                check(liveScore >= 0 && exactScore > liveScore && ClientLyrics.QQFuzzyScore(song, other) < 0 && ClientLyrics.QQFuzzyScore(song, longer) < 0,
                    "QQ fuzzy score accepts a live version with a guest and rejects other songs and durations");
                check(new ClientLyrics(qq, netease).Read(song, CancellationToken.None) == null, "a damaged QQ cache file yields no lyrics instead of an error");

                Directory.CreateDirectory(Path.Combine(netease, "file"));
                Directory.CreateDirectory(Path.Combine(netease, "lyric"));
                File.WriteAllText(Path.Combine(netease, "file", "playingList"),
                    "{\"list\":[{\"track\":{\"id\":\"123\",\"name\":\"客户端测试\",\"artists\":[{\"name\":\"ClearDesk 演示\"}],\"album\":{\"name\":\"演示专辑\"},\"duration\":60000}}," +
                    "{\"track\":{\"id\":\"124\",\"name\":\"另一首\",\"artists\":[{\"name\":\"ClearDesk 演示\"}],\"album\":{\"name\":\"演示专辑\"},\"duration\":60000}}]}", Encoding.UTF8);
                File.WriteAllText(Path.Combine(netease, "lyric", "123"), "{\"lrc\":{\"lyric\":\"[00:01]网易云客户端测试\\n[00:05]第二行\"}}", Encoding.UTF8);
                File.WriteAllText(Path.Combine(netease, "lyric", "124"), "{\"nolyric\":true}", Encoding.UTF8);
                var neteaseSong = Song("netease", "客户端测试", 60);
                var found = new ClientLyrics(qq, netease).Read(neteaseSong, CancellationToken.None);
                check(found != null && found.Lines.Count == 2 && found.Lines[1].Seconds == 5 && found.Credit.StartsWith("网易云"),
                    "NetEase queue track leads to its cached lyric file");
                var instrumental = new ClientLyrics(qq, netease).Read(Song("netease", "另一首", 60), CancellationToken.None);
                check(instrumental != null && instrumental.Lines.Count == 0 && instrumental.Message.Length > 0, "NetEase instrumental tracks report pure music");

                int requests = 0;
                Func<string, CancellationToken, Task<string>> fetch = (address, token) => { Interlocked.Increment(ref requests); return Task.FromResult<string>(null); };
                var document = await new LyricsProvider(fetch, new ClientLyrics(qq, netease)).ReadAsync(neteaseSong, CancellationToken.None);
                check(document.FromClient && document.Lines.Count == 2 && requests == 0, "client cache lyrics are used without any online request");

                // A second queue entry with another id makes the match ambiguous.
                File.WriteAllText(Path.Combine(netease, "file", "history"),
                    "[{\"id\":\"125\",\"name\":\"客户端测试\",\"ar\":[{\"name\":\"ClearDesk 演示\"}],\"al\":{\"name\":\"演示专辑\"},\"dt\":60500}]", Encoding.UTF8);
                check(new ClientLyrics(qq, netease).Read(neteaseSong, CancellationToken.None) == null, "two cached tracks with the same metadata are ambiguous and show nothing");
                document = await new LyricsProvider(fetch, new ClientLyrics(qq, netease)).ReadAsync(neteaseSong, CancellationToken.None);
                check(!document.FromClient && document.Lines.Count == 0 && document.Message.Length > 0 && requests > 0,
                    "without a client match the provider asks online and reports the miss");
            }
            finally
            {
                try { Directory.Delete(root, true); } catch { }
            }
        }

        static byte[][][] Schedule(byte[] key)
        {
            var keys = new byte[3][][];
            for (int a = 0; a < 3; a++) { keys[a] = new byte[16][]; for (int b = 0; b < 16; b++) keys[a][b] = new byte[6]; }
            QrcCodec.DESHelper.TripleDESKeySetup(key, keys, QrcCodec.DESHelper.DECRYPT);
            return keys;
        }

        /// <summary>
        /// Standalone mode (--client-lyrics-test): fixture checks, then the real caches. It fails
        /// when a fixture check fails or when caches exist but none of them can be decoded.
        /// </summary>
        internal static void Live()
        {
            var report = new StringBuilder("ClearDesk " + BuildInfo.Version + " client lyrics test " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine);
            bool ok = true;
            try
            {
                Run((pass, name) => { if (!pass) ok = false; report.AppendLine((pass ? "PASS " : "FAIL ") + name); }).GetAwaiter().GetResult();
                ok &= LiveQQ(report);
                ok &= LiveNetEase(report);
            }
            catch (Exception e)
            {
                ok = false;
                report.AppendLine("FAIL " + e.GetType().Name + ": " + e.Message);
            }
            report.AppendLine(ok ? "RESULT PASS" : "RESULT FAIL");
            try { File.WriteAllText(Path.Combine(Program.Base, "client-lyrics-test.txt"), report.ToString(), new UTF8Encoding(true)); }
            catch { ok = false; }
            if (!ok) Environment.ExitCode = 1;
        }

        /// <summary>
        /// Decodes up to 200 QQ cache files and looks each one up again from the metadata in its
        /// name, as the widget would while the song plays.
        /// </summary>
        static bool LiveQQ(StringBuilder report)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tencent\\QQMusic\\QQMusicCache\\QQMusicLyricNew");
            if (!Directory.Exists(dir)) { report.AppendLine("SKIP QQ Music lyric cache not found"); return true; }
            int files = 0, decoded = 0, matched = 0, failed = 0;
            var reader = new ClientLyrics();
            foreach (string path in Directory.EnumerateFiles(dir, "*_qm.qrc").Take(200))
            {
                files++;
                try { if (ClientLyrics.ParseQrc(ClientLyrics.QrcDecode(ClientLyrics.ReadBounded(path))).Lines.Count > 0) decoded++; }
                catch (Exception) { failed++; continue; }
                string name = Path.GetFileName(path);
                name = name.Substring(0, name.Length - 7);
                Match m = Regex.Match(name, " - (\\d+) - ");
                int split = m.Success ? name.IndexOf(" - ", StringComparison.Ordinal) : -1;
                if (split < 0 || split >= m.Index) continue;
                var song = new MusicSnapshot { Source = "qq", Artist = name.Substring(0, split), Title = name.Substring(split + 3, m.Index - split - 3), Duration = TimeSpan.FromSeconds(double.Parse(m.Groups[1].Value)) };
                if (reader.Read(song, CancellationToken.None) != null) matched++;
            }
            report.AppendLine($"QQ files={files} decoded={decoded} failed={failed} found-by-metadata={matched}");
            bool ok = files == 0 || decoded > 0;
            report.AppendLine((ok ? "PASS " : "FAIL ") + "QQ Music cache files decode");
            return ok;
        }

        /// <summary>
        /// Reads every NetEase lyric file that a queue track points to, then looks the track up
        /// through the reader.
        /// </summary>
        static bool LiveNetEase(StringBuilder report)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetEase\\CloudMusic\\webdata");
            if (!Directory.Exists(dir)) { report.AppendLine("SKIP NetEase cache not found"); return true; }
            int tracks = 0, files = 0, parsed = 0, matched = 0;
            var reader = new ClientLyrics();
            foreach (string queue in new[] { "playingList", "queue", "fmPlay", "history" })
            {
                string path = Path.Combine(dir, "file", queue);
                if (!File.Exists(path)) continue;
                try
                {
                    foreach (var track in ClientLyrics.Tracks(ClientLyrics.Json(path, 4194304)).Take(200))
                    {
                        tracks++;
                        string id = ClientLyrics.Str(track, "id"), lyric = Path.Combine(dir, "lyric", id);
                        if (!Regex.IsMatch(id, @"^\d{1,20}$") || !File.Exists(lyric)) continue;
                        files++;
                        try { if (ClientLyrics.ParseNetEaseLyric(Encoding.UTF8.GetString(ClientLyrics.ReadBounded(lyric)).TrimStart('\uFEFF')) != null) parsed++; } catch { }
                        if (reader.Read(ClientLyrics.NetEaseTrack(track), CancellationToken.None) != null) matched++;
                    }
                }
                catch (Exception e) { report.AppendLine("NetEase " + queue + " unreadable: " + e.GetType().Name); }
            }
            report.AppendLine($"NetEase tracks={tracks} lyric-files={files} parsed={parsed} found-by-metadata={matched}");
            bool ok = files == 0 || parsed > 0;
            report.AppendLine((ok ? "PASS " : "FAIL ") + "NetEase cache lyric files parse");
            return ok;
        }
    }
}
