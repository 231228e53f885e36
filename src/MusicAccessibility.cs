/*
 * Wraps the MSAA IAccessible tree of a window to locate a media player's controls. FindPlayback
 * walks from the window's root, or else from same-process child windows, to a play or pause button
 * that has sibling buttons named pre and next. Other helpers read labels, find a seek bar, read
 * locations, set values and invoke default actions on the elements found. Every wrapped accessible
 * object is recorded so Dispose can release it, and child lists are cached per element. Window
 * must be called first, because FindPlayback's fallback uses the handle it stores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using ACC = Accessibility;

namespace ClearDesk {
    internal sealed class MusicAccessibility : IDisposable {
        [DllImport("oleacc.dll")]
        static extern int AccessibleObjectFromWindow(IntPtr window, uint objectId, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out ACC.IAccessible result);
        [DllImport("oleacc.dll")]
        static extern int AccessibleChildren(ACC.IAccessible parent, int start, int count,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] object[] children, out int obtained);
        delegate bool ChildCallback(IntPtr window, IntPtr parameter);
        [DllImport("user32.dll")]
        static extern bool EnumChildWindows(IntPtr parent, ChildCallback callback, IntPtr parameter);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        /// <summary>
        /// An element is either a full accessible object with Id 0 or a simple child addressed by a
        /// nonzero Id on its parent's IAccessible.
        /// </summary>
        internal sealed class Element {
            public ACC.IAccessible Accessible;
            public int Id;
            public Element Parent;
            public Element[] CachedChildren;
        }
        readonly List<object> owned = new List<object>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// The visit counter and the clock, which starts at construction, are shared by every walk
        /// on this instance, so the 1800-node and 1100 ms limits cap all searches together.
        /// </summary>
        int visited;
        IntPtr handle;
        Element Create(ACC.IAccessible accessible, int id, Element parent) {
            if (accessible == null) return null;
            owned.Add(accessible);
            return new Element { Accessible = accessible, Id = id, Parent = parent };
        }
        Element FromWindow(IntPtr window) {
            ACC.IAccessible raw;
            var iid = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
            if (AccessibleObjectFromWindow(window, unchecked((uint)-4), ref iid, out raw) < 0) return null;
            return Create(raw, 0, null);
        }
        public Element Window(IntPtr window) { handle = window; return FromWindow(window); }
        public Element FindPlayback(Element root) {
            var found = Walk(root, 0);
            if (found != null) return found;
            uint owner; GetWindowThreadProcessId(handle, out owner);
            var windows = new List<IntPtr>();
            // Only windows owned by the same process are kept, and returning false once 32 are
            // collected stops the enumeration.
            EnumChildWindows(handle, delegate (IntPtr window, IntPtr _) {
                uint p; GetWindowThreadProcessId(window, out p); if (p == owner) windows.Add(window); return windows.Count < 32;
            }, IntPtr.Zero);
            foreach (var v in windows) {
                found = Walk(FromWindow(v), 0);
                if (found != null) return found;
            }
            return null;
        }
        Element Walk(Element node, int depth) {
            // Depth, node count and elapsed time all bound the search, so a huge or slow tree
            // returns null instead of stalling.
            if (node == null || depth > 12 || ++visited > 1800 || clock.ElapsedMilliseconds > 1100) return null;
            var children = Children(node);
            foreach (var child in children) {
                var name = Name(child);
                if ((name == "pause" || name == "play") && IsButton(child)
                    && children.Any(e => IsButton(e) && Name(e) == "pre") && children.Any(e => IsButton(e) && Name(e) == "next"))
                    return child;
            }
            // Children are tried last-first, and the walk descends only into full objects that are
            // neither text nor buttons.
            foreach (var child in children.Reverse()) {
                if (child.Id == 0 && !IsText(child) && !IsButton(child)) { var found = Walk(child, depth + 1); if (found != null) return found; }
            }
            return null;
        }
        public Element[] Children(Element root) {
            if (root == null || root.Id != 0) return new Element[0];
            if (root.CachedChildren != null) return root.CachedChildren;
            // At most 250 children are requested; an empty list is returned if the count is zero
            // or the call fails.
            int count = Math.Min(250, root.Accessible.accChildCount);
            var raw = new object[count]; int fetched;
            if (count == 0 || AccessibleChildren(root.Accessible, 0, count, raw, out fetched) < 0) return new Element[0];
            var children = new List<Element>();
            for (int i = 0; i < fetched; i++)
                if (raw[i] is ACC.IAccessible obj) children.Add(Create(obj, 0, root));
                else if (raw[i] is int) children.Add(Create(root.Accessible, (int)raw[i], root));
            return root.CachedChildren = children.ToArray();
        }
        public Element Parent(Element element) { return element.Parent; }
        public IEnumerable<string> Labels(Element element, int depth) {
            if (element == null || depth < 0) yield break;
            var children = Children(element);
            // Leaves yield their own name and button subtrees are skipped, so labels come from
            // non-button elements down to the given depth.
            if (children.Length == 0) yield return Name(element);
            else foreach (var child in children) if (!IsButton(child)) foreach (var text in Labels(child, depth - 1)) yield return text;
        }
        public static string Name(Element e) { try { return e.Accessible.get_accName(e.Id) ?? ""; } catch { return ""; } }
        static int Role(Element e) { try { return Convert.ToInt32(e.Accessible.get_accRole(e.Id)); } catch { return 0; } }
        public static bool IsButton(Element e) { return Role(e) == 43; }
        public static bool IsText(Element e) { return Role(e) == 41; }
        public static bool IsSeekBar(Element e) { int role = Role(e); return role == 51 /*slider*/ || role == 48 /*progress bar*/ || Name(e).Contains("进度"); }
        public Element FindSeekBar(Element region, int depth) {
            if (region == null || depth < 0) return null;
            foreach (var child in Children(region)) {
                if (IsSeekBar(child)) return child;
                var found = FindSeekBar(child, depth - 1);
                if (found != null) return found;
            }
            return null;
        }
        public bool TrySetValue(Element e, string value) { try { e.Accessible.set_accValue(e.Id, value); return true; } catch { return false; } }
        public bool Location(Element e, out int left, out int top, out int width, out int height) {
            left = top = width = height = 0;
            // Success requires a width above 4 and a positive height, so collapsed or very thin
            // elements count as not located.
            try { e.Accessible.accLocation(out left, out top, out width, out height, e.Id); return width > 4 && height > 0; }
            catch { return false; }
        }
        public IntPtr Handle { get { return handle; } }
        public bool CanInvoke(Element e) {
            // An element counts as invocable only when the low bit of its state is clear and a
            // default action string exists.
            try { return e != null && (Convert.ToInt32(e.Accessible.get_accState(e.Id)) & 1) == 0 && !string.IsNullOrEmpty(e.Accessible.get_accDefaultAction(e.Id)); }
            catch { return false; }
        }
        public bool Invoke(Element e) { if (!CanInvoke(e)) return false; e.Accessible.accDoDefaultAction(e.Id); return true; }
        public void Dispose() {
            var released = new HashSet<object>();
            // The set skips duplicate entries so each COM object is released once, newest first.
            for (int i = owned.Count - 1; i >= 0; i--) if (released.Add(owned[i])) {
            if (Marshal.IsComObject(owned[i])) try { Marshal.FinalReleaseComObject(owned[i]); } catch { }
            } owned.Clear();
        }
    }
}
