/*
 * Holds the current Office 365 access token, its expiry, the user name and the serialized token
 * cache. These are filled either from an MSAL authentication result or from values stored on an
 * ExchangeCalendarTimeline. Office365Authentication reads SerializedTokenCache from here before a
 * refresh and writes the new result back through SetGlobalCredentials.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string UserName { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        internal string SerializedTokenCacheFormat { get; private set; }

        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            UserName = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // ExpiresOn is converted so the stored value has a zero offset, whatever offset the
            // result carried.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            UserName = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // Only FormatException is caught; an unparsable string yields MinValue, the
                // earliest possible expiry.
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                ValidUntilUtc = DateTimeOffset.MinValue;
            }
            // UserName is not set here, so it keeps whatever value it already had.
            AccessToken = timeline.AccessToken;
            // Each stored element is cast to byte, one at a time, to rebuild the cache bytes from
            // the timeline's stored sequence.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte) a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
