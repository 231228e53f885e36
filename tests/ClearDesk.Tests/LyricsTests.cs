using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    public class LyricsTests
    {
        const string Demo = "ClearDesk 演示";

        [Fact]
        public void LrcParsesOffsetSeveralTagsAndJoinsSameTime()
        {
            var doc = LyricsDocument.Parse("[ti:Demo]\n[offset:500]\n[00:01.25][00:05.250]First\n[00:03]Middle\n[00:03]Translation\n[00:06]\n[00:99]Invalid");
            Assert.Equal(new[] { 0.75, 2.5, 4.75, 5.5 }, doc.Lines.Select(x => x.Seconds));
            Assert.Equal(new[] { "First", "Middle / Translation", "First", "" }, doc.Lines.Select(x => x.Text));
            Assert.Equal("First\nMiddle / Translation\nFirst\n", doc.Plain);
            Assert.Equal("", doc.Message);
        }

        [Fact]
        public void TextWithoutTimeTagsStaysUntimed()
        {
            var doc = LyricsDocument.Parse("[Chorus]\nplain\r\n[Verse 1: A]\n[ar:Someone]");
            Assert.Empty(doc.Lines);
            Assert.Equal("[Chorus]\nplain\n[Verse 1: A]", doc.Plain);
            Assert.Equal("", LyricsDocument.Parse(null).Plain);
        }

        [Fact]
        public void CurrentLineFollowsSeeksBothWays()
        {
            var doc = LyricsDocument.Parse("[00:10]b\n[00:00.5]a\n[01:00]c");
            Assert.Equal(-1, doc.At(TimeSpan.Zero));
            Assert.Equal(2, doc.At(TimeSpan.FromMinutes(5)));
            Assert.Equal(1, doc.At(TimeSpan.FromSeconds(10)));
            Assert.Equal(0, doc.At(TimeSpan.FromSeconds(9.99)));
            Assert.Equal(-1, new LyricsDocument().At(TimeSpan.FromSeconds(3)));
        }

        [Fact]
        public void LocalFileHonoursByteOrderMarkAndSizeLimit()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string path = Path.Combine(dir, "a.lrc");
                File.WriteAllText(path, "[00:00]本地歌词测试", Encoding.Unicode);
                var doc = LyricsDocument.FromFile(path);
                Assert.Equal("本地歌词测试", doc.Lines[0].Text);
                Assert.Contains("a.lrc", doc.Credit);
                File.WriteAllBytes(path, new byte[ClientLyrics.Limit + 1]);
                Assert.Throws<IOException>(() => LyricsDocument.FromFile(path));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void LrclibRecordForThisSongGivesItsLyrics()
        {
            var doc = LyricsProvider.Decode("Demo & Song", Demo, 60,
                "{\"trackName\":\"Demo & Song\",\"artistName\":\"ClearDesk 演示\",\"duration\":61.0,\"syncedLyrics\":\"[00:00]Line\",\"plainLyrics\":\"Line\"}");
            Assert.Single(doc.Lines);
            Assert.Equal("", doc.Message);
            Assert.Contains("LRCLIB", doc.Credit);
            var plain = LyricsProvider.Decode("Demo", Demo, 0, "[{\"trackName\":\"Demo\",\"artistName\":\"ClearDesk 演示\",\"duration\":200,\"syncedLyrics\":null,\"plainLyrics\":\"Only text\"}]");
            Assert.Equal("Only text", plain.Plain);
            Assert.Empty(plain.Lines);
        }

        [Fact]
        public void LrclibRecordForAnotherSongIsRejected()
        {
            const string other = "{\"trackName\":\"Other\",\"artistName\":\"ClearDesk 演示\",\"duration\":60,\"syncedLyrics\":\"[00:00]Wrong\"}";
            var mismatch = LyricsProvider.Decode("Different song", Demo, 60, other);
            Assert.Empty(mismatch.Lines);
            Assert.NotEqual("", mismatch.Message);
            Assert.Empty(LyricsProvider.Decode("Other", "Someone else", 60, other).Lines);
            Assert.Empty(LyricsProvider.Decode("Other", Demo, 200, other).Lines);
            Assert.NotEqual("", LyricsProvider.Decode("Other", Demo, 60, "[]").Message);
            Assert.NotEqual("", LyricsProvider.Decode("Other", Demo, 60, null).Message);
        }

        [Fact]
        public void SearchResultsPreferTheMatchingSyncedRecord()
        {
            var doc = LyricsProvider.Decode("Song", Demo, 60, "[" +
                "{\"trackName\":\"Song\",\"artistName\":\"Nobody\",\"duration\":60,\"syncedLyrics\":\"[00:00]stranger\"}," +
                "{\"trackName\":\"Song\",\"artistName\":\"ClearDesk 演示\",\"duration\":60,\"plainLyrics\":\"plain\"}," +
                "{\"trackName\":\"Song (Live)\",\"artistName\":\"ClearDesk 演示\",\"duration\":60,\"syncedLyrics\":\"[00:00]live\"}," +
                "{\"trackName\":\"Song\",\"artistName\":\"ClearDesk 演示\",\"duration\":60,\"syncedLyrics\":\"[00:00]right\"}]");
            Assert.Equal("right", doc.Lines.Single().Text);
            var instrumental = LyricsProvider.Decode("Song", Demo, 60, "{\"trackName\":\"Song\",\"artistName\":\"ClearDesk 演示\",\"duration\":60,\"instrumental\":true}");
            Assert.Empty(instrumental.Lines);
            Assert.NotEqual("", instrumental.Message);
        }

        [Fact]
        public void ClientCacheScorePrefersExactAndRejectsOtherSongs()
        {
            int exact = ClientLyrics.MatchScore("Song", "A & B", 60, "Song", "B/A", 61);
            int live = ClientLyrics.MatchScore("Song", "A & B", 60, "Song (Live)", "A", 61);
            Assert.True(live >= 0 && exact > live);
            Assert.True(ClientLyrics.MatchScore("Song", "A", 0, "Song", "A", 300) >= 0);
            // File names replace characters Windows forbids: "Re: Zero" is cached as "Re_ Zero".
            Assert.True(ClientLyrics.MatchScore("Re: Zero", "A", 60, "Re_ Zero", "A", 60) >= 0);
            Assert.Equal(-1, ClientLyrics.MatchScore("Song", "A", 60, "Song", "A", 64));
            Assert.Equal(-1, ClientLyrics.MatchScore("Song", "A", 60, "Song", "C", 60));
            Assert.Equal(-1, ClientLyrics.MatchScore("Song", "A", 60, "Other", "A", 60));
            Assert.Equal(-1, ClientLyrics.MatchScore("", "A", 60, "", "A", 60));
        }

        static byte[][][] Schedule(byte[] key)
        {
            var keys = new byte[3][][];
            for (int a = 0; a < 3; a++) { keys[a] = new byte[16][]; for (int b = 0; b < 16; b++) keys[a][b] = new byte[6]; }
            QrcCodec.DESHelper.TripleDESKeySetup(key, keys, QrcCodec.DESHelper.DECRYPT);
            return keys;
        }

        [Fact]
        public void QrcCipherDecryptsStandardDesKnownAnswer()
        {
            byte[] k = { 0x13, 0x34, 0x57, 0x79, 0x9B, 0xBC, 0xDF, 0xF1 }, plain = new byte[8];
            QrcCodec.DESHelper.TripleDESCrypt(new byte[] { 0x85, 0xE8, 0x13, 0x54, 0x0F, 0x0A, 0xB4, 0x05 }, plain, Schedule(k.Concat(k).Concat(k).ToArray()));
            Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF }, plain);
        }

        [Fact]
        public void QrcCipherUndoesPlatformTripleDesEde()
        {
            var random = new Random(9);
            byte[] key = Encoding.ASCII.GetBytes("ClearDesk lyric test key"), data = new byte[64];
            random.NextBytes(data);
            byte[] sealedData;
            using (var des = TripleDES.Create())
            {
                des.Mode = CipherMode.ECB; des.Padding = PaddingMode.None; des.Key = key;
                using (var e = des.CreateEncryptor()) sealedData = e.TransformFinalBlock(data, 0, data.Length);
            }
            var keys = Schedule(key);
            byte[] block = new byte[8], output = new byte[64];
            for (int i = 0; i < 64; i += 8)
            {
                Buffer.BlockCopy(sealedData, i, block, 0, 8);
                QrcCodec.DESHelper.TripleDESCrypt(block, block, keys);
                Buffer.BlockCopy(block, 0, output, i, 8);
            }
            Assert.Equal(data, output);
            // A wrong key leaves garbage.
            var wrong = (byte[])key.Clone(); wrong[20] ^= 0x02;
            QrcCodec.DESHelper.TripleDESCrypt(sealedData.Take(8).ToArray(), block, Schedule(wrong));
            Assert.NotEqual(data.Take(8), block);
        }
    }
}
