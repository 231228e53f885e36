/*
 * Holds one power source's reading; missing values stay null, and ToString prints a fixed fallback
 * label instead of inventing a number.
 */
namespace ClearDesk {
    /// <summary>A single power source. Unknown percentages stay unknown instead of guessed.</summary>
    internal sealed class BatteryReading {
        public string Key = "", Name = "", Kind = "", Source = "";
        public int? Percent;
        public bool? Charging;
        public string Level;
        public string Note;
        /// <summary>
        /// True when either an exact Percent or a coarse Level text is present.
        /// </summary>
        public bool Readable => Percent.HasValue || Level != null;
        public override string ToString() =>
            Name + " [" + Kind + "] " + (Percent.HasValue ? Percent + "%" : (Level ?? "不支持读取电量")) +
            (Charging == true ? " 充电中" : "") + " (" + Source + (Note != null ? "；" + Note : "") + ")";
    }
}
