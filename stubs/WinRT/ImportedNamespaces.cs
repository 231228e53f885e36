// Stand-in for the Windows Runtime: namespaces that files of src/ import with a `using` line but take no
// type from (ClearDesk.Native.cs, ClipboardPlugin.cs, RadioView.cs, Tests.Music.cs). A namespace exists only
// through a type, so each holds one internal type and nothing else. (Windows.Foundation.Collections is in
// Foundation.cs; Windows.UI.Notifications and Windows.Graphics.DirectX exist through their sub-namespaces.)

namespace Windows.Globalization { internal static class NamespaceAnchor { } }

namespace Windows.Graphics.Capture { internal static class NamespaceAnchor { } }

namespace Windows.Graphics.DirectX.Direct3D11 { internal static class NamespaceAnchor { } }

namespace Windows.Graphics.Imaging { internal static class NamespaceAnchor { } }

namespace Windows.Media.Capture { internal static class NamespaceAnchor { } }

namespace Windows.Media.MediaProperties { internal static class NamespaceAnchor { } }

namespace Windows.Media.Ocr { internal static class NamespaceAnchor { } }

namespace Windows.Media.Render { internal static class NamespaceAnchor { } }

namespace Windows.Security.Cryptography.DataProtection { internal static class NamespaceAnchor { } }

namespace Windows.UI.Notifications.Management { internal static class NamespaceAnchor { } }

namespace Windows.Web.Syndication { internal static class NamespaceAnchor { } }
