using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace ClearDesk;

/// <summary>Draws text at its scale-multiplied size and shrinks it back with a layout transform,
/// so glyphs are rasterised at whole pixels on scaled displays.</summary>
internal static class CrispText
{
    private static readonly DependencyProperty BaseSize =
        DependencyProperty.RegisterAttached("CrispBaseSize", typeof(double), typeof(CrispText), new PropertyMetadata(0.0));

    private static readonly DependencyProperty AppliedSize =
        DependencyProperty.RegisterAttached("CrispAppliedSize", typeof(double), typeof(CrispText), new PropertyMetadata(0.0));

    /// <summary>Selected by the CLEARDESK_CRISPTEXT environment variable, for this process only.</summary>
    internal static bool Enabled = Environment.GetEnvironmentVariable("CLEARDESK_CRISPTEXT") == "1";

    /// <summary>Test hook that switches the conversion off regardless of Enabled.</summary>
    internal static bool TestDisable;

    /// <summary>Conversion happens only where the window is genuinely scaled. At or near 100%
    /// the normal engine stays untouched.</summary>
    internal static bool Needed(double scale) => Math.Abs(scale - 1.0) >= 0.02 && scale > 0.2 && scale < 10.0;

    /// <summary>The font size the glyphs are rasterised at. Rounded so the converted size is an
    /// integer number of pixels.</summary>
    internal static double FontFor(double design, double scale) => Math.Max(1, Math.Round(design * scale));

    /// <summary>Apply to every block of text in a tree. Returns how many were changed.</summary>
    internal static int Apply(DependencyObject root, double scale)
    {
        int changed = 0;
        // When off, Update still runs on every block so earlier conversions are undone.
        bool on = Enabled && Needed(scale) && !TestDisable;
        var list = new List<TextBlock>();
        Collect(root, list);
        foreach (var tb in list) if (Update(tb, scale, on)) changed++;
        return changed;
    }

    private static void Collect(DependencyObject o, List<TextBlock> list)
    {
        if (o is TextBlock tb) list.Add(tb);
        // Only the logical tree is walked, so text that exists only inside control templates is
        // not converted.
        foreach (var child in LogicalTreeHelper.GetChildren(o))
            if (child is DependencyObject d) Collect(d, list);
    }

    private static bool Update(TextBlock tb, double s, bool on)
    {
        double design = (double)tb.GetValue(BaseSize);
        double applied = (double)tb.GetValue(AppliedSize);
        double current = tb.FontSize;
        bool marked = design > 0;

        // Somebody changed FontSize after we converted — their value is the new design size.
        if (marked && Math.Abs(current - applied) > 0.001) design = current;
        // Never marked: the current size is the design size.
        else if (!marked) design = current;

        // Returning early here means nothing that was never converted is ever touched while the
        // conversion is off.
        if (!marked && !on) return false;

        // Text controls can carry their own transform. Stacking another scale on top of it would
        // corrupt it, so a user-supplied transform always wins.
        var existing = tb.LayoutTransform as ScaleTransform;
        // The transform check applies only to unmarked blocks, since marked ones hold the
        // ScaleTransform put there on an earlier pass.
        if (!marked && tb.LayoutTransform != null && tb.LayoutTransform != Transform.Identity) return false;

        // Never overwrite a bound size.
        if (BindingOperations.IsDataBound(tb, TextBlock.FontSizeProperty)) return false;

        if (on)
        {
            double ls = FontFor(design, s);
            double inv = 1.0 / s;
            // If size and transform already match this scale, nothing is written and the block is
            // not counted as changed.
            if (marked && Math.Abs(current - ls) < 0.001 && existing != null && Math.Abs(existing.ScaleX - inv) < 1e-9)
                return false;
            // The design size is stored before FontSize is overwritten so a later pass can get it
            // back.
            tb.SetValue(BaseSize, design);
            tb.SetValue(AppliedSize, ls);
            tb.FontSize = ls;
            tb.LayoutTransform = new ScaleTransform(inv, inv);
            TextOptions.SetTextFormattingMode(tb, TextFormattingMode.Display);
            return true;
        }

        // Back to unconverted.
        tb.FontSize = design;
        // Identity rather than null is set, which the unmarked-transform check also accepts.
        tb.LayoutTransform = Transform.Identity;
        tb.ClearValue(TextOptions.TextFormattingModeProperty);
        tb.ClearValue(BaseSize);
        tb.ClearValue(AppliedSize);
        return true;
    }

    internal static double Base(TextBlock tb)
    {
        double design = (double)tb.GetValue(BaseSize);
        // Unconverted blocks have no stored design size, so their current FontSize is returned.
        return design > 0 ? design : tb.FontSize;
    }
}
