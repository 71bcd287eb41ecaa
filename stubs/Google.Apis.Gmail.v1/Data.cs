// Stands in for the Gmail API client library (Google.Apis.Gmail.v1): the JSON shapes of the calls
// AlveNix makes, as the Gmail API names them.

using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1.Data
{
    /// <summary>One message. Which fields are filled depends on the request's format.</summary>
    public class Message : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("threadId")] public virtual string ThreadId { get; set; }
        [JsonProperty("labelIds")] public virtual IList<string> LabelIds { get; set; }
        [JsonProperty("snippet")] public virtual string Snippet { get; set; }
        [JsonProperty("historyId")] public virtual ulong? HistoryId { get; set; }
        /// <summary>When Gmail received it, milliseconds since the Unix epoch.</summary>
        [JsonProperty("internalDate")] public virtual long? InternalDate { get; set; }
        [JsonProperty("sizeEstimate")] public virtual int? SizeEstimate { get; set; }
        /// <summary>The whole RFC 822 message, base64url (format=raw, and for send/insert).</summary>
        [JsonProperty("raw")] public virtual string Raw { get; set; }
        [JsonProperty("payload")] public virtual MessagePart Payload { get; set; }
        public virtual string ETag { get; set; }
    }

    /// <summary>The parsed MIME tree (format=full / metadata); only the headers are read here.</summary>
    public class MessagePart
    {
        [JsonProperty("partId")] public virtual string PartId { get; set; }
        [JsonProperty("mimeType")] public virtual string MimeType { get; set; }
        [JsonProperty("filename")] public virtual string Filename { get; set; }
        [JsonProperty("headers")] public virtual IList<MessagePartHeader> Headers { get; set; }
        /// <summary>
        /// Unlike the library's MessagePart, this stub has no body property, so the part bodies in
        /// a full-format response are not read into this class; only the part's id, MIME type, file
        /// name, headers and child parts are kept.
        /// </summary>
        [JsonProperty("parts")] public virtual IList<MessagePart> Parts { get; set; }
        public virtual string ETag { get; set; }
    }

    public class MessagePartHeader
    {
        [JsonProperty("name")] public virtual string Name { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
        public virtual string ETag { get; set; }
    }

    public class ListMessagesResponse : IDirectResponseSchema
    {
        [JsonProperty("messages")] public virtual IList<Message> Messages { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("resultSizeEstimate")] public virtual long? ResultSizeEstimate { get; set; }
        public virtual string ETag { get; set; }
    }

    public class ModifyMessageRequest : IDirectResponseSchema
    {
        [JsonProperty("addLabelIds")] public virtual IList<string> AddLabelIds { get; set; }
        [JsonProperty("removeLabelIds")] public virtual IList<string> RemoveLabelIds { get; set; }
        public virtual string ETag { get; set; }
    }

    /// <summary>A label — Gmail's folder. System labels (INBOX, SENT, …) have type "system".</summary>
    public class Label : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("name")] public virtual string Name { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("messageListVisibility")] public virtual string MessageListVisibility { get; set; }
        [JsonProperty("labelListVisibility")] public virtual string LabelListVisibility { get; set; }
        [JsonProperty("messagesTotal")] public virtual int? MessagesTotal { get; set; }
        /// <summary>
        /// The library's Label also carries a color object with text and background colours; this
        /// stub has no such property, so label colours neither come back from list or create nor
        /// can be sent in a patch.
        /// </summary>
        [JsonProperty("messagesUnread")] public virtual int? MessagesUnread { get; set; }
        public virtual string ETag { get; set; }
    }

    public class ListLabelsResponse : IDirectResponseSchema
    {
        [JsonProperty("labels")] public virtual IList<Label> Labels { get; set; }
        public virtual string ETag { get; set; }
    }

    public class Profile : IDirectResponseSchema
    {
        [JsonProperty("emailAddress")] public virtual string EmailAddress { get; set; }
        [JsonProperty("messagesTotal")] public virtual int? MessagesTotal { get; set; }
        [JsonProperty("threadsTotal")] public virtual int? ThreadsTotal { get; set; }
        [JsonProperty("historyId")] public virtual ulong? HistoryId { get; set; }
        public virtual string ETag { get; set; }
    }

    /// <summary>Gmail's vacation responder.</summary>
    public class VacationSettings : IDirectResponseSchema
    {
        [JsonProperty("enableAutoReply")] public virtual bool? EnableAutoReply { get; set; }
        [JsonProperty("responseSubject")] public virtual string ResponseSubject { get; set; }
        [JsonProperty("responseBodyPlainText")] public virtual string ResponseBodyPlainText { get; set; }
        [JsonProperty("responseBodyHtml")] public virtual string ResponseBodyHtml { get; set; }
        [JsonProperty("restrictToContacts")] public virtual bool? RestrictToContacts { get; set; }
        [JsonProperty("restrictToDomain")] public virtual bool? RestrictToDomain { get; set; }
        /// <summary>Milliseconds since the Unix epoch.</summary>
        [JsonProperty("startTime")] public virtual long? StartTime { get; set; }
        [JsonProperty("endTime")] public virtual long? EndTime { get; set; }
        public virtual string ETag { get; set; }
    }
}
