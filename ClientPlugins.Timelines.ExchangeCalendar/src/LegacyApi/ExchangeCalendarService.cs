/*
 * Fetches calendar items from the Exchange Web Services endpoint on Office 365 over HTTPS, using
 * basic user name and password credentials. GetCalendarItems builds the binding, the client and a
 * date-window view, then hands them to GetCalendarItemsInternal. That method sends one FindItem
 * request against the calendar folder and unwraps the first response message. The client is closed
 * on success and aborted if anything throws, and the exception is rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{
    public static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
    {
        // create TLS
        var uri = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
        var binding = new BasicHttpBinding();

        // Transport mode runs the channel over TLS, and the Basic credential type sends the user
        // name and password below in the HTTP authorization header.
        binding.Security.Mode = BasicHttpSecurityMode.Transport;
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

        var endPoint = new EndpointAddress(uri);
        var exchangeService = new Exchange365WS.ExchangeServicePortTypeClient(binding, endPoint);
        exchangeService.ClientCredentials.UserName.UserName = username;
        exchangeService.ClientCredentials.UserName.Password = password;

        // The view caps the result at 200 entries; the serializer only emits MaxEntriesReturned
        // when its Specified flag is true.
        var calendarView = new Exchange365WS.CalendarViewType
        {
            StartDate = from,
            EndDate = to,
            MaxEntriesReturned = 200,
            MaxEntriesReturnedSpecified = true,
        };

        try
        {
            var result = GetCalendarItemsInternal(exchangeService, calendarView);
            // Close runs before returning; the returned sequence wraps an array that is already in
            // memory, so enumerating it later needs no open channel.
            exchangeService.Close();
            return result;
        }
        catch
        {
            // Abort tears the channel down without a graceful close, then the original exception
            // is rethrown unchanged.
            exchangeService.Abort();
            throw;
        }
    }

    private static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItemsInternal(Exchange365WS.ExchangeServicePortTypeClient exchangeService, Exchange365WS.CalendarViewType calendarView)
    {
        var findItem = new Exchange365WS.FindItemType();

        var itemResponseShapeType = new Exchange365WS.ItemResponseShapeType
        {
            BaseShape = Exchange365WS.DefaultShapeNamesType.Default,
        };
        findItem.ItemShape = itemResponseShapeType;

        // ParentFolderIds is typed as an array of the base folder-id type, so the element is cast
        // back to set the distinguished calendar id.
        findItem.ParentFolderIds = new[] { new Exchange365WS.DistinguishedFolderIdType() };
        ((Exchange365WS.DistinguishedFolderIdType)findItem.ParentFolderIds[0]).Id =
            Exchange365WS.DistinguishedFolderIdNameType.calendar;

        // Shallow traversal returns only items directly in the calendar folder.
        findItem.Traversal = Exchange365WS.ItemQueryTraversalType.Shallow;
        findItem.Item = calendarView;

        var itemResponse = exchangeService.FindItem(new Exchange365WS.FindItemRequest(null, null, null, null, Exchange365WS.DateTimePrecisionType.Seconds, null, findItem));

        // Only the first response message is checked; any class other than Success becomes an
        // exception carrying its response code and message text.
        if (itemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != Exchange365WS.ResponseClassType.Success)
        {
            throw new Exception($"{itemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode}: {itemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
        }

        var realItemsType = (Exchange365WS.ArrayOfRealItemsType)((Exchange365WS.FindItemResponseMessageType)itemResponse.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
        // An empty result comes back as null Items; an empty array is returned instead so callers
        // can always enumerate.
        if (realItemsType.Items == null)
        {
            return new Exchange365WS.CalendarItemType[0];
        }

        // Each item is cast to CalendarItemType, which throws when enumerated if the service
        // returned another item type.
        return realItemsType.Items.Cast<Exchange365WS.CalendarItemType>();
    }
}
