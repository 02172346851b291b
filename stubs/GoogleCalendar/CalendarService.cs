// Stand-in for the Google.Apis.Calendar.v3 package, which is not served: the calls the Google
// calendar plug-in makes (colours, calendar list, events of a calendar), built on the served
// Google.Apis client library. The base address is Google's unless the environment variable
// GOOGLE_CALENDAR_BASE_URI points it elsewhere (such as stubs/CalendarServer on this machine).
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public const string BaseUriVariable = "GOOGLE_CALENDAR_BASE_URI";

        public CalendarService(Initializer initializer) : base(initializer)
        {
            Colors = new ColorsResource(this);
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public override string Name => "calendar";

        public override string BaseUri => BaseUriOverride ?? Environment.GetEnvironmentVariable(BaseUriVariable) ?? "https://www.googleapis.com/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public override string BatchUri => "https://www.googleapis.com/batch/calendar/v3";

        public override string BatchPath => "batch/calendar/v3";

        public override IList<string> Features => Array.Empty<string>();

        public ColorsResource Colors { get; }

        public CalendarListResource CalendarList { get; }

        public EventsResource Events { get; }
    }

    /// <summary>A GET request of the calendar API at a path under the service's base address.</summary>
    public class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string restPath;

        public CalendarRequest(IClientService service, string methodName, string restPath) : base(service)
        {
            MethodName = methodName;
            this.restPath = restPath;
            InitParameters();
        }

        public override string MethodName { get; }

        public override string RestPath => restPath;

        public override string HttpMethod => "GET";
    }

    public class ColorsResource(IClientService service)
    {
        public CalendarRequest<Data.Colors> Get() => new(service, "get", "colors");
    }

    public class CalendarListResource(IClientService service)
    {
        public CalendarRequest<Data.CalendarList> List() => new(service, "list", "users/me/calendarList");
    }

    public class EventsResource(IClientService service)
    {
        public ListRequest List(string calendarId) => new(service, calendarId);

        public class ListRequest : CalendarRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service, "list", "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual DateTime? TimeMin { get; set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual DateTime? TimeMax { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("timeMin", new Parameter { Name = "timeMin", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("timeMax", new Parameter { Name = "timeMax", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("singleEvents", new Parameter { Name = "singleEvents", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class Colors : IDirectResponseSchema
    {
        [JsonProperty("calendar")]
        public virtual IDictionary<string, ColorDefinition> Calendar { get; set; } = new Dictionary<string, ColorDefinition>();

        public virtual string ETag { get; set; } = "";
    }

    public class ColorDefinition
    {
        [JsonProperty("background")]
        public virtual string Background { get; set; } = "";

        [JsonProperty("foreground")]
        public virtual string Foreground { get; set; } = "";
    }

    public class CalendarList : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<CalendarListEntry> Items { get; set; } = new List<CalendarListEntry>();

        public virtual string ETag { get; set; } = "";
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; } = "";

        [JsonProperty("summary")]
        public virtual string Summary { get; set; } = "";

        [JsonProperty("description")]
        public virtual string? Description { get; set; }

        [JsonProperty("colorId")]
        public virtual string ColorId { get; set; } = "";

        [JsonProperty("backgroundColor")]
        public virtual string BackgroundColor { get; set; } = "";
    }

    public class Events : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<Event> Items { get; set; } = new List<Event>();

        public virtual string ETag { get; set; } = "";
    }

    public class Event
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; } = "";

        [JsonProperty("summary")]
        public virtual string Summary { get; set; } = "";

        [JsonProperty("description")]
        public virtual string? Description { get; set; }

        [JsonProperty("location")]
        public virtual string? Location { get; set; }

        [JsonProperty("start")]
        public virtual EventDateTime Start { get; set; } = new();

        [JsonProperty("end")]
        public virtual EventDateTime End { get; set; } = new();
    }

    /// <summary>A timed event's date and time, or an all-day event's date ("yyyy-MM-dd").</summary>
    public class EventDateTime
    {
        [JsonProperty("dateTime")]
        public virtual DateTime? DateTime { get; set; }

        [JsonProperty("date")]
        public virtual string? Date { get; set; }
    }
}
