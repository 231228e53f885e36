/*
 * Holds the application options as public fields with defaults, along with the lists and
 * dictionaries of boxes, notes, widgets, pins and launchpad entries. ManualPlace builds a GeoPlace
 * from the manual weather-location fields when manual mode is on.
 */
using System;
using System.Collections.Generic;
namespace ClearDesk
{
public class Settings
    {
        public bool AutoHide;
        public bool Taskbar, TaskbarFade, Animation;
        public bool Calendar, Weather, Almanac, Music = false;
        public bool WeatherOnline = false, HideAtStart = false;
        public bool GpuRendering, AllowUnverifiedTaskbar;
        public bool DockAutoHide, QuickControls, TopTaskbarAutoHide, LiveDesktopBlur = false;
        public bool MusicLyrics = false;
        public bool WeatherManual = false;
        public double ManualLat = 0, ManualLon = 0;
        /// <summary>
        /// Returns null when manual mode is off or when the fields give neither a displayable name
        /// nor coordinates.
        /// </summary>
        internal GeoPlace? ManualPlace() {
            if (!WeatherManual) return null;
            // Null name fields become empty strings before they reach the GeoPlace.
            var p = new GeoPlace { Kind = "manual", Province = ManualProvince ?? "", City = ManualCity ?? "",
                District = ManualDistrict ?? "", CountryCode = ManualCountry ?? "", Source = "手动选择" };
            // Coordinates are applied only when they are not both zero and lie within ±90 latitude
            // and ±180 longitude. (0,0) counts as unset, and (95, 10) is ignored, leaving only the
            // names.
            if (ManualLat != 0 || ManualLon != 0) { if (Math.Abs(ManualLat) <= 90 && Math.Abs(ManualLon) <= 180) { p.Lat = ManualLat; p.Lon = ManualLon; } }
            return p.Display.Length > 0 || p.HasCoords ? p : null;
        }
        public bool Icons = true, RestoreOnInput = true, RestoreAnimation = true;
        public bool Dock = true, Clock = true, Performance = true;
        public int ConfigVersion = 1;
        public bool Magnet = true;
        public bool DesktopMenu = true;
        public bool ModernMenu = true;
        public int IdleSeconds = 20;
    public int DockSize = 48;
    public int AnimationMs = 400;
    public double DockOffset = 12;
    public string MusicSource = "auto";
    public Dictionary<string, string> MusicLyricFiles = new();
    public List<BoxData> Boxes = new();
        public List<string> Pins = new();
        public Dictionary<string, BoxData> Widgets = new();
        public List<string> ToolWidgets = new();
        public List<BoxData> Notes = new();
        public List<string> LaunchpadItems = new(), LaunchpadHidden = new();
        public bool AutoUpdateCheck = true;
        public string UpdateSource = "";
        public string SkipVersion = "";
        public string LastUpdateCheck = "";
        public string RemindAfter = "";
        public string UpdateRedirect = "";
        public List<string> UpdateMirrors = new();
        public bool WeatherSystemLocation = true;
        public string ManualProvince = "";
        public string ManualCity = "";
        public string ManualDistrict = "";
        public string ManualCountry = "CN";
    }
}
