using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Client.Timelines.Messaging;
using Oblatix.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        readonly Office365Authentication authentication;

        readonly Office365Credentials globCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;

        public Office365CalendarService(
            Office365Credentials           globCredentials,
            Office365Authentication        authentication,
            TimelinesMessageClient         timelinesMessageClient)
        {
            this.globCredentials           = globCredentials;
            this.authentication            = authentication;
            this.timelinesMessageClient    = timelinesMessageClient;
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await RefreshCredentialsAsync(timeline);

            var authHeaderValue = new AuthenticationHeaderValue("Bearer", globCredentials.AccessToken);
            
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Asks the service to return event times in UTC, which keeps them consistent with the
            // UTC token-expiry checks here.
            client.DefaultRequestHeaders.Add("Prefer", "outlook.timezone=\"UTC\"");
            client.DefaultRequestHeaders.Authorization = authHeaderValue;

            // The "s" format writes the range without an offset, for example 2023-05-01T08:00:00.
            var response = await client.GetAsync($"https://outlook.office.com/api/v2.0/me/calendarview?startDateTime={from:s}&endDateTime={to:s}");

            var responseString = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                throw new Exception($"Download failed, Code:{response.StatusCode}, Content:{responseString}");

            var jObject = JToken.Parse(responseString);
            // The events are the array under "value"; a body without it throws here.
            var events = jObject["value"].ToString();

            return JsonConvert.DeserializeObject<Office365CalendarItem[]>(events, JsonSettings.Default);
        }

        void UpdateGlobCredentials(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = globCredentials.TokenExpiresOn.FormatIso8601();
            // Each cache byte is widened to an int, so a 3-byte cache becomes an int array of
            // length 3.
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;
            // Blocks on the save; the returned timestamp must be copied back so the next save of
            // this timeline carries the stored version.
            var timelineResult = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = timelineResult.Timestamp;
        }

        async Task RefreshCredentialsAsync(ExchangeCalendarTimeline timeline)
        {
            // Renews when the token expires within five minutes, so a token that is still valid at
            // this check does not lapse during the request; a token expiring at 10:04 UTC is
            // renewed when checked at 10:00.
            if (globCredentials.TokenExpiresOn < DateTime.UtcNow.AddMinutes(5))
            {
                // With no serialized token cache there is nothing to renew silently, so an
                // interactive sign-in is needed.
                if (globCredentials.SerializedTokenCache == null)
                {
                    await authentication.AuthenticateAsync();
                }
                else
                {
                    await authentication.RefreshTokenSilentlyAsync(true);
                }

                // With no timeline the renewed token stays only in the shared credentials and is
                // not saved.
                if (timeline != null)
                {
                    UpdateGlobCredentials(timeline);
                }
            }
        }
    }
}
