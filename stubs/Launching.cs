// Stand-in for the suite's launcher and install check (MSAppNS.InstanceRunner, MSAppNS.Installations,
// MSAppNS.Utils, QuareFen.Platform): the suite's apps are other programs, started by their executable with
// the file or the dialog to open as the argument; an app is installed when its installer's registry key is there;
// the deployment type and the Windows version.
using System;
using System.Diagnostics;
using Microsoft.Win32;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Logging;
using QuareFen.Modules;
using QuareFen.Platform;

namespace QuareFen.Platform
{
    public enum DeploymentType
    {
        Installer,
        MicrosoftStore
    }
}

namespace MSAppNS.Utils
{
    public static class DeploymentTypeDetector
    {
        /// <summary>A Store app runs from its package under the WindowsApps folder.</summary>
        public static DeploymentType DeploymentType { get; } =
            AppContext.BaseDirectory.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) ? DeploymentType.MicrosoftStore : DeploymentType.Installer;

        public static string GetDeploymentTypeName(this DeploymentType deploymentType) => deploymentType == DeploymentType.MicrosoftStore ? "Store" : "Desktop";
    }

    public static class UriUtils
    {
        public static void OpenSafe(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Log.WriteRelease(nameof(UriUtils), $"Failed to open {url}", e);
            }
        }
    }

    /// <summary>Opens the suite's apps through their protocols; the notifier only creates it.</summary>
    public sealed class AppProtocolLauncher
    {
        public AppProtocolLauncher(ILogger logger)
        {
        }
    }

    public static class Windows10Detector
    {
        public static bool IsWindows10OrHigher() => OperatingSystem.IsWindowsVersionAtLeast(10);
    }

    public static class DateTimeExtensions
    {
        public static TimeSpan SinceUtcNow(this DateTime utcTime) => DateTime.UtcNow - utcTime;
    }
}

namespace MSAppNS.InstanceRunner
{
    public static class Runner
    {
        public static void OpenModule(Modules module) => Start(OfficeSuiteApplications.GetExeFileName(module), string.Empty);

        public static void OpenLocalFile(string filePath, Modules module) => Start(OfficeSuiteApplications.GetExeFileName(module), $"\"{filePath}\"");

        public static void OpenFileMenuSettings(Modules module) => Start(OfficeSuiteApplications.GetExeFileName(module), "/settings");

        public static void OpenModuleFromCustomPromoNotification(string exeFileName) => Start(exeFileName, string.Empty);

        public static void OpenMobiOfficeModuleWithAbandonedPurchase(Modules module) => Start(OfficeSuiteApplications.GetExeFileName(module), "/abandonedPurchase");

        public static void OpenModuleWithExtendLicenseDialog(Modules module) => Start(OfficeSuiteApplications.GetExeFileName(module), "/extendLicense");

        public static void OpenModuleWithWinbackPromoDialog(Modules module) => Start(OfficeSuiteApplications.GetExeFileName(module), "/winbackPromo");

        private static void Start(string exeFileName, string arguments)
        {
            Log.WriteRelease(nameof(Runner), $"Starting {exeFileName} {arguments}");
            Process.Start(new ProcessStartInfo(exeFileName, arguments) { UseShellExecute = true });
        }
    }
}

namespace MSAppNS.Installations
{
    /// <summary>The registry keys (under HKCU or HKLM) that the suite's installers write.</summary>
    public sealed class QuarefenRegistries : QuareFen.Configuration.Installer.IInstallDataRegistries
    {
        public const string OfficeInstallKey = @"Software\Quarefen\OfficeSuite";
        public const string PdfInstallKey = @"Software\Quarefen\PDFExtra";

        public string GetInstallKey(Modules module) => module == Modules.PDF ? PdfInstallKey : OfficeInstallKey;
    }

    public sealed class InstallationChecker
    {
        private readonly QuarefenRegistries registries;

        public InstallationChecker(QuarefenRegistries registries)
        {
            this.registries = registries;
        }

        public bool IsMobiProductInstalled(Modules module) => KeyExists(registries.GetInstallKey(module));

        public bool IsMobiOfficeInstalled() => KeyExists(QuarefenRegistries.OfficeInstallKey);

        private static bool KeyExists(string key)
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using var installKey = Registry.CurrentUser.OpenSubKey(key) ?? Registry.LocalMachine.OpenSubKey(key);
            return installKey != null;
        }
    }
}
