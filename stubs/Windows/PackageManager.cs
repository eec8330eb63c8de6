// Stand-in for Windows package deployment (Windows.Management.Deployment, Windows.ApplicationModel):
// the installed packages are the folders of the Packages folder in the local application data, one per
// package family name, as Windows lays them out. Only the members that MainService calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Windows.ApplicationModel
{
    public class PackageId
    {
        public string FamilyName { get; internal set; }
    }

    public class Package
    {
        public PackageId Id { get; internal set; }
    }
}

namespace Windows.Management.Deployment
{
    using Windows.ApplicationModel;

    public class PackageManager
    {
        public IEnumerable<Package> FindPackages()
        {
            string packagesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
            if (!Directory.Exists(packagesPath))
                return Enumerable.Empty<Package>();
            return Directory.GetDirectories(packagesPath)
                .Select(folder => new Package { Id = new PackageId { FamilyName = Path.GetFileName(folder) } })
                .ToList();
        }

        // Packages are laid out per user in that user's own local application data.
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            return FindPackages();
        }
    }
}
