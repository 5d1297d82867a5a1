/*
 * Runs the built PackageRegistrator executable as a child process for each command-line case and
 * checks its exit code and standard output. WritePackage builds minimal .msix zips that hold only
 * an AppxManifest.xml Identity. Register passes them through the program's own /reg, so later
 * /list, /unreg and /unregall runs see them. FullName reads a full name back from /list output, so
 * the tests never compute the publisher hash themselves. Install policy is set by writing registry
 * values files before a run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace PackageRegistrator.Tests
{
    // Each test starts the bundled program with its own package list (XDG_DATA_HOME) and its own
    // registry (MONO_REGISTRY_PATH), both in a temporary folder.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The program prints this line with exit code 0 when given no arguments and with exit code
        /// 1 when given bad ones.
        /// </summary>
        private const string Info = "Invalid arguments. For more information /help.";
        /// <summary>
        /// Both keys sit under LocalMachine in WriteRegistryValues; Reg_FollowsInstallPolicy shows
        /// that AllowDevelopmentWithoutDevLicense in either key allows installing when
        /// AllowAllTrustedApps is 0.
        /// </summary>
        private const string AppxKey = @"software\policies\microsoft\windows\appx";
        private const string UnlockKey = @"software\microsoft\windows\currentversion\appmodelunlock";

        /// <summary>
        /// This is the executable next to the test assembly; RegWithoutArguments copies it
        /// elsewhere to test the folder-relative default.
        /// </summary>
        private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "PackageRegistrator");
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own random folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The delete is recursive and also removes the data and registry folders the runs
            // created.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void NoArguments_PrintsUsageHint()
        {
            var (code, output) = Run();
            Assert.Equal(0, code);
            Assert.Equal(Info, output.Trim());
        }

        [Fact]
        public void Help_PrintsUsage()
        {
            var (code, output) = Run("/help");
            Assert.Equal(0, code);
            Assert.Contains("/reg <externalLocation> <sparsePackagePath> - register sparse package.", output);
            Assert.Contains("/unregall - unregister all sparse packages.", output);
        }

        [Fact]
        public void List_ShowsShellExPackagesWithPublisher()
        {
            // Before any registration the store file does not exist, and the stub's ReadStore then
            // yields an empty list.
            Assert.Equal("No packages found", Run("/list").Output.Trim());

            // Other.App is registered but must not be listed, because /list shows only the ShellEx
            // packages.
            Register("Daldario.ShellEx27", "Daldario.ShellEx26", "Other.App");
            var (code, output) = Run("/list");

            Assert.Equal(0, code);
            // An empty resource ID gives the double underscore, and \w+ matches the stub's hex
            // publisher ID.
            Assert.Matches(@"Found package Daldario\.ShellEx27_1\.0\.0\.0_neutral__\w+, CN=Daldario", output);
            Assert.Matches(@"Found package Daldario\.ShellEx26_1\.0\.0\.0_neutral__\w+, CN=Daldario", output);
            Assert.DoesNotContain("Other.App", output);
        }

        [Fact]
        public void Reg_RegistersPackage()
        {
            // The temporary folder serves as the external location, which has to exist.
            var (code, output) = Run("/reg", dir, WritePackage("p.msix", "Daldario.ShellEx27"));
            Assert.Equal(0, code);
            Assert.Contains("Waiting for package registration to complete...", output);
            Assert.Contains("Package Registration succeeded!", output);
        }

        [Fact]
        public void RegWithoutArguments_RegistersPackageFromProgramFolder()
        {
            string app = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
            File.Copy(Program, Path.Combine(app, "PackageRegistrator"));
            // With no further arguments, /reg uses the executable's own folder as the external
            // location and the shellex_package.msix inside it.
            File.Move(WritePackage("p.msix", "Daldario.ShellEx27"), Path.Combine(app, "shellex_package.msix"));

            var (code, output) = RunProgram(Path.Combine(app, "PackageRegistrator"), "/reg");

            Assert.Equal(0, code);
            Assert.Contains("exe Location " + app + Environment.NewLine, output);
            Assert.Contains("Package Registration succeeded!", output);
            // The default executable shares XDG_DATA_HOME with the copy, so it sees the copy's
            // registration.
            Assert.Contains("Daldario.ShellEx27_", Run("/list").Output);
        }

        [Fact]
        public void Unreg_RemovesPackageByFullName()
        {
            Register("Daldario.ShellEx27", "Daldario.ShellEx26");
            string fullName = FullName("Daldario.ShellEx26");

            var (code, output) = Run("/unreg", fullName);

            Assert.Equal(0, code);
            Assert.Contains("Package Uninstallation succeeded!", output);
            string list = Run("/list").Output;
            Assert.DoesNotContain(fullName, list);
            Assert.Contains("Daldario.ShellEx27_", list);
        }

        [Fact]
        public void UnregWithoutName_RemovesShellEx27()
        {
            Register("Daldario.ShellEx27", "Daldario.ShellEx26");
            string fullName = FullName("Daldario.ShellEx27");

            var (code, output) = Run("/unreg");

            Assert.Equal(0, code);
            Assert.Contains("Found package " + fullName, output);
            string list = Run("/list").Output;
            Assert.DoesNotContain(fullName, list);
            Assert.Contains("Daldario.ShellEx26_", list);
        }

        [Fact]
        public void UnregAll_RemovesEveryShellExPackage()
        {
            Register("Daldario.ShellEx27", "Daldario.ShellEx26", "Other.App");
            // All test packages share one publisher and version, so swapping the name yields
            // Other.App's exact full name.
            string other = FullName("Daldario.ShellEx27").Replace("Daldario.ShellEx27", "Other.App");

            var (code, output) = Run("/unregall");

            Assert.Equal(0, code);
            // This expects one success line per ShellEx package, two here, with none for
            // Other.App.
            Assert.Equal(2, output.Split('\n').Count(line => line.StartsWith("Package Uninstallation succeeded!")));
            Assert.Equal("No packages found", Run("/list").Output.Trim());
            // Removing Other.App succeeds, which proves /unregall left it registered even though
            // /list hides it.
            Assert.Equal(0, Run("/unreg", other).Code);
        }

        /// <summary>
        /// The cases are an unknown switch, /unreg with two names and /reg with three arguments.
        /// </summary>
        [Theory]
        [InlineData("/register")]
        [InlineData("/unreg", "a", "b")]
        [InlineData("/reg", "a", "b", "c")]
        public void BadArguments_Fail(params string[] args)
        {
            var (code, output) = Run(args);
            Assert.Equal(1, code);
            Assert.Equal(Info, output.Trim());
        }

        [Fact]
        public void Reg_FailsOnMissingFolderMissingPackageOrNonPackage()
        {
            string package = WritePackage("p.msix", "Daldario.ShellEx27");
            string notPackage = Path.Combine(dir, "not.msix");
            File.WriteAllText(notPackage, "not a zip");

            var missingFolder = Run("/reg", Path.Combine(dir, "missing"), package);
            Assert.Equal(1, missingFolder.Code);
            Assert.Contains("External location not found.", missingFolder.Output);

            var missingPackage = Run("/reg", dir, Path.Combine(dir, "missing.msix"));
            Assert.Equal(1, missingPackage.Code);
            Assert.Contains("Sparse package path not found.", missingPackage.Output);

            // A non-zip file passes both path checks and fails inside the stub's ReadIdentity,
            // whose message the program prints as Detailed Error Text.
            var bad = Run("/reg", dir, notPackage);
            Assert.Equal(1, bad.Code);
            Assert.Contains("AddPackageSample failed, error message: Installation Error:", bad.Output);
            Assert.Contains("Detailed Error Text: " + notPackage + " is not a package", bad.Output);
        }

        [Fact]
        public void Reg_FollowsInstallPolicy()
        {
            string package = WritePackage("p.msix", "Daldario.ShellEx27");

            WriteRegistryValues(AppxKey, ("AllowAllTrustedApps", 0));
            var refused = Run("/reg", dir, package);
            Assert.Equal(1, refused.Code);
            Assert.Contains("Installation is forbidden due to AllowAllTrustedApps policy", refused.Output);

            // Each call rewrites the whole values.xml for that key, replacing the earlier values.
            WriteRegistryValues(AppxKey, ("AllowAllTrustedApps", 0), ("AllowDevelopmentWithoutDevLicense", 1));
            Assert.Equal(0, Run("/reg", dir, package).Code);

            // This resets the appx key to drop its dev value, so the third run relies only on the
            // unlock key.
            WriteRegistryValues(AppxKey, ("AllowAllTrustedApps", 0));
            WriteRegistryValues(UnlockKey, ("AllowDevelopmentWithoutDevLicense", 1));
            Assert.Equal(0, Run("/reg", dir, package).Code);
        }

        [Fact]
        public void Unreg_FailsWhenNothingToRemove()
        {
            var none = Run("/unreg");
            Assert.Equal(1, none.Code);
            Assert.Equal("No packages found", none.Output.Trim());

            // The stub's RemovePackageAsync throws for an unknown full name, and the program
            // reports that message with exit code 1.
            var unknown = Run("/unreg", "Daldario.ShellEx27_1.0.0.0_neutral__unknown");
            Assert.Equal(1, unknown.Code);
            Assert.Contains("Uninstallation Error:", unknown.Output);
            Assert.Contains("Detailed Error Text: Package Daldario.ShellEx27_1.0.0.0_neutral__unknown is not registered.",
                unknown.Output);
        }

        private (int Code, string Output) Run(params string[] args)
        {
            return RunProgram(Program, args);
        }

        private (int Code, string Output) RunProgram(string program, params string[] args)
        {
            // Each argument is wrapped in quotes so temporary paths with spaces stay single
            // arguments.
            var startInfo = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            using (Process process = Process.Start(startInfo))
            {
                // Standard error is drained asynchronously and discarded while standard output is
                // read synchronously, so neither pipe can fill up and block the child.
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                string output = process.StandardOutput.ReadToEnd();
                // The child is waited on after ReadToEnd, so ExitCode is valid when it is read.
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        private void Register(params string[] names)
        {
            foreach (string name in names)
            {
                // Each package gets its own file name so registrations don't overwrite one
                // another's .msix, and every registration must exit with 0.
                Assert.Equal(0, Run("/reg", dir, WritePackage(name + ".msix", name)).Code);
            }
        }

        private string FullName(string name)
        {
            // Single throws unless exactly one line matches; the trailing underscore keeps a name
            // such as Daldario.ShellEx2 from matching Daldario.ShellEx27 lines.
            string line = Run("/list").Output.Split('\n').Single(l => l.StartsWith("Found package " + name + "_"));
            return line.Substring("Found package ".Length).Split(',')[0];
        }

        private string WritePackage(string fileName, string name)
        {
            string path = Path.Combine(dir, fileName);
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("AppxManifest.xml").Open()))
            {
                // No ProcessorArchitecture is given, so the stub fills in neutral; the fixed
                // publisher gives every test package the same publisher ID.
                writer.Write("<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
                    $"<Identity Name=\"{name}\" Publisher=\"CN=Daldario\" Version=\"1.0.0.0\" /></Package>");
            }
            return path;
        }

        // Writes a key of Mono's registry store, which keeps each key's values in a values.xml.
        private void WriteRegistryValues(string key, params (string Name, int Value)[] values)
        {
            // AppxKey maps to dir/registry/LocalMachine/software/policies/microsoft/windows/appx,
            // with one folder per path segment.
            string keyDir = Path.Combine(new[] { dir, "registry", "LocalMachine" }.Concat(key.Split('\\')).ToArray());
            Directory.CreateDirectory(keyDir);
            File.WriteAllText(Path.Combine(keyDir, "values.xml"), "<values>" +
                string.Concat(values.Select(v => $"<value name=\"{v.Name}\" type=\"int\">{v.Value}</value>")) +
                "</values>");
        }
    }
}
