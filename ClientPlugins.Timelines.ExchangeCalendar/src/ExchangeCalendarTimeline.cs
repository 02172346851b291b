/*
 * Timeline subtype whose settings live in the base Properties dictionary. Each property reads its
 * value through GetPropertyValueOrDefault under its own name and writes it back under the same
 * key. The values include the display colour, the Office 365 access token with its expiry and
 * serialized token cache, and the chosen calendar id.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

#nullable enable

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public ExchangeCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        public int Color
        {
            get => GetPropertyValueOrDefault<int>(nameof(Color));
            set => Properties["Color"] = value;
        }

        /// <summary>
        /// The importer uses the Office 365 path when this is non-null and no username and password
        /// are stored.
        /// </summary>
        public string? AccessToken
        {
            get => GetPropertyValueOrDefault<string?>(nameof(AccessToken));
            set => Properties["AccessToken"] = value;
        }

        /// <summary>
        /// The token cache is stored as an integer array, and its format is recorded separately in
        /// SerializedTokenCacheFormat.
        /// </summary>
        public int[]? SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]?>(nameof(SerializedTokenCache));
            set => Properties["SerializedTokenCache"] = value;
        }

        /// <summary>
        /// The expiry is stored as a string, not a DateTime.
        /// </summary>
        public string? ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string?>(nameof(ValidUntilUtc));
            set => Properties["ValidUntilUtc"] = value;
        }

        public string? SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string?>(nameof(SerializedTokenCacheFormat));
            set => Properties["SerializedTokenCacheFormat"] = value;
        }

        public string? ExchangeCalendarId
        {
            // The setter's string key must match the name that the getter reads through nameof.
            get => GetPropertyValueOrDefault<string?>(nameof(ExchangeCalendarId)); 
            set => Properties["ExchangeCalendarId"] = value;
        }
    }
}
