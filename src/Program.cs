/*
 * Registers, removes and lists sparse MSIX packages through the Windows PackageManager, then tells
 * the shell that file associations changed. Main reads the first argument as a command, fills in
 * defaults for missing paths or names, and dispatches to the register or remove routines. Each of
 * those starts a deployment operation and blocks on a ManualResetEvent until it ends. Two name
 * constants drive lookup: removing one package with no name given searches for an exact short
 * name, while listing and removing all match any full name starting with the base prefix. Any
 * exception that reaches Main becomes a console message and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace PackageRegistrator
{
    public class Program
    {
        // Информация о правильном использовании ПО
        private const string StringInfo = "Invalid arguments. For more information /help.";

        /// <summary>
        /// The documented codes hold for the commands, but Main also returns 0 for /help and for an
        /// empty argument list.
        /// </summary>
        private const string StringHelp =
            "/reg <externalLocation> <sparsePackagePath> - register sparse package. " +
            "(Example: /reg \"C:\\MyFolder\\bin\" \"C:\\mypackage.msix\")\n" +
            "/unreg <fullName> - unregister sparse package.\n" +
            "/unregall - unregister all sparse packages.\n" +
            "/list - list all registered packages.\n" +
            "\n" +
            "Return codes:\n" +
            "0 - Operation success\n" +
            "1 - Operation failed";

        // Базовое имя пакетов. На данный момент последняя цифра пакета соответствует основной версии продукта.
        private const string PackageBaseName = "Daldario.ShellEx";
        /// <summary>
        /// GetPackageFullName compares this exactly with Id.Name, while EnumerateAllPackages uses
        /// PackageBaseName as a prefix of the full name. A package whose name ends in a different
        /// digit is therefore found by /list and /unregall but not by /unreg without a name.
        /// </summary>
        private const string ShortPackageName = "Daldario.ShellEx27";

        /// <summary>
        /// Used only by InvalidateIconCache.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        [STAThread]
        public static int Main(string[] cmdArgs)
        {
            try
            {
                // Разбор аргументов программы
                if (cmdArgs.Length == 0)
                {
                    // The usage hint is printed, but control falls through to return 0.
                    Console.WriteLine(StringInfo);
                }
                else if (cmdArgs[0] == "/help")
                {
                    Console.WriteLine(StringHelp);
                }
                else if (cmdArgs[0] == "/list")
                {
                    // ToArray drains the iterator, which prints each package as it is yielded; the
                    // length is only used to print the empty-case message.
                    if (EnumerateAllPackages().ToArray().Length == 0)
                        Console.WriteLine("No packages found");
                }
                else
                {
                    // A recognised command sets exactly one flag; an unrecognised one leaves all
                    // three false and is rejected below.
                    bool register = false;
                    bool unregister = false;
                    bool unregisterAll = false;

                    if (cmdArgs[0] == "/reg")
                    {
                        register = true;
                    }
                    else if (cmdArgs[0] == "/unreg")
                    {
                        unregister = true;
                    }
                    else if (cmdArgs[0] == "/unregall")
                    {
                        unregisterAll = true;
                    }

                    // The counts include the command itself. /reg takes at most two more arguments
                    // and the other commands at most one, so "/reg a b c" (length 4) is rejected.
                    // A spare word after /unregall fits the limit and is ignored.
                    if ((!register && !unregister && !unregisterAll) ||
                       (register && (cmdArgs.Length < 1 || cmdArgs.Length > 3)) ||
                       (!register && (cmdArgs.Length < 1 || cmdArgs.Length > 2)))
                    {
                        throw new Exception(StringInfo);
                    }

                    if (register)
                    {
                        // Если программа запущена с аргументом "/reg",
                        // то регистрируем спарс-пакет

                        string externalLocation = cmdArgs.Length == 1 ? "" : cmdArgs[1];
                        // Missing positions become empty strings, which RegisterSparsePackage
                        // replaces with defaults. A package path can only be given after an
                        // external location.
                        string sparsePkgPath = cmdArgs.Length <= 2 ? "" : cmdArgs[2];

                        RegisterSparsePackage(NormalizePath(externalLocation), NormalizePath(sparsePkgPath));
                        InvalidateIconCache();
                    }
                    else
                    {
                        // иначе удаляем его

                        if (!unregisterAll)
                        {
                            // An empty name makes RemoveSparsePackage look up the installed
                            // package by ShortPackageName.
                            string packageFullName = cmdArgs.Length == 1 ? "" : cmdArgs[1];
                            RemoveSparsePackage(packageFullName);
                        }
                        else
                        {
                            RemoveAllSparsePackages();
                        }

                        // Both removal routines have already blocked until their operations ended,
                        // so this pause only delays the shell notification by half a second.
                        Thread.Sleep(500);
                        InvalidateIconCache();
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access errors raised inside RegisterSparsePackage's deployment step are
                // rewrapped there as plain Exception, so they reach the general handler below
                // instead of this one.
                Console.WriteLine("This operation requires administrator privileges.");
                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }

        static string NormalizePath(string path)
        {
            // Strips quotes from both ends and trailing slashes, e.g. "\"C:\\MyFolder\\bin\\\""
            // becomes C:\MyFolder\bin; an empty string stays empty and so still triggers the
            // defaults.
            return path.Trim('"').TrimEnd('/', '\\');
        }

        static void RegisterSparsePackage(string externalLocation, string sparsePkgPath)
        {
            // Если внешняя папка не указана, то за ней берём папку с запускаемым файлом
            if (string.IsNullOrEmpty(externalLocation))
            {
                // MainModule.FileName is the full path of the running executable; only its
                // directory is kept.
                using (Process currentProcess = Process.GetCurrentProcess())
                {
                    externalLocation = Path.GetDirectoryName(currentProcess.MainModule.FileName);
                }
            }

            // Если полный путь к пакету не указан, то его нужно предварительно подготовить
            if (string.IsNullOrEmpty(sparsePkgPath))
            {
                // Example: with both arguments omitted and the executable in C:\App, the package
                // is expected at C:\App\shellex_package.msix.
                sparsePkgPath = Path.Combine(externalLocation, "shellex_package.msix");
            }

            Console.WriteLine("exe Location " + externalLocation);
            Console.WriteLine("msix Address " + sparsePkgPath);

            // Проверяем наличие папки и пакета
            if (!Directory.Exists(externalLocation))
            {
                throw new Exception("External location not found.");
            }

            if (!File.Exists(sparsePkgPath))
            {
                throw new Exception("Sparse package path not found.");
            }

            // Проверяем отсутствие запрещающих или необходимых ветвей в реестре
            if (!CheckInstallationBlockingRegistryKeys(out string errorMessage))
                throw new Exception(errorMessage);

            // Everything raised from here on, including a bad path format in the Uri constructors,
            // is rewrapped with the stack trace appended to the message.
            try
            {
                Uri externalLocationUri = new Uri(externalLocation);
                Uri sparsePkgUri = new Uri(sparsePkgPath);
                Console.WriteLine($"  exe Uri {externalLocationUri}");
                Console.WriteLine($"  msix Uri {sparsePkgUri}");

                PackageManager packageManager = new PackageManager();
                AddPackageOptions options = new AddPackageOptions();
                // ExternalLocationUri ties the sparse package to the files in the external folder.
                // ForceAppShutdown lets deployment close running apps that use the package.
                // InstallFull requests the full package rather than a stub.
                options.ExternalLocationUri = externalLocationUri;
                options.ForceAppShutdown = true;
                options.StubPackageOption = StubPackageOption.InstallFull;

                var deploymentOperation = packageManager.AddPackageByUriAsync(sparsePkgUri, options);

                // An async operation is asynchronous, so in order for it to have the best chance to
                // complete, we'll register a completion handler to block the current thread until
                // it completes.
                using (ManualResetEvent opCompletedEvent = new ManualResetEvent(false))
                {
                    // The handler only signals the event; the outcome is read afterwards from the
                    // operation's Status on this thread.
                    deploymentOperation.Completed =
                        new AsyncOperationWithProgressCompletedHandler<DeploymentResult, DeploymentProgress>(
                            (depProgress, status) => opCompletedEvent.Set());

                    Console.WriteLine("Installing package {0}", sparsePkgPath);

                    // An async operation may have already completed (if the app package was already staged),
                    // so check for this condition before waiting on the operation to complete.
                    if (deploymentOperation.Status == AsyncStatus.Started)
                    {
                        // Need to wait for completed event
                        Console.WriteLine("Waiting for package registration to complete...");
                        opCompletedEvent.WaitOne();
                    }
                }

                // Canceled and unknown states only print a message and return normally, so Main
                // still exits with 0 for them.
                if (deploymentOperation.Status == AsyncStatus.Error)
                {
                    // GetResults supplies the DeploymentResult whose ErrorText adds detail beyond
                    // the HRESULT in ErrorCode.
                    var deploymentResult = deploymentOperation.GetResults();
                    throw new Exception($"Installation Error: {deploymentOperation.ErrorCode}\n" +
                        $"Detailed Error Text: {deploymentResult.ErrorText}\n");
                }
                else if (deploymentOperation.Status == AsyncStatus.Canceled)
                {
                    Console.WriteLine("Package registration canceled");
                }
                else if (deploymentOperation.Status == AsyncStatus.Completed)
                {
                    Console.WriteLine("Package Registration succeeded!");
                }
                else
                {
                    Console.WriteLine("Installation status unknown");
                }
            }
            catch (Exception e)
            {
                throw new Exception("AddPackageSample failed, error message: " + e.Message + "\nFull Stacktrace: " + e.ToString() + "\n");
            }
        }

        // Удаление спарс-пакета
        static void RemoveSparsePackage(string packageFullName)
        {
            PackageManager packageManager = new PackageManager();

            // When no name is given, the routine falls back to the package found under the exact
            // short name.
            if (string.IsNullOrEmpty(packageFullName))
            {
                packageFullName = GetPackageFullName();
                if (string.IsNullOrEmpty(packageFullName))
                {
                    // Нет установленных спарс-пакетов
                    throw new Exception("No packages found");
                }
            }

            // RemoveForAllUsers removes the package for every user on the machine, not just the
            // caller.
            var deploymentOperation = packageManager.RemovePackageAsync(packageFullName,
                        RemovalOptions.RemoveForAllUsers);

            using (ManualResetEvent opCompletedEvent = new ManualResetEvent(false))
            {
                deploymentOperation.Completed = new AsyncOperationWithProgressCompletedHandler<DeploymentResult,
                    DeploymentProgress>((depProgress, status) => opCompletedEvent.Set());

                Console.WriteLine("Uninstalling package {0}", packageFullName);

                // An async operation may have already completed (if the app package was already staged),
                // so check for this condition before waiting on the operation to complete.
                if (deploymentOperation.Status == AsyncStatus.Started)
                {
                    opCompletedEvent.WaitOne();
                }

                // A Canceled status raises nothing; the routine still prints the completion line
                // and returns normally.
                if (deploymentOperation.Status == AsyncStatus.Error)
                {
                    var deploymentResult = deploymentOperation.GetResults();
                    throw new Exception($"Uninstallation Error: {deploymentOperation.ErrorCode}\n" +
                        $"Detailed Error Text: {deploymentResult.ErrorText}\n");
                }
                else if (deploymentOperation.Status == AsyncStatus.Completed)
                {
                    Console.WriteLine("Package Uninstallation succeeded!");
                }

                Console.WriteLine("Uninstallation complete");
            }
        }

        // Удаление всех спарс-пакетов
        static void RemoveAllSparsePackages()
        {
            // Packages are removed one at a time in enumeration order. The first failure throws
            // out of the loop and leaves the rest installed. With no matches nothing happens and
            // no error is raised.
            foreach (var packageFullName in EnumerateAllPackages())
            {
                RemoveSparsePackage(packageFullName);
            }
        }

        // Ищет пакет с последней известной версией спарс-пакета. Если пакет найден, возвращает полное имя пакета.
        // В противном случае возвращает null.
        static string GetPackageFullName()
        {
            // Only the first package whose Id.Name equals ShortPackageName is taken, so with
            // several matches the result depends on FindPackages order.
            var package = new PackageManager().FindPackages()
                .FirstOrDefault(p => p.Id.Name == ShortPackageName);

            if (package == null)
                return null;

            string fullName = package.Id.FullName;

            Console.WriteLine("Found package {0}", fullName);

            return fullName;
        }

        static IEnumerable<string> EnumerateAllPackages()
        {
            // The iterator is lazy: nothing is queried or printed until a caller enumerates it,
            // and each match is printed just before it is yielded.
            foreach (var package in new PackageManager().FindPackages()
                .Where(p => p.Id.FullName.StartsWith(PackageBaseName)))
            {
                Console.WriteLine("Found package {0}, {1}", package.Id.FullName, package.Id.Publisher);
                yield return package.Id.FullName;
            }
        }

        /// <summary>
        /// Returns false only when AllowAllTrustedApps is 0 under the policy key and
        /// AllowDevelopmentWithoutDevLicense is 1 under neither key. Example: AllowAllTrustedApps =
        /// 0, the policy dev value missing and the unlock dev value = 1 gives true.
        /// </summary>
        static bool CheckInstallationBlockingRegistryKeys(out string errorMessage)
        {
            const string baseKey = @"SOFTWARE\Policies\Microsoft\Windows\Appx\";
            const string unlockKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AppModelUnlock";
            const string CheckBlockAllTrustedApps = "AllowAllTrustedApps";
            const string CheckAllowDevelopmentWithoutDevLicense = "AllowDevelopmentWithoutDevLicense";

            // A missing key or value never matches, so installation is blocked only by an explicit
            // AllowAllTrustedApps = 0.
            if (CheckRegistryKey(baseKey, CheckBlockAllTrustedApps, 0))
            {
                if (!CheckRegistryKey(baseKey, CheckAllowDevelopmentWithoutDevLicense, 1) &&
                    !CheckRegistryKey(unlockKey, CheckAllowDevelopmentWithoutDevLicense, 1))
                {
                    errorMessage = string.Format("Installation is forbidden due to {0} policy", CheckBlockAllTrustedApps);

                    return false;
                }
            }

            errorMessage = "";
            return true;
        }

        static bool CheckRegistryKey(string key, string name, int expectedValue)
        {
            // Always reads the 64-bit view of HKLM, regardless of the process bitness.
            using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var policyKey = rootKey.OpenSubKey(key))
            {
                if (policyKey == null)
                {
                    return false;
                }

                var value = policyKey.GetValue(name);
                if (value == null)
                {
                    return false;
                }

                // The cast expects a DWORD; a string or other value type makes it throw
                // InvalidCastException, which propagates to Main's general handler.
                return (int)value == expectedValue;
            }
        }

        static void InvalidateIconCache()
        {
            // SHCNE_ASSOCCHANGED with flags 0 and no items tells the shell that associations
            // changed, so it refreshes cached icons.
            SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
