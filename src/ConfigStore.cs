/*
 * Loads and saves the Settings object as JSON on disk, and copes with files that another process
 * holds open. Load tries the main file, then its .bak and .tmp siblings, reading each through
 * ReadShared, which retries locked reads with growing sleeps. It reports whether the main file was
 * blocked or corrupt. Write serializes and round-trip checks the JSON, writes it to .tmp, then
 * swaps it in with File.Replace so the old file becomes .bak, which produces the fallbacks Load
 * reads. Sanitize and Migrate repair loaded settings in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ClearDesk
{
	internal static class ConfigStore
	{
		/// <summary>
		/// Called with the attempt index at the start of every write attempt. Because it sits
		/// inside the try, an IOException or UnauthorizedAccessException it throws is retried like
		/// a file error.
		/// </summary>
		internal static Action<int> BeforeWrite;
		/// <summary>
		/// Called with the path and attempt index before every read attempt, inside the same retry
		/// handling as the read itself.
		/// </summary>
		internal static Action<string, int> BeforeRead;

		internal static JavaScriptSerializer Json()
		{
			return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };
		}

		/// <summary>
		/// Returns the file's text, or null when the file or its directory is absent. Access and IO
		/// errors are retried, so there are up to retries + 1 reads in total before the last error
		/// is rethrown.
		/// </summary>
		internal static string ReadShared(string path, int retries, int delayMs)
		{
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					if (BeforeRead != null) BeforeRead(path, attempt);
					if (!File.Exists(path)) return null;
					// Sharing ReadWrite and Delete lets the read succeed while another process has
					// the file open for writing or is replacing it.
					using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
						FileShare.ReadWrite | FileShare.Delete))
					using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false), true))
					{
						return reader.ReadToEnd();
					}
				}
				catch (FileNotFoundException) { return null; }
				catch (DirectoryNotFoundException) { return null; }
				catch (System.UnauthorizedAccessException)
				{
					if (attempt >= retries) throw;
					// With delayMs 250 the sleeps are 145, 270, 395 ms and so on, capped at 1000
					// from the eighth attempt.
					Thread.Sleep(Math.Min(1000, delayMs * (attempt + 1) / 2 + 20));
				}
				catch (IOException)
				{
					if (attempt >= retries) throw;
					Thread.Sleep(Math.Min(1000, delayMs * (attempt + 1) / 2 + 20));
				}
			}
		}

		private static Settings Parse(string text)
		{
			// Empty or whitespace text yields null rather than an exception, so Load can count an
			// empty main file as corrupt.
			if (string.IsNullOrWhiteSpace(text)) return null;
			return Json().Deserialize<Settings>(text);
		}

		internal sealed class LoadResult
		{
			public Settings S;
			public string Source;
			public bool Existed;
			public bool Blocked;
			public bool Corrupt;
			public string Note = "";
		}

		/// <summary>
		/// The result's S stays null when no candidate parses. Existed is true if the main file was
		/// read or threw. A missing main file with no usable fallback leaves Note empty.
		/// </summary>
		internal static LoadResult Load(string config)
		{
			LoadResult result = new LoadResult();
			string firstError = null;
			string[] candidates = { config, config + ".bak", config + ".tmp" };
			for (int i = 0; i < candidates.Length; i++)
			{
				string path = candidates[i];
				string text;
				try
				{
					// The main file gets ReadRetries extra attempts (13 reads by default). The
					// fallbacks get only 2 extra attempts.
					text = ReadShared(path, i == 0 ? ReadRetries : 2, ReadDelayMs);
				}
				catch (Exception readEx)
				{
					// A read that still fails after retries means the file is present but locked.
					// Read failures on fallbacks are skipped silently.
					if (i == 0) { result.Existed = true; result.Blocked = true; firstError = readEx.Message; }
					continue;
				}
				if (text == null) continue;
				if (i == 0) result.Existed = true;
				Settings parsed = null;
				try { parsed = Parse(text); }
				catch (Exception ex)
				{
					if (i == 0) { result.Corrupt = true; firstError = ex.Message; }
				}
				if (parsed != null)
				{
					result.S = parsed;
					result.Source = path;
					if (i == 0) { result.Blocked = false; result.Corrupt = false; }
					else result.Note = "settings.json " + (result.Blocked ? "暂时读不了（被占用）" : "已损坏或为空")
						+ "，已从 " + Path.GetFileName(path) + " 恢复" + (firstError != null ? "：" + firstError : "");
					return result;
				}
				// Parse returns null without throwing for blank text, so an empty main file is
				// marked corrupt here.
				if (i == 0 && !result.Corrupt && string.IsNullOrWhiteSpace(text)) result.Corrupt = true;
			}
			// When nothing parsed, Blocked takes precedence over Corrupt in the note.
			if (result.Blocked)
				result.Note = "settings.json 被其他程序占用，暂时读不了：" + firstError
					+ "。ClearDesk 先用默认设置运行，但不会改写这个文件，稍后会自动重试。";
			else if (result.Corrupt)
				result.Note = "settings.json 已损坏（" + firstError + "），没有可用的备份，使用默认设置。";
			return result;
		}

		/// <summary>
		/// Returns true if any value was changed. It expects Boxes, Notes and Widgets to be
		/// non-null. Boxes reset to 70,100 and 420×300, notes to 300×300.
		/// </summary>
		internal static bool Sanitize(Settings s)
		{
			bool fixedAny = false;
			Action<BoxData, double, double, double, double> one = (b, x, y, w, h) =>
			{
				if (b == null) return;
				// X and Y are reset together, so a box is never left half moved.
				if (Bad(b.X) || Bad(b.Y)) { b.X = x; b.Y = y; fixedAny = true; }
				if (Bad(b.Width) || b.Width <= 0) { b.Width = w; fixedAny = true; }
				if (Bad(b.Height) || b.Height <= 0) { b.Height = h; fixedAny = true; }
				if (Bad(b.Scale)) { b.Scale = 1; fixedAny = true; }
				if (Bad(b.CustomW)) { b.CustomW = 0; fixedAny = true; }
				if (Bad(b.CustomH)) { b.CustomH = 0; fixedAny = true; }
				if (Bad(b.BgOpacity)) { b.BgOpacity = 1; fixedAny = true; }
				if (Bad(b.BgDim)) { b.BgDim = 0.25; fixedAny = true; }
			};
			foreach (BoxData b in s.Boxes) one(b, 70, 100, 420, 300);
			foreach (BoxData b in s.Notes) one(b, 70, 100, 300, 300);
			// Keys are collected first and removed after the loop, because removing while
			// enumerating the dictionary would throw.
			List<string> drop = new List<string>();
			foreach (KeyValuePair<string, BoxData> kv in s.Widgets)
			{
				BoxData b = kv.Value;
				if (b == null) { drop.Add(kv.Key); continue; }
				if (Bad(b.X) || Bad(b.Y) || Bad(b.Width) || Bad(b.Height) || b.Width <= 0 || b.Height <= 0)
				{ drop.Add(kv.Key); continue; }
				// A widget passes its own geometry as defaults, so only its scale, custom size and
				// background fields can change.
				one(b, b.X, b.Y, b.Width, b.Height);
			}
			foreach (string k in drop) { s.Widgets.Remove(k); fixedAny = true; }
			if (Bad(s.DockOffset)) { s.DockOffset = 12; fixedAny = true; }
			if (Bad(s.ManualLat)) { s.ManualLat = 0; fixedAny = true; }
			if (Bad(s.ManualLon)) { s.ManualLon = 0; fixedAny = true; }
			return fixedAny;
		}

		private static bool Bad(double v)
		{
			// For example 1e8 and NaN are bad, while -5e6 is accepted.
			return double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > 10000000;
		}

		/// <summary>
		/// Rebuilds Widgets with lower-cased, case-insensitive keys and drops null entries. On a
		/// collision an all-lowercase key wins whatever the order: "Clock" then "clock" keeps
		/// clock's box, and so does the reverse. Between two mixed-case variants the first one
		/// enumerated stays.
		/// </summary>
		internal static void Migrate(Settings s)
		{
			Dictionary<string, BoxData> fresh = new Dictionary<string, BoxData>(StringComparer.OrdinalIgnoreCase);
			foreach (KeyValuePair<string, BoxData> kv in s.Widgets)
			{
				if (kv.Value == null) continue;
				BoxData existing;
				if (!fresh.TryGetValue(kv.Key, out existing) || kv.Key == kv.Key.ToLowerInvariant())
					fresh[kv.Key.ToLowerInvariant()] = kv.Value;
			}
			s.Widgets = fresh;
		}

		internal static int ReadRetries = 12;
		internal static int ReadDelayMs = 250;
		internal static int WriteRetries = 8;

		/// <summary>
		/// Returns false with error set on a serialization failure or when all attempts fail.
		/// Exceptions other than IO or access errors propagate.
		/// </summary>
		internal static bool Write(string config, Settings s, out string error)
		{
			error = null;
			string json;
			try
			{
				json = Json().Serialize(s);
				// If the JSON does not read back, Sanitize repairs the caller's object and the
				// value is serialized once more. A second failure reaches the outer catch.
				try { Json().Deserialize<Settings>(json); }
				catch
				{
					Sanitize(s);
					json = Json().Serialize(s);
					Json().Deserialize<Settings>(json);
				}
			}
			catch (Exception ex)
			{
				error = "设置无法序列化：" + ex.Message;
				return false;
			}

			string dir = Path.GetDirectoryName(config);
			string tmp = config + ".tmp";
			byte[] bytes = new UTF8Encoding(false).GetBytes(json);
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					if (BeforeWrite != null) BeforeWrite(attempt);
					Directory.CreateDirectory(dir);
					using (FileStream stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						stream.Write(bytes, 0, bytes.Length);
						// Flushing to disk before the swap ensures the replaced file holds the
						// complete content.
						stream.Flush(true);
					}
					// The first save has no existing file to replace, so it uses Move instead.
					if (File.Exists(config)) File.Replace(tmp, config, config + ".bak");
					else File.Move(tmp, config);
					return true;
				}
				catch (Exception ex)
				{
					if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw;
					// WriteRetries counts total attempts (8), unlike ReadShared's extra retries.
					// The sleeps are 40, 160, 360 and 640 ms, then capped at 800.
					if (attempt >= WriteRetries - 1) { error = ex.Message; return false; }
					Thread.Sleep(Math.Min(800, 40 * (attempt + 1) * (attempt + 1)));
				}
			}
		}
	}
}
