using System;
using System.Linq;

namespace ClearDesk
{
    /// <summary>The parts of the icon rules that need no image: which executables are hosts,
    /// when pixels count as blank, and the letter and tone of the letter tile.</summary>
    internal static class AppIconLogic
    {
        /// <summary>Processes that show other apps' windows; their own icon is never the app's.</summary>
        static readonly string[] Hosts = { "applicationframehost.exe", "wwahost.exe" };

        internal static bool IsHostExe(string exe)
        {
            if (string.IsNullOrEmpty(exe)) return false;
            // The file name is cut at either separator, so a Windows path reads the same anywhere.
            string leaf = exe.Substring(Math.Max(exe.LastIndexOf('\\'), exe.LastIndexOf('/')) + 1).Trim().ToLowerInvariant();
            return Hosts.Contains(leaf);
        }

        /// <summary>BGRA pixels are blank when no pixel is more than faintly visible (alpha below 8).</summary>
        internal static bool IsBlank(byte[] bgra)
        {
            if (bgra == null) return true;
            for (int i = 3; i < bgra.Length; i += 4) if (bgra[i] >= 8) return false;
            return true;
        }

        /// <summary>The first letter or digit of the name, upper-cased ("?" when there is none).</summary>
        internal static string Letter(string name)
        {
            if (name != null)
                for (int i = 0; i < name.Length; i++)
                {
                    if (char.IsHighSurrogate(name[i]) && i + 1 < name.Length && char.IsLetterOrDigit(name, i)) return name.Substring(i, 2);
                    if (char.IsLetterOrDigit(name[i])) return char.ToUpperInvariant(name[i]).ToString();
                }
            return "?";
        }

        /// <summary>A stable colour index for the name (FNV-1a of the lower-cased name), so an app
        /// keeps its tile colour from run to run.</summary>
        internal static int Tone(string name, int count)
        {
            uint hash = 2166136261;
            foreach (char c in (name ?? "").Trim().ToLowerInvariant()) { hash ^= c; hash *= 16777619; }
            return count <= 0 ? 0 : (int)(hash % (uint)count);
        }
    }
}
