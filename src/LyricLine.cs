/*
 * Pairs a seconds value with a text string in a plain data record that has no behavior of its own.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SW = System.Windows;
using DW = System.Drawing;
using SWC = System.Windows.Controls;
using WFI = System.Windows.Input;
using WFM = System.Windows.Media;
using WFS = System.Windows.Shapes;
using WSI = System.Windows.Interop;
using SMA = System.Windows.Media.Animation;
using SWB = System.Windows.Controls.Border;
using SWT = System.Windows.Controls.TextBlock;
using SWP = System.Windows.Controls.Panel;
using SP = System.Windows.Point;
using SSize = System.Windows.Size;
using DPoint = System.Drawing.Point;
using DSize = System.Drawing.Size;

namespace ClearDesk
{
    /// <summary>
    /// There is no constructor and no validation: Seconds stays 0 and Text stays null until a
    /// caller assigns them, so readers must allow a null Text.
    /// </summary>
    internal sealed class LyricLine { internal double Seconds; internal string Text; }
}
