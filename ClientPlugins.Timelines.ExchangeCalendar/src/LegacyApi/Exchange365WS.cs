/*
 * Describes, for WCF, the SOAP contract of the Exchange web service's FindItem operation and the
 * XML-serialized types that its request and response carry. A caller builds a FindItemType holding
 * a calendar view with a date range, the parent folder ids, an item shape and a traversal. It
 * wraps that with optional SOAP headers in FindItemRequest and sends it through
 * ExchangeServicePortTypeClient. The reply is unpacked from FindItemResponse through response
 * messages, each with a class and code, down to a root folder whose items deserialize as
 * CalendarItemType.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The client proxy of the Exchange web service (as its service description generates it), cut to
// the FindItem operation and the types and members that the plug-in uses.
namespace Exchange365WS
{
    /// <summary>
    /// Holds the contract's two XML namespaces: Messages for the operation, its messages and
    /// message types, and Types for the data types and headers.
    /// </summary>
    internal static class Namespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = Namespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// ReplyAction "*" accepts a reply with any action. The known types let the XML serializer
        /// recognise the derived types that appear where base types are declared.
        /// </summary>
        [OperationContract(Action = Namespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [ServiceKnownType(typeof(CalendarViewType))]
        [ServiceKnownType(typeof(DistinguishedFolderIdType))]
        [ServiceKnownType(typeof(FindItemResponseMessageType))]
        [ServiceKnownType(typeof(CalendarItemType))]
        FindItemResponse FindItem(FindItemRequest request);
    }

    /// <summary>
    /// A thin WCF client: the binding and endpoint given at construction decide transport and
    /// address, and each call goes through the channel that ClientBase creates.
    /// </summary>
    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        : ClientBase<ExchangeServicePortType>(binding, remoteAddress), ExchangeServicePortType
    {
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// Unwrapped, so the FindItem body member becomes the message body element itself, while the
    /// MessageHeader fields travel as SOAP headers in the types namespace.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Namespaces.Types)]
        public object ExchangeImpersonation;

        [MessageHeader(Namespace = Namespaces.Types)]
        public object SerializedSecurityContext;

        [MessageHeader(Namespace = Namespaces.Types)]
        public object MailboxCulture;

        [MessageHeader(Namespace = Namespaces.Types)]
        public object RequestServerVersion;

        [MessageHeader(Namespace = Namespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageHeader(Namespace = Namespaces.Types)]
        public object TimeZoneContext;

        [MessageBodyMember(Namespace = Namespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture,
            object requestServerVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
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
        /// <summary>
        /// Named FindItemResponse on the wire; the field needs another name because C# forbids a
        /// member named like its enclosing class.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Namespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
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
        /// <summary>
        /// The paging element is written as CalendarView, the only derived type mapped here, so a
        /// view with start and end dates is what this request carries.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType), Order = 0)]
        public BasePagingType Item { get; set; }

        /// <summary>
        /// Each folder id is written as a DistinguishedFolderId element inside ParentFolderIds.
        /// </summary>
        [XmlArray(Order = 1)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Namespaces.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        [XmlElement(Order = 2)]
        public ItemResponseShapeType ItemShape { get; set; }

        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlInclude(typeof(CalendarViewType))]
    [XmlType(Namespace = Namespaces.Types)]
    public abstract class BasePagingType
    {
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        /// <summary>
        /// By XmlSerializer's Specified convention, MaxEntriesReturned is written only when this is
        /// true; left false, the attribute is omitted whatever its value.
        /// </summary>
        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarViewType : BasePagingType
    {
        [XmlAttribute]
        public DateTime StartDate { get; set; }

        [XmlAttribute]
        public DateTime EndDate { get; set; }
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
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Enum members serialize under their own names, so this lower-case spelling is the value
        /// sent.
        /// </summary>
        calendar
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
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

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are mapped to a type, as
        /// FindItemResponseMessageType.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = Namespaces.Messages)]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }

        public string ResponseCode { get; set; }

        /// <summary>
        /// ResponseClass tells success, warning and error apart; MessageText and ResponseCode carry
        /// the server's detail.
        /// </summary>
        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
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
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// The root folder's Items element deserializes as ArrayOfRealItemsType, so a caller casts
        /// Item to that type.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// CalendarItem elements become CalendarItemType objects held under the base ItemType.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items { get; set; }
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = Namespaces.Types)]
    public class ItemType
    {
        [XmlElement(Order = 0)]
        public ItemIdType ItemId { get; set; }

        [XmlElement(Order = 1)]
        public string Subject { get; set; }

        /// <summary>
        /// Each category is one String child element.
        /// </summary>
        [XmlArray(Order = 2)]
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarItemType : ItemType
    {
        /// <summary>
        /// Order restarts at zero for the derived members. The serializer writes base members
        /// first, giving ItemId, Subject, Categories, then Start, End, IsAllDayEvent and Location.
        /// </summary>
        [XmlElement(Order = 0)]
        public DateTime Start { get; set; }

        [XmlElement(Order = 1)]
        public DateTime End { get; set; }

        [XmlElement(Order = 2)]
        public bool IsAllDayEvent { get; set; }

        [XmlElement(Order = 3)]
        public string Location { get; set; }
    }
}
