// Stand-in for the WinRT Windows.ApplicationModel types that the package deployment stand-in
// (stubs/Windows.Management.Deployment.cs) returns.
namespace Windows.ApplicationModel
{
    public class Package
    {
        public PackageId Id { get; internal set; }
    }

    public class PackageId
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public string Publisher { get; internal set; }
    }
}
