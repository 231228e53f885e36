/*
 * Data shapes for clipboard history: ClipEntry is one captured item, ClipboardConfig holds the
 * pause and persist switches, and ClipboardSaved carries the saved history as a single protected
 * string.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Automation;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media.Ocr;
using Windows.Media.Render;
using Windows.Storage.Streams;
using Windows.Web.Syndication;
using System.Web;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography.DataProtection;
using TextDataFormat=System.Windows.TextDataFormat;
using Clipboard=System.Windows.Clipboard;
using ClipboardFormat=System.Windows.DataFormats;
using System.Windows.Automation.Text;

namespace ClearDesk {
 /// <summary>
 /// Each entry gets a new 32-hex-digit id, defaults to kind "text", and ScriptIgnore keeps Png
 /// bytes out of JavaScriptSerializer output.
 /// </summary>
 public class ClipEntry{public string Id=Guid.NewGuid().ToString("N"),Kind="text",Text="",Hash="",Time="";public bool Pinned;[ScriptIgnore]public byte[] Png;}
 public class ClipboardConfig{public bool Paused,Persist;}
 public class ClipboardSaved{public string Protected="";}
}
