// Stand-in for the suite's account and purchase server client (QuareFen.MSConnect, MSAppNS.MSConnect,
// OfficeSuite.MSConnect.Exceptions): plain, nobody is signed in and the init finishes at once; only a
// caller's own SignIn signs a user in. Its promotions API serves the promotions of the XML file that
// AppConfiguration.ServedPromotionsFile names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MSAppNS;
using MSAppNS.Promotions;
using OfficeSuite.MSConnect.Exceptions;
using QuareFen.Logging;

namespace OfficeSuite.MSConnect.Exceptions
{
    public sealed class ServerUnavailableException : Exception
    {
        public ServerUnavailableException(string message)
            : base(message)
        {
        }
    }
}

namespace QuareFen.MSConnect
{
    public sealed class MSConnectApi
    {
        /// <summary>The promotions the server serves now.</summary>
        public Task<IReadOnlyList<Promotion>> GetPromotions(CancellationToken cancellationToken)
        {
            var servedFile = AppConfiguration.ServedPromotionsFile;
            if (!File.Exists(servedFile))
            {
                throw new ServerUnavailableException($"No promotions are served at {servedFile}.");
            }

            return Task.FromResult<IReadOnlyList<Promotion>>(new PromotionsXmlSerializer(servedFile, null).Read());
        }
    }

    public sealed class MSConnectUser
    {
        public bool IsLogged => Account != null;

        public string Account { get; internal set; }
    }

    public interface IMSConnectService
    {
        MSConnectApi Api { get; }

        MSConnectUser User { get; }

        Task RefreshPurchase();

        /// <summary>The query parameters that sign the signed-in user in on a web page.</summary>
        Task<string> GetExchangeCodeParameters();
    }

    public sealed class MSConnectService : IMSConnectService
    {
        public MSConnectApi Api { get; } = new();

        public MSConnectUser User { get; } = new();

        public event EventHandler InitFinished;

        public async Task InitAsync(string languageCode)
        {
            await Task.Yield();
            Log.WriteRelease(nameof(MSConnectService), $"Initialized with language {languageCode}, user signed in: {User.IsLogged}");
            InitFinished?.Invoke(this, EventArgs.Empty);
        }

        public void SignIn(string account) => User.Account = account;

        public Task RefreshPurchase() => Task.CompletedTask;

        public Task<string> GetExchangeCodeParameters() => User.IsLogged
            ? Task.FromResult($"exchange_code={Guid.NewGuid():N}")
            : throw new InvalidOperationException("Nobody is signed in.");
    }

    public sealed class MSConnectLanguageProvider
    {
        private static readonly string[] serverLanguages = ["en", "de", "fr", "es", "it", "pt", "ru", "ja", "zh"];

        /// <summary>The server's language for the UI's culture, English when the server does not have it.</summary>
        public string GetLanguageOrDefault(CultureInfo uiLanguage) =>
            Array.IndexOf(serverLanguages, uiLanguage.TwoLetterISOLanguageName) >= 0 ? uiLanguage.TwoLetterISOLanguageName : "en";
    }
}

namespace MSAppNS.MSConnect
{
    using QuareFen.MSConnect;

    /// <summary>Sends the push token to the account server; plain, it holds the API it is given.</summary>
    public sealed record GCMTokenSender(MSConnectApi Api);

    /// <summary>Sends the web push subscription to the account server; plain, it holds the API it is given.</summary>
    public sealed record WebPushInfoSender(MSConnectApi Api);
}
