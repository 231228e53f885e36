namespace ClearDesk
{
    /// <summary>Stored settings of the battery widget.</summary>
    public sealed class BatteryData
    {
        // Off by default: a balloon only once the user asks for it from the widget menu.
        public bool LowAlert = false;
        // At or below this percentage a bar turns red and, with LowAlert, a balloon is shown.
        public int Threshold = 20;
        // Devices whose level cannot be read are listed as "不支持读取电量".
        public bool ShowUnsupported = true;
    }
}
