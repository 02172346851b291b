/*
 * Reads a user's calendars and events from the Google Calendar API with read-only OAuth access,
 * keeping tokens in a file store opened at construction. Each public operation gets a credential
 * through GetCredentialsAsync, keyed by the timeline key, and builds a CalendarService that is
 * disposed when the call ends. GetCalendarEvents loads the calendar color palette into
 * CalendarColors the first time it runs, then turns each selected calendar and its events into a
 * CalendarGroup. GetCalendarList returns unchecked items with WPF brushes, used for picking
 * calendars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using DwColor = System.Drawing.Color;
using MwColor = System.Windows.Media.Color;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
  /// <summary>
  /// Token store shared by every credential request; with the second argument true, keyPath is used
  /// as the folder path exactly as given.
  /// </summary>
  private readonly FileDataStore fileDataStore;

  private readonly string clientSecret;

  private readonly string clientId;

  /// <summary>
  /// Palette keyed by color id and filled by GetColors. It stays null until then, and
  /// GetCalendarEvents checks for null to decide whether to load it.
  /// </summary>
  private IDictionary<string, ColorDefinition> calendarColors;

  public IDictionary<string, ColorDefinition> CalendarColors
  {
    get => calendarColors;
    set => calendarColors = value;
  }

  public GoogleCalendarService(string keyPath)
  {
    clientSecret = StringResolver.GetString(21367);
    clientId = StringResolver.GetString(21500);
    fileDataStore = new FileDataStore(keyPath, true);
  }

  public async Task GetColors(string timelineKey)
  {
    var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
    var initializer = new BaseClientService.Initializer
    {
      HttpClientInitializer = credential,
      ApplicationName = StringResolver.GetString(21216)
    };
    using var service = new CalendarService(initializer);
    var colorsRequest = service.Colors.Get();
    var colors = await colorsRequest.ExecuteAsync();
    CalendarColors = colors.Calendar;
  }

  public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
  {
    try
    {
      var clientSecrets = new ClientSecrets
      {
        ClientId = clientId,
        ClientSecret = clientSecret
      };
      var scopes = new[] { CalendarService.Scope.CalendarReadonly };
      // The tokens are saved in fileDataStore under timelineKey, so each timeline keeps its own
      // authorization. When no token is stored, the broker runs the interactive consent flow. An
      // ArgumentException is replaced by an exception that carries a resolved message.
      return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, timelineKey, cancellationToken, fileDataStore).ConfigureAwait(continueOnCapturedContext: false);
    }
    catch (ArgumentException)
    {
      throw new Exception(StringResolver.GetString(21214));
    }
  }

  public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime @from, DateTime to, string[] calendarIds)
  {
    if (CalendarColors == null)
    {
      await GetColors(timelineKey);
    }
    UserCredential credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
    BaseClientService.Initializer initializer = new BaseClientService.Initializer
    {
      HttpClientInitializer = credential,
      ApplicationName = StringResolver.GetString(21382)
    };
    using CalendarService service = new CalendarService(initializer);
    // If calendarIds is null, every calendar is kept; otherwise only entries whose Id is in the
    // array are kept.
    IEnumerable<CalendarListEntry> calendars = (await service.CalendarList.List().ExecuteAsync()).Items.Where(a => calendarIds == null || calendarIds.Contains(a.Id));
    List<CalendarGroup> calendarGroups = new List<CalendarGroup>();
    foreach (CalendarListEntry calendar in calendars)
    {
      Events events = await GetCalendarEvents(service, calendar.Id, from, to);
      CalendarGroup item = new CalendarGroup
      {
        Id = calendar.Id,
        Title = calendar.Summary,
        Color = CalendarColors[calendar.ColorId].Background.ToRgb(),
        CalendarEvents = events.Items.Select(CalendarEvent.FromGoogleEvent).ToArray()
      };
      calendarGroups.Add(item);
    }
    return calendarGroups.ToArray();
  }

  public async Task<Events> GetCalendarEvents(CalendarService service, string calendarId, DateTime @from, DateTime to)
  {
    EventsResource.ListRequest request = service.Events.List(calendarId);
    request.TimeMin = from;
    request.TimeMax = to;
    // Recurring events are expanded into separate instances, and the API returns those that
    // overlap the range from TimeMin to TimeMax.
    request.SingleEvents = true;
    return await request.ExecuteAsync();
  }

  public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
  {
    UserCredential credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
    BaseClientService.Initializer initializer = new BaseClientService.Initializer
    {
      HttpClientInitializer = credential,
      ApplicationName = StringResolver.GetString(21326)
    };
    using CalendarService service = new CalendarService(initializer);
    CalendarList items = await service.CalendarList.List().ExecuteAsync();
    IEnumerable<GoogleCalendarListItem> calendarListItems = items.Items.Select(i => new GoogleCalendarListItem
    {
      IsChecked = false,
      Summary = i.Summary,
      Id = i.Id,
      Description = i.Description,
      BackgroundColor = new System.Windows.Media.SolidColorBrush(ConvertToMediaColor(i.BackgroundColor.ToArgb()))
    });
    return calendarListItems.ToArray();
  }

  private MwColor ConvertToMediaColor(int colorCode)
  {
    DwColor color = DwColor.FromArgb(colorCode);
    // The packed int is read as AARRGGBB, so 0xFF3366CC becomes A=255, R=0x33, G=0x66, B=0xCC.
    return MwColor.FromArgb(color.A, color.R, color.G, color.B);
  }
}
