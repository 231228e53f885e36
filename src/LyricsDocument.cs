using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ClearDesk
{
    /// <summary>
    /// Timed lyrics: Lines are sorted by time, Plain holds the whole text. A non-empty Message
    /// marks a status document (not found, instrumental, mismatch) that is shown instead of lyrics.
    /// </summary>
    internal sealed class LyricsDocument
    {
        public List<LyricLine> Lines = new List<LyricLine>();
        public string Plain = "";
        public string Message = "";
        public string Credit = "";
        public bool FromClient;

        static readonly Regex Tag = new Regex(@"\[([^\[\]]*)\]");
        static readonly Regex Time = new Regex(@"^(\d{1,3}):(\d{1,2})(?:[.:](\d{1,3}))?$");
        static readonly Regex Key = new Regex(@"^(\d+|[A-Za-z#]+):");
        static readonly Regex Offset = new Regex(@"^offset:\s*([+-]?\d{1,7})\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// LRC parser. A line may carry several [mm:ss(.xx)] tags and is placed at each; lines
        /// with the same time are joined with " / " (original and translation); [offset:ms] moves
        /// every line earlier by ms. Tags with seconds of 60 or more are dropped. Text without any
        /// time tag gives no Lines, only Plain.
        /// </summary>
        public static LyricsDocument Parse(string lrcText)
        {
            var doc = new LyricsDocument();
            var timed = new List<KeyValuePair<long, string>>();
            var untimed = new List<string>();
            long offset = 0;
            foreach (string raw in (lrcText ?? "").Split('\n', '\r'))
            {
                string line = raw.Trim().TrimStart('\uFEFF');
                var stamps = new List<long>();
                bool tagged = false;
                int pos = 0;
                // Only leading tags count; the text starts after the last of them.
                for (Match m = Tag.Match(line); m.Success && m.Index == pos; m = m.NextMatch())
                {
                    pos = m.Index + m.Length;
                    string inner = m.Groups[1].Value.Trim();
                    // "key:value" tags are LRC (times, [ti:], [ar:], [offset:]); others such as
                    // "[Chorus]" or "[Verse 1: A]" are ordinary text.
                    tagged |= Key.IsMatch(inner);
                    Match t = Time.Match(inner);
                    if (t.Success)
                    {
                        int seconds = int.Parse(t.Groups[2].Value, CultureInfo.InvariantCulture);
                        if (seconds >= 60) continue;
                        string fraction = t.Groups[3].Value;
                        long ms = (long)int.Parse(t.Groups[1].Value, CultureInfo.InvariantCulture) * 60000 + seconds * 1000L
                            + (fraction.Length == 0 ? 0 : int.Parse(fraction.PadRight(3, '0'), CultureInfo.InvariantCulture));
                        stamps.Add(ms);
                        continue;
                    }
                    Match o = Offset.Match(inner);
                    if (o.Success) offset = long.Parse(o.Groups[1].Value, CultureInfo.InvariantCulture);
                }
                string text = line.Substring(pos).Trim();
                // Header tags and invalid times carry no lyric text, so such lines are dropped.
                if (stamps.Count > 0) foreach (long ms in stamps) timed.Add(new KeyValuePair<long, string>(ms, text));
                else if (!tagged && line.Length > 0) untimed.Add(line);
            }
            // OrderBy is stable, so lines sharing a time keep their file order when joined.
            foreach (var group in timed.Select(x => new KeyValuePair<long, string>(Math.Max(0, x.Key - offset), x.Value))
                         .OrderBy(x => x.Key).GroupBy(x => x.Key))
            {
                var parts = group.Select(x => x.Value).Where(x => x.Length > 0).ToList();
                doc.Lines.Add(new LyricLine { Seconds = group.Key / 1000.0, Text = string.Join(" / ", parts) });
            }
            doc.Plain = doc.Lines.Count > 0
                ? string.Join("\n", doc.Lines.Select(x => x.Text))
                : string.Join("\n", untimed);
            return doc;
        }

        /// <summary>
        /// Index of the line that is current at the position: the last line that has started, or
        /// -1 before the first line. Works in either direction, so a backward seek needs no state.
        /// </summary>
        public int At(TimeSpan position)
        {
            double seconds = position.TotalSeconds;
            int low = 0, high = Lines.Count - 1, found = -1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                if (Lines[middle].Seconds <= seconds) { found = middle; low = middle + 1; }
                else high = middle - 1;
            }
            return found;
        }

        /// <summary>
        /// Reads a local .lrc/.txt (at most ClientLyrics.Limit bytes). A byte order mark decides
        /// the encoding (UTF-8, UTF-16 LE/BE, UTF-32); without one the text must be valid UTF-8,
        /// else the system code page is used (older Chinese LRC files are GBK).
        /// </summary>
        public static LyricsDocument FromFile(string path)
        {
            byte[] bytes = ClientLyrics.ReadBounded(path);
            string text;
            using (var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true))
            {
                try { text = reader.ReadToEnd(); }
                catch (DecoderFallbackException) { text = Encoding.Default.GetString(bytes); }
            }
            LyricsDocument doc = Parse(text);
            doc.Credit = "本地歌词 · " + Path.GetFileName(path);
            return doc;
        }
    }
}
