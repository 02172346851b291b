/*
 * Downloads calendar events from an Office 365 calendar view over HTTP and turns them into
 * timeline activities. GetCalendarEvents turns a span of day numbers into a shifted time range and
 * passes it, together with this service, to ExchangeCalendarImporter.GetEvents. Before each
 * download, RefreshCredentialsAsync renews the shared credentials when they expire within five
 * minutes. When a timeline is given, it also copies the renewed token onto that timeline and saves
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        readonly Office365Authentication authentication;

        /// <summary>
        /// Shared credentials: their access token authorizes each request, and their expiry decides
        /// when a refresh happens.
        /// </summary>
        readonly Office365Credentials globCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>The setting that points the calendar view at another address.</summary>
        public const string CalendarViewAddressKey = "ExchangeCalendar.CalendarViewAddress";
        const string CalendarViewAddress = "https://outlook.office.com/api/v2.0/me/calendarview";

        public Office365CalendarService(
            Office365Credentials           globCredentials,
            Office365Authentication        authentication,
            TimelinesMessageClient         timelinesMessageClient,
            GlobalAppSettings              globalAppSettings)
        {
            this.globCredentials           = globCredentials;
            this.authentication            = authentication;
            this.timelinesMessageClient    = timelinesMessageClient;
            this.globalAppSettings         = globalAppSettings;
        }

        /// <summary>
        /// Activities of the days from <paramref name="startDate"/> to <paramref name="endDate"/>,
        /// both included: from the first day's shifted start to the shifted start of the day after
        /// the last. A timeline that holds a token sets the shared credentials from it first.
        /// </summary>
        public List<Activity> GetCalendarEvents(Timeline timeline, Func<Group> getGroup, Func<Activity> getActivity, Office365Credentials credentials, int startDate, int endDate, string query, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            // The shift comes from the settings passed as a parameter, which hides the field of
            // the same name.
            TimeSpan shift = globalAppSettings.GetSnapshot().GetDayStartShift();

            if (exchangeCalendarTimeline.AccessToken != null)
            {
                credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }

            return ExchangeCalendarImporter.GetEvents(
                exchangeCalendarTimeline,
                getGroup,
                getActivity,
                startDate.AsStartDateTime(shift),
                (endDate + 1).AsStartDateTime(shift),
                this,
                ipe.Decrypt,
                shift).ToList();
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            // The refresh has to come first, so that the bearer header below reads the renewed
            // token.
            await RefreshCredentialsAsync(timeline);

            var authHeaderValue = new AuthenticationHeaderValue("Bearer", globCredentials.AccessToken);
            
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Asks the service to return event times in UTC.
            client.DefaultRequestHeaders.Add("Prefer", "outlook.timezone=\"UTC\"");
            client.DefaultRequestHeaders.Authorization = authHeaderValue;

            // A null setting falls back to the default address.
            var address = globalAppSettings.GetSnapshot().Get<string>(CalendarViewAddressKey) ?? CalendarViewAddress;
            // The "s" format writes the times as yyyy-MM-ddTHH:mm:ss with no zone suffix.
            var response = await client.GetAsync($"{address}?startDateTime={from:s}&endDateTime={to:s}");

            // The body is read before the status check so a failure message can include it.
            var responseString = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                throw new Exception($"Download failed, Code:{response.StatusCode}, Content:{responseString}");

            var jObject = JToken.Parse(responseString);
            // The items sit in the "value" array. If the response has no such property, the
            // indexer yields null and this line throws.
            var events = jObject["value"].ToString();

            return JsonConvert.DeserializeObject<Office365CalendarItem[]>(events, JsonSettings.Default);
        }

        /// <summary>
        /// Copies the shared credentials onto the timeline, widening each token-cache byte to an
        /// int, then saves it synchronously by blocking on Result. The returned Timestamp is stored
        /// so the timeline matches its saved copy.
        /// </summary>
        void UpdateGlobCredentials(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = globCredentials.ValidUntilUtc.FormatIso8601();
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;
            var timelineResult = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = timelineResult.Timestamp;
        }

        async Task RefreshCredentialsAsync(ExchangeCalendarTimeline timeline)
        {
            // Renews five minutes early: a token valid until 10:03 is refreshed at 10:00, because
            // 10:03 is earlier than 10:05.
            if (globCredentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(5))
            {
                // With no token cache there is nothing to refresh silently, so full authentication
                // runs instead.
                if (globCredentials.SerializedTokenCache == null)
                {
                    await authentication.AuthenticateAsync();
                }
                else
                {
                    await authentication.RefreshTokenSilentlyAsync(false);
                }

                // Without a timeline, only the shared credentials are renewed and nothing is
                // saved.
                if (timeline != null)
                {
                    UpdateGlobCredentials(timeline);
                }
            }
        }
    }
}
