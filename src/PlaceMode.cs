/*
 * Three placement modes: default, desktop click, or last right click.
 */
namespace ClearDesk;

public enum PlaceMode { Default, DesktopClick, LastRightClick }
