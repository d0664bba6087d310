// Stand-in for the suite's module catalogue (QuareFen.Modules, ApplcationsExtensions): which app is which
// module, its executable, and which module opens which file extension.
using System;
using System.Collections.Generic;
using System.Linq;
using QuareFen.Modules;

namespace QuareFen.Modules
{
    public enum Modules
    {
        Documents,
        Sheets,
        Slides,
        PDF
    }

    /// <summary>The suite's apps: each app's process is named after its module, its executable is that name with ".exe".</summary>
    public class OfficeSuiteApplications
    {
        private static readonly Dictionary<string, Modules> modulesByAppName =
            Enum.GetValues<Modules>().ToDictionary(module => module.ToString(), StringComparer.OrdinalIgnoreCase);

        public static IReadOnlyCollection<string> AppNames => modulesByAppName.Keys;

        public bool TryGetModule(string appName, out Modules module) => modulesByAppName.TryGetValue(appName ?? string.Empty, out module);

        public Modules GetModule(string appName) => TryGetModule(appName, out var module)
            ? module
            : throw new ArgumentException($"{appName} is not an app of the suite.", nameof(appName));

        public static string GetExeFileName(Modules module) => module + ".exe";
    }
}

namespace ApplcationsExtensions
{
    public static class OfficeSuiteApplications
    {
        private static readonly Dictionary<string, Modules> modulesByExtension = new(StringComparer.OrdinalIgnoreCase)
        {
            [".doc"] = Modules.Documents, [".docx"] = Modules.Documents, [".odt"] = Modules.Documents, [".rtf"] = Modules.Documents, [".txt"] = Modules.Documents,
            [".xls"] = Modules.Sheets, [".xlsx"] = Modules.Sheets, [".ods"] = Modules.Sheets, [".csv"] = Modules.Sheets,
            [".ppt"] = Modules.Slides, [".pptx"] = Modules.Slides, [".odp"] = Modules.Slides,
            [".pdf"] = Modules.PDF
        };

        public static bool IsSupportedExtension(this string extension) => modulesByExtension.ContainsKey(extension ?? string.Empty);

        /// <summary>The extensions that PDF Extra opens.</summary>
        public static bool IsSupportedPdfExtraExtension(this string extension) => string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase);

        public static Modules GetMobiProductByExtension(this string extension) => modulesByExtension[extension];
    }
}
