// Stand-in for Windows' package identity types (Windows.ApplicationModel), which exist only on Windows.
using Windows.Management.Deployment;

namespace Windows.ApplicationModel
{
    public class Package
    {
        internal Package(PackageId id)
        {
            Id = id;
        }

        public PackageId Id { get; }

        /// <summary>
        /// The state the package is in for each user who has it, by user name.
        /// </summary>
        internal Dictionary<string, PackageInstallState> Users { get; } = new Dictionary<string, PackageInstallState>();
    }

    public class PackageId
    {
        internal PackageId(string fullName, string familyName, PackageVersion version)
        {
            FullName = fullName;
            FamilyName = familyName;
            Version = version;
        }

        public string FullName { get; }

        internal string FamilyName { get; }

        public PackageVersion Version { get; }
    }

    public struct PackageVersion
    {
        public int Major;
        public int Minor;
        public int Build;
        public int Revision;
    }
}
