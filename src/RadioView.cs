/*
 * Six view states: loading, on, off, denied, missing or disabled.
 */
using Windows.Globalization;
using Windows.UI.Notifications.Management;

namespace ClearDesk;

internal enum RadioView { Loading, On, Off, Denied, Missing, Disabled }
