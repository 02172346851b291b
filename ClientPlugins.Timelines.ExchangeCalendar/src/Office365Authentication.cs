/*
 * Gets access tokens for the GraphScope scope through MSAL and stores each result, with the
 * serialized MSAL token cache, in a shared Office365Credentials object. A silent refresh loads the
 * stored cache bytes into a new client through a before-access hook and requests a token for the
 * first cached account. If MSAL says user interaction is needed, it falls back to interactive
 * sign-in. An after-access hook copies any changed cache into _serializedTokenCache before that
 * field is written back to the credentials.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        const string AppName = "MsalV3";

        const string ClientId = "<client-id>";
        const string RedirectUri = "<redirect-uri>";
        const string GraphScope = "<graph-scope>";
        const string TokenCacheFormat = "<token-cache-format>";

        readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Cache bytes passed between the credentials object and the MSAL cache hooks; null means
        /// there is nothing to load.
        /// </summary>
        byte[] _serializedTokenCache;

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync()
        {
            var app = PublicClientApplicationBuilder
                .Create(ClientId)
                .WithRedirectUri(RedirectUri)
                .Build();

            // Only an after-access hook is set, so this client starts with an empty cache and the
            // sign-in's cache is captured before it is stored in the credentials.
            app.UserTokenCache.SetAfterAccess(AfterTokenCacheAccess);
            var result = await app.AcquireTokenInteractive(new[] { GraphScope }).ExecuteAsync();
            _globalCredentials.SetGlobalCredentials(result, _serializedTokenCache, TokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            try
            {
                // Loaded first so both branches, and the interactive fallback in the catch, see
                // the stored cache bytes.
                _serializedTokenCache = _globalCredentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    var app = PublicClientApplicationBuilder
                        .Create(ClientId)
                        .WithRedirectUri(RedirectUri)
                        .Build();

                    // The before-access hook is set before the first cache read, so
                    // GetAccountsAsync sees the accounts restored from the stored bytes.
                    app.UserTokenCache.SetBeforeAccess(BeforeTokenCacheAccess);
                    var accounts = await app.GetAccountsAsync().ConfigureAwait(false);

                    app.UserTokenCache.SetAfterAccess(AfterTokenCacheAccess);
                    // With no cached account, FirstOrDefault gives null and MSAL throws
                    // MsalUiRequiredException, which the catch turns into an interactive sign-in.
                    var result = await app.AcquireTokenSilent(new[] { GraphScope }, accounts.FirstOrDefault()).ExecuteAsync();
                    _globalCredentials.SetGlobalCredentials(result, _serializedTokenCache, TokenCacheFormat);
                }
            }
            catch (Exception ex)
            {
                switch (ex)
                {
                    // A silent refresh cannot finish without the user, so sign in interactively;
                    // any other failure is only logged and leaves the credentials as they were.
                    case MsalUiRequiredException _:
                        await AuthenticateAsync().ConfigureAwait(false);
                        break;
                    default:
                        ApplicationLog.WriteError(ex);
                        break;
                }
            }
        }

        void BeforeTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            if (_serializedTokenCache != null)
            {
                try
                {
                    // Passing false merges the bytes into the existing cache instead of clearing
                    // it first. If the bytes are not in MSAL v3 format, the ADAL v3 format is
                    // tried next, and a failure of either is only logged.
                    args.TokenCache.DeserializeMsalV3(_serializedTokenCache, false);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_serializedTokenCache);
                    }
                    catch (Exception ex2)
                    {
                        ApplicationLog.WriteError(ex2);
                    }
                }
            }
        }

        void AfterTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            // Reserializes only when MSAL reports a change, so an unchanged cache keeps the bytes
            // that were loaded earlier.
            if (args.HasStateChanged)
            {
                _serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
