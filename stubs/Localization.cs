// Stand-in for the suite's localization (MSAppNS.Localization, QuareFen.Localization.Resources): the UI
// language is the one stored in the shared settings, else the system's; the notification texts are English.
using System;
using System.Globalization;
using System.Linq;
using OfficeSuite.Settings;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Telemetry;

namespace MSAppNS.Localization
{
    public sealed class UILanguage
    {
        public UILanguage(string langCode)
        {
            LangCode = langCode;
        }

        public string LangCode { get; }
    }

    public sealed class UILanguageDefinitions
    {
        private readonly UILanguage[] languages =
            new[] { "en-US", "de-DE", "fr-FR", "es-ES", "it-IT", "pt-BR", "ru-RU", "ja-JP", "zh-CN" }.Select(code => new UILanguage(code)).ToArray();

        public UILanguage Default => languages[0];

        /// <summary>The UI language of a code such as "de" or "de-DE", null when there is none.</summary>
        public UILanguage Find(string langCode) => string.IsNullOrEmpty(langCode)
            ? null
            : languages.FirstOrDefault(language => language.LangCode.StartsWith(langCode, StringComparison.OrdinalIgnoreCase)
                || langCode.StartsWith(language.LangCode[..2], StringComparison.OrdinalIgnoreCase));
    }

    public interface ILanguageSettings
    {
        IUILanguageDetails LanguageDetails { get; }
    }

    public sealed class LanguageSettings : ILanguageSettings
    {
        private readonly ISharedSettingsRepository settingsRepository;

        public LanguageSettings(ISharedSettingsRepository settingsRepository)
        {
            this.settingsRepository = settingsRepository;
        }

        public IUILanguageDetails LanguageDetails => settingsRepository.Read<IUILanguageDetails>();
    }

    public sealed class UILanguageStore
    {
        private readonly UILanguageDefinitions definitions;
        private readonly ILanguageSettings languageSettings;

        public UILanguageStore(UILanguageDefinitions definitions, ILanguageSettings languageSettings)
        {
            this.definitions = definitions;
            this.languageSettings = languageSettings;
        }

        /// <summary>The stored UI language, else the system's, else the default one.</summary>
        public UILanguage GetLanguage() =>
            definitions.Find(languageSettings.LanguageDetails.LangCode) ?? definitions.Find(CultureInfo.InstalledUICulture.Name) ?? definitions.Default;
    }

    /// <summary>The resources of the app's UI languages.</summary>
    public interface IAppResourcesProvider
    {
    }

    public sealed class AppResourcesProvider : IAppResourcesProvider
    {
    }

    public sealed class CultureSelector
    {
        private readonly UILanguageStore store;
        private readonly UILanguageDefinitions definitions;
        private readonly ILogger logger;
        private readonly ITelemetry telemetry;

        public CultureSelector(UILanguageStore store, UILanguageDefinitions definitions, IAppResourcesProvider appResourcesProvider, ILogger logger, ITelemetry telemetry)
        {
            this.store = store;
            this.definitions = definitions;
            this.logger = logger;
            this.telemetry = telemetry;
        }

        /// <summary>Makes the UI language the culture of the program's UI, and returns it.</summary>
        public CultureInfo Select()
        {
            CultureInfo culture;
            try
            {
                culture = new CultureInfo(store.GetLanguage().LangCode);
            }
            catch (CultureNotFoundException e)
            {
                telemetry.SendException("The UI language has no culture.", e);
                culture = new CultureInfo(definitions.Default.LangCode);
            }

            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = culture;
            logger.LogInfo($"UI culture: {culture.Name}");
            return culture;
        }
    }
}

namespace QuareFen.Localization.Resources
{
    public static class SharedStrings
    {
        public static string FileNeverOpenedNotificationHeading => "Your documents are waiting";
        public static string FileNeverOpenedNotificationMessage => "Open a document in {0} and get to work.";
        public static string FileNeverOpenedNotificationButtonText => "Open a document";
        public static string FileNeverSavedNotificationHeading => "Keep your work";
        public static string FileNeverSavedNotificationMessage => "Save your document in {0} so you don't lose it.";
        public static string FileNeverSavedNotificationButtonText => "Open the document";
        public static string HabitNotificationHeading => "Pick up where you left off";
        public static string HabitNotificationMessage => "Your last document is one click away.";
        public static string HabitNotificationOpenFileButtonText => "Open the document";
        public static string HabitNotificationOpenAppButtonText => "Open {0}";
        public static string DismissToastButton => "Dismiss";
    }
}
