/*
 * Keeps desktop shortcuts as plain path or address references and supplies the rules for them:
 * classifying a target, turning typed text into a web address, deriving a display name, adding
 * without duplicates, reordering, and sizing the icon grid. LauncherData holds the list and icon
 * size, and LauncherLogic keeps no state of its own, working only on the data it is handed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace ClearDesk {
    // A shortcut shown on the desktop. Only references are stored;
    // the files themselves are never moved, copied, or changed.
    public class LauncherItem {
        public string Id=Guid.NewGuid().ToString("N");
        public string Path="";
        public string Name="";
    }
    public class LauncherData {
        public List<LauncherItem> Items=new List<LauncherItem>();
        public int IconSize=44;
    }

    internal static class LauncherLogic {
        /// <summary>
        /// Checks run in order, so an http(s) address never reaches the disk test, and an existing
        /// folder beats any extension: a directory named tools.exe gives folder, while a missing
        /// run.cmd gives app.
        /// </summary>
        internal static string Classify(string path) {
            string p=(path??"").Trim();
            if(p.StartsWith("http://",StringComparison.OrdinalIgnoreCase)||p.StartsWith("https://",StringComparison.OrdinalIgnoreCase)) return "url";
            if(p.StartsWith("shell:",StringComparison.OrdinalIgnoreCase)) return "app";
            if(Directory.Exists(p)) return "folder";
            string ext=System.IO.Path.GetExtension(p).ToLowerInvariant();
            if(ext==".exe"||ext==".lnk"||ext==".bat"||ext==".cmd") return "app";
            return "file";
        }
        // Accepts anything that looks like a web address; otherwise null.
        internal static string NormalizeUrl(string text) {
            string t=(text??"").Trim();
            if(t.Length==0||t.Contains(" ")) return null;
            if(!t.Contains("://")) t="https://"+t;
            Uri u; if(!Uri.TryCreate(t,UriKind.Absolute,out u)) return null;
            if(u.Scheme!="http"&&u.Scheme!="https") return null;
            if(!u.Host.Contains(".")&&u.Host!="localhost") return null;
            return u.AbsoluteUri;
        }
        internal static string NameFor(string path) {
            if(Classify(path)=="url") {
                Uri u; if(!Uri.TryCreate(path,UriKind.Absolute,out u)) return path;
                return u.Host.StartsWith("www.")?u.Host.Substring(4):u.Host;
            }
            if(path.StartsWith(@"shell:AppsFolder\",StringComparison.OrdinalIgnoreCase)) return path.Substring(17);
            string n=System.IO.Path.GetFileNameWithoutExtension(path.TrimEnd('\\','/'));
            return n.Length>0?n:path;
        }
        /// <summary>
        /// Quotes around pasted paths are removed first. Null means empty input, a list already
        /// holding 60 items, or a path already present when case is ignored.
        /// </summary>
        internal static LauncherItem Add(LauncherData data,string path,string name=null) {
            string p=(path??"").Trim().Trim('"');
            if(p.Length==0||data.Items.Count>=60) return null;
            if(data.Items.Any(i=>string.Equals(i.Path,p,StringComparison.OrdinalIgnoreCase))) return null;
            var item=new LauncherItem{Path=p,Name=string.IsNullOrWhiteSpace(name)?NameFor(p):name.Trim()};
            data.Items.Add(item); return item;
        }
        internal static bool Move(List<LauncherItem> items,int index,int delta) {
            int to=index+delta;
            if(index<0||index>=items.Count||to<0||to>=items.Count) return false;
            var it=items[index]; items.RemoveAt(index); items.Insert(to,it);
            return true;
        }
        /// <summary>
        /// Each cell is the icon plus 28 units: a width of 300 with icon size 44 gives 300/72,
        /// truncated to 4 columns, and the result is never below 1.
        /// </summary>
        internal static int Columns(double width,int iconSize) { return Math.Max(1,(int)(width/(iconSize+28))); }
    }
}
