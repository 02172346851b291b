using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The client of the Exchange web service (EWS), with only the types and members that the legacy
// calendar service and the importer use: FindItem over a calendar view.
namespace Exchange365WS
{
    internal static class Namespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = Namespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        [OperationContract(Action = Namespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    [MessageContract(WrapperName = "FindItem", WrapperNamespace = Namespaces.Messages, IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Namespaces.Types)]
        public ExchangeImpersonationType ExchangeImpersonation;

        [MessageHeader(Namespace = Namespaces.Types)]
        public SerializedSecurityContextType SerializedSecurityContext;

        [MessageHeader(Namespace = Namespaces.Types)]
        public MailboxCultureType MailboxCulture;

        [MessageHeader(Namespace = Namespaces.Types)]
        public RequestServerVersion RequestServerVersion;

        [MessageHeader(Namespace = Namespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageHeader(Namespace = Namespaces.Types)]
        public TimeZoneContextType TimeZoneContext;

        [MessageBodyMember(Namespace = Namespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(ExchangeImpersonationType exchangeImpersonation, SerializedSecurityContextType serializedSecurityContext, MailboxCultureType mailboxCulture, RequestServerVersion requestServerVersion, DateTimePrecisionType dateTimePrecision, TimeZoneContextType timeZoneContext, FindItemType findItem)
        {
            ExchangeImpersonation = exchangeImpersonation;
            SerializedSecurityContext = serializedSecurityContext;
            MailboxCulture = mailboxCulture;
            RequestServerVersion = requestServerVersion;
            DateTimePrecision = dateTimePrecision;
            TimeZoneContext = timeZoneContext;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Namespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ExchangeImpersonationType
    {
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class SerializedSecurityContextType
    {
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class MailboxCultureType
    {
        [XmlText]
        public string Value;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class RequestServerVersion
    {
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class TimeZoneContextType
    {
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemType
    {
        [XmlElement(Order = 0)]
        public ItemResponseShapeType ItemShape;

        [XmlElement("CalendarView", typeof(CalendarViewType), Namespace = Namespaces.Types, Order = 1)]
        public object Item;

        [XmlArray(Order = 2)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Namespaces.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds;

        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemResponseShapeType
    {
        [XmlElement(Order = 0)]
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute]
        public int MaxEntriesReturned;

        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified;

        [XmlAttribute]
        public DateTime StartDate;

        [XmlAttribute]
        public DateTime EndDate;
    }

    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = Namespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        calendar
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseType
    {
        [XmlElement(Order = 0)]
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType), Order = 0)]
        public ResponseMessageType[] Items;
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = Namespaces.Messages)]
    public class ResponseMessageType
    {
        [XmlElement(Order = 0)]
        public string MessageText;

        [XmlElement(Order = 1)]
        public string ResponseCode;

        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        [XmlElement(Order = 0)]
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class FindItemParentType
    {
        [XmlElement("Items", typeof(ArrayOfRealItemsType), Order = 0)]
        public object Item;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ArrayOfRealItemsType
    {
        [XmlElement("CalendarItem", typeof(CalendarItemType), Order = 0)]
        public ItemType[] Items;
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = Namespaces.Types)]
    public class ItemType
    {
        [XmlElement(Order = 0)]
        public ItemIdType ItemId;

        [XmlElement(Order = 1)]
        public string Subject;

        [XmlArray(Order = 2)]
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarItemType : ItemType
    {
        [XmlElement(Order = 0)]
        public DateTime Start;

        [XmlElement(Order = 1)]
        public DateTime End;

        [XmlElement(Order = 2)]
        public bool IsAllDayEvent;

        [XmlElement(Order = 3)]
        public string Location;
    }
}
