// Stand-in for Windows' package deployment service (Windows.Management.Deployment). The
// registered packages are kept in one file under the local application data folder
// (XDG_DATA_HOME), one line a package: full name, name, publisher and external location.
// Registering reads the Identity of the AppxManifest.xml in the .msix; no files are deployed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Management.Deployment
{
    public enum StubPackageOption
    {
        InstallFull
    }

    public enum RemovalOptions
    {
        RemoveForAllUsers
    }

    public class AddPackageOptions
    {
        public Uri ExternalLocationUri { get; set; }
        public bool ForceAppShutdown { get; set; }
        public StubPackageOption StubPackageOption { get; set; }
    }

    public class DeploymentResult
    {
        public string ErrorText { get; internal set; }
    }

    public struct DeploymentProgress
    {
    }

    public class PackageManager
    {
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PackageManager", "packages.txt");

        /// <summary>
        /// Windows validates and deploys the package; this stub only records the manifest Identity
        /// in its text file and ignores ForceAppShutdown and StubPackageOption.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> AddPackageByUriAsync(
            Uri packageUri, AddPackageOptions options)
        {
            return new DeploymentOperation(() =>
            {
                XElement identity = ReadIdentity(packageUri.LocalPath);
                string publisher = IdentityValue(identity, "Publisher");
                string name = IdentityValue(identity, "Name");
                string architecture = identity.Attribute("ProcessorArchitecture")?.Value ?? "neutral";
                string fullName = string.Join("_", name, IdentityValue(identity, "Version"), architecture, "",
                    PublisherId(publisher));

                List<string[]> entries = ReadStore().Where(entry => entry[1] != name).ToList();
                entries.Add(new[] { fullName, name, publisher, options.ExternalLocationUri?.LocalPath ?? "" });
                WriteStore(entries);
            });
        }

        /// <summary>
        /// removalOptions is ignored here, whereas Windows removes the package for all users when
        /// given RemoveForAllUsers.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RemovePackageAsync(
            string packageFullName, RemovalOptions removalOptions)
        {
            return new DeploymentOperation(() =>
            {
                List<string[]> entries = ReadStore();
                if (entries.RemoveAll(entry => entry[0] == packageFullName) == 0)
                {
                    throw new InvalidOperationException($"Package {packageFullName} is not registered.");
                }
                WriteStore(entries);
            });
        }

        /// <summary>
        /// Any caller gets the list here, unlike Windows, whose parameterless FindPackages lists
        /// every user's packages and needs an elevated caller.
        /// </summary>
        public IEnumerable<Package> FindPackages()
        {
            return ReadStore().Select(entry => new Package
            {
                Id = new PackageId { FullName = entry[0], Name = entry[1], Publisher = entry[2] }
            }).ToList();
        }

        private static XElement ReadIdentity(string packagePath)
        {
            ZipArchive archive;
            try
            {
                archive = ZipFile.OpenRead(packagePath);
            }
            catch (InvalidDataException e)
            {
                throw new InvalidDataException($"{packagePath} is not a package (zip) file: {e.Message}", e);
            }

            using (archive)
            {
                ZipArchiveEntry manifest = archive.GetEntry("AppxManifest.xml")
                    ?? throw new InvalidDataException("The package has no AppxManifest.xml.");
                using (Stream stream = manifest.Open())
                {
                    return XDocument.Load(stream).Root.Elements().FirstOrDefault(e => e.Name.LocalName == "Identity")
                        ?? throw new InvalidDataException("AppxManifest.xml has no Identity element.");
                }
            }
        }

        private static string IdentityValue(XElement identity, string name)
        {
            return identity.Attribute(name)?.Value
                ?? throw new InvalidDataException($"The package Identity has no {name}.");
        }

        /// <summary>
        /// This stub's publisher ID is the first 13 hex digits, lower-cased, of the SHA-256 of the
        /// UTF-16 publisher, while Windows encodes its 13-character publisher ID in base32.
        /// </summary>
        private static string PublisherId(string publisher)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.Unicode.GetBytes(publisher));
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 13).ToLowerInvariant();
            }
        }

        private static List<string[]> ReadStore()
        {
            if (!File.Exists(StorePath))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(StorePath).Where(line => line.Length > 0)
                .Select(line => line.Split('\t')).ToList();
        }

        private static void WriteStore(IEnumerable<string[]> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllLines(StorePath, entries.Select(entry => string.Join("\t", entry)));
        }
    }

    // Runs one deployment job on a background thread; it starts in Started and ends in
    // Completed, or in Error with the job's exception.
    internal class DeploymentOperation : IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>
    {
        private readonly object sync = new object();
        private AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> completed;
        private DeploymentResult result;

        public DeploymentOperation(Action job)
        {
            Status = AsyncStatus.Started;
            new Thread(() => Run(job)) { IsBackground = true }.Start();
        }

        public AsyncStatus Status { get; private set; }

        public Exception ErrorCode { get; private set; }

        public AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> Completed
        {
            get
            {
                lock (sync)
                {
                    return completed;
                }
            }
            set
            {
                bool ended;
                lock (sync)
                {
                    completed = value;
                    ended = Status != AsyncStatus.Started;
                }
                if (ended)
                {
                    value?.Invoke(this, Status);
                }
            }
        }

        public DeploymentResult GetResults()
        {
            lock (sync)
            {
                return result;
            }
        }

        private void Run(Action job)
        {
            Exception error = null;
            try
            {
                job();
            }
            catch (Exception e)
            {
                error = e;
            }

            AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress> handler;
            lock (sync)
            {
                ErrorCode = error;
                result = new DeploymentResult { ErrorText = error?.Message ?? "" };
                Status = error == null ? AsyncStatus.Completed : AsyncStatus.Error;
                handler = completed;
            }
            handler?.Invoke(this, Status);
        }
    }
}
