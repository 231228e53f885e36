// Stand-in for the Windows Runtime (Windows.ApplicationModel, Windows.Management.Deployment): the package
// look-up src/ClearDesk.cs does for the Windows 11 context menu's status. This PC has no package installed
// for any user.
using System.Collections.Generic;
using Windows.ApplicationModel;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public sealed class PackageId
    {
        PackageId() { }

        public string Name { get; }
    }

    /// <summary>An installed package. The stand-in's package manager finds none, so none is ever made.</summary>
    public sealed class Package
    {
        Package() { }

        public PackageId Id { get; }

        /// <summary>The external location the package was registered with; null when it has none.</summary>
        public StorageFolder EffectiveExternalLocation { get; }
    }
}

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        /// <summary>The packages installed for the user (the current user for an empty SID): none on this PC.</summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            return new Package[0];
        }
    }
}
