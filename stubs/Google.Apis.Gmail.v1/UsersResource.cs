// Stands in for the Gmail API client library (Google.Apis.Gmail.v1): the users resource and the
// requests AlveNix makes. Each request is a real HTTP call through Google.Apis.

using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1
{
    /// <summary>users.*</summary>
    public class UsersResource
    {
        private readonly IClientService _service;

        /// <summary>
        /// Only the messages, labels and settings sub-resources exist in this stub; the library's
        /// UsersResource also carries drafts, history and threads, so there is no request class
        /// here for users.drafts, users.history or users.threads.
        /// </summary>
        public UsersResource(IClientService service)
        {
            _service = service;
            Messages = new MessagesResource(service);
            Labels = new LabelsResource(service);
            Settings = new SettingsResource(service);
        }

        public virtual MessagesResource Messages { get; }

        public virtual LabelsResource Labels { get; }

        public virtual SettingsResource Settings { get; }

        /// <summary>users.getProfile — the mailbox address and counters.</summary>
        public virtual GetProfileRequest GetProfile(string userId) => new(_service, userId);

        public class GetProfileRequest : GmailBaseServiceRequest<Profile>
        {
            public GetProfileRequest(IClientService service, string userId) : base(service)
            {
                UserId = userId;
                InitParameters();
            }

            [RequestParameter("userId", RequestParameterType.Path)]
            public virtual string UserId { get; private set; }

            public override string MethodName => "getProfile";
            public override string HttpMethod => "GET";
            public override string RestPath => "gmail/v1/users/{userId}/profile";

            protected override void InitParameters()
            {
                base.InitParameters();
                Declare("userId", "path", required: true);
            }
        }

        /// <summary>users.messages.*</summary>
        public class MessagesResource
        {
            private readonly IClientService _service;

            /// <summary>
            /// Only list, get, send, insert, modify, trash and delete are here; the library's
            /// messages resource also has untrash, import, batchModify, batchDelete and the
            /// attachments sub-resource, none of which this stub offers.
            /// </summary>
            public MessagesResource(IClientService service) => _service = service;

            public virtual ListRequest List(string userId) => new(_service, userId);

            public virtual GetRequest Get(string userId, string id) => new(_service, userId, id);

            /// <summary>
            /// Send and Insert take only a Message body here; the library also has overloads that
            /// take a stream and a content type and upload the message as media, and this stub has
            /// no such overloads.
            /// </summary>
            public virtual SendRequest Send(Message body, string userId) => new(_service, body, userId);

            public virtual InsertRequest Insert(Message body, string userId) => new(_service, body, userId);

            public virtual ModifyRequest Modify(ModifyMessageRequest body, string userId, string id) => new(_service, body, userId, id);

            public virtual TrashRequest Trash(string userId, string id) => new(_service, userId, id);

            public virtual DeleteRequest Delete(string userId, string id) => new(_service, userId, id);

            /// <summary>users.messages.list — ids of the messages matching the labels and query, newest first.</summary>
            public class ListRequest : GmailBaseServiceRequest<ListMessagesResponse>
            {
                public ListRequest(IClientService service, string userId) : base(service)
                {
                    UserId = userId;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                /// <summary>Only messages carrying all of these labels.</summary>
                [RequestParameter("labelIds", RequestParameterType.Query)]
                public virtual Repeatable<string> LabelIds { get; set; }

                /// <summary>A Gmail search query ("from:x newer_than:2d").</summary>
                [RequestParameter("q", RequestParameterType.Query)]
                public virtual string Q { get; set; }

                [RequestParameter("maxResults", RequestParameterType.Query)]
                public virtual long? MaxResults { get; set; }

                [RequestParameter("pageToken", RequestParameterType.Query)]
                public virtual string PageToken { get; set; }

                [RequestParameter("includeSpamTrash", RequestParameterType.Query)]
                public virtual bool? IncludeSpamTrash { get; set; }

                public override string MethodName => "list";
                public override string HttpMethod => "GET";
                public override string RestPath => "gmail/v1/users/{userId}/messages";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                    Declare("labelIds", "query");
                    Declare("q", "query");
                    Declare("maxResults", "query");
                    Declare("pageToken", "query");
                    Declare("includeSpamTrash", "query");
                }
            }

            /// <summary>users.messages.get</summary>
            public class GetRequest : GmailBaseServiceRequest<Message>
            {
                public GetRequest(IClientService service, string userId, string id) : base(service)
                {
                    UserId = userId;
                    Id = id;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                [RequestParameter("id", RequestParameterType.Path)]
                public virtual string Id { get; private set; }

                [RequestParameter("format", RequestParameterType.Query)]
                public virtual FormatEnum? Format { get; set; }

                /// <summary>With <see cref="FormatEnum.Metadata"/>: only these headers.</summary>
                [RequestParameter("metadataHeaders", RequestParameterType.Query)]
                public virtual Repeatable<string> MetadataHeaders { get; set; }

                public enum FormatEnum
                {
                    [StringValue("minimal")] Minimal = 0,
                    [StringValue("full")] Full = 1,
                    [StringValue("raw")] Raw = 2,
                    [StringValue("metadata")] Metadata = 3,
                }

                public override string MethodName => "get";
                public override string HttpMethod => "GET";
                public override string RestPath => "gmail/v1/users/{userId}/messages/{id}";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                    Declare("id", "path", required: true);
                    Declare("format", "query");
                    Declare("metadataHeaders", "query");
                }
            }

            /// <summary>users.messages.send — sends a raw RFC 822 message; Gmail files it under SENT.</summary>
            public class SendRequest : GmailBaseServiceRequest<Message>
            {
                private readonly Message _body;

                public SendRequest(IClientService service, Message body, string userId) : base(service)
                {
                    _body = body;
                    UserId = userId;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                protected override object GetBody() => _body;

                public override string MethodName => "send";
                public override string HttpMethod => "POST";
                public override string RestPath => "gmail/v1/users/{userId}/messages/send";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                }
            }

            /// <summary>users.messages.insert — files a raw message into the mailbox without sending it.</summary>
            public class InsertRequest : GmailBaseServiceRequest<Message>
            {
                private readonly Message _body;

                /// <summary>
                /// Unlike the library's insert request, this one declares no internalDateSource or
                /// deleted query parameters, so neither can be set, and Gmail applies its own
                /// defaults for both on every insert made through it.
                /// </summary>
                public InsertRequest(IClientService service, Message body, string userId) : base(service)
                {
                    _body = body;
                    UserId = userId;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                protected override object GetBody() => _body;

                public override string MethodName => "insert";
                public override string HttpMethod => "POST";
                public override string RestPath => "gmail/v1/users/{userId}/messages";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                }
            }

            /// <summary>users.messages.modify — adds and removes labels.</summary>
            public class ModifyRequest : GmailBaseServiceRequest<Message>
            {
                private readonly ModifyMessageRequest _body;

                public ModifyRequest(IClientService service, ModifyMessageRequest body, string userId, string id) : base(service)
                {
                    _body = body;
                    UserId = userId;
                    Id = id;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                [RequestParameter("id", RequestParameterType.Path)]
                public virtual string Id { get; private set; }

                protected override object GetBody() => _body;

                public override string MethodName => "modify";
                public override string HttpMethod => "POST";
                public override string RestPath => "gmail/v1/users/{userId}/messages/{id}/modify";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                    Declare("id", "path", required: true);
                }
            }

            /// <summary>users.messages.trash</summary>
            public class TrashRequest : GmailBaseServiceRequest<Message>
            {
                public TrashRequest(IClientService service, string userId, string id) : base(service)
                {
                    UserId = userId;
                    Id = id;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                [RequestParameter("id", RequestParameterType.Path)]
                public virtual string Id { get; private set; }

                public override string MethodName => "trash";
                public override string HttpMethod => "POST";
                public override string RestPath => "gmail/v1/users/{userId}/messages/{id}/trash";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                    Declare("id", "path", required: true);
                }
            }

            /// <summary>users.messages.delete — removes the message for good (needs the full mail scope).</summary>
            public class DeleteRequest : GmailBaseServiceRequest<string>
            {
                public DeleteRequest(IClientService service, string userId, string id) : base(service)
                {
                    UserId = userId;
                    Id = id;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                [RequestParameter("id", RequestParameterType.Path)]
                public virtual string Id { get; private set; }

                public override string MethodName => "delete";
                public override string HttpMethod => "DELETE";
                public override string RestPath => "gmail/v1/users/{userId}/messages/{id}";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                    Declare("id", "path", required: true);
                }
            }
        }

        /// <summary>users.labels.*</summary>
        public class LabelsResource
        {
            private readonly IClientService _service;

            public LabelsResource(IClientService service) => _service = service;

            /// <summary>
            /// Only list, create, patch and delete exist here; the library's labels resource also
            /// has get and update (a full PUT of the label), which this stub omits.
            /// </summary>
            public virtual ListRequest List(string userId) => new(_service, userId);

            public virtual CreateRequest Create(Label body, string userId) => new(_service, body, userId);

            public virtual PatchRequest Patch(Label body, string userId, string id) => new(_service, body, userId, id);

            public virtual DeleteRequest Delete(string userId, string id) => new(_service, userId, id);

            public class ListRequest : GmailBaseServiceRequest<ListLabelsResponse>
            {
                public ListRequest(IClientService service, string userId) : base(service)
                {
                    UserId = userId;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                public override string MethodName => "list";
                public override string HttpMethod => "GET";
                public override string RestPath => "gmail/v1/users/{userId}/labels";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                }
            }

            public class CreateRequest : GmailBaseServiceRequest<Label>
            {
                private readonly Label _body;

                public CreateRequest(IClientService service, Label body, string userId) : base(service)
                {
                    _body = body;
                    UserId = userId;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                protected override object GetBody() => _body;

                public override string MethodName => "create";
                public override string HttpMethod => "POST";
                public override string RestPath => "gmail/v1/users/{userId}/labels";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                }
            }

            public class PatchRequest : GmailBaseServiceRequest<Label>
            {
                private readonly Label _body;

                public PatchRequest(IClientService service, Label body, string userId, string id) : base(service)
                {
                    _body = body;
                    UserId = userId;
                    Id = id;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                [RequestParameter("id", RequestParameterType.Path)]
                public virtual string Id { get; private set; }

                protected override object GetBody() => _body;

                public override string MethodName => "patch";
                public override string HttpMethod => "PATCH";
                public override string RestPath => "gmail/v1/users/{userId}/labels/{id}";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                    Declare("id", "path", required: true);
                }
            }

            public class DeleteRequest : GmailBaseServiceRequest<string>
            {
                public DeleteRequest(IClientService service, string userId, string id) : base(service)
                {
                    UserId = userId;
                    Id = id;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                [RequestParameter("id", RequestParameterType.Path)]
                public virtual string Id { get; private set; }

                public override string MethodName => "delete";
                public override string HttpMethod => "DELETE";
                public override string RestPath => "gmail/v1/users/{userId}/labels/{id}";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                    Declare("id", "path", required: true);
                }
            }
        }

        /// <summary>users.settings.*</summary>
        public class SettingsResource
        {
            private readonly IClientService _service;

            /// <summary>
            /// The vacation update is the only settings call in this stub; the library's settings
            /// resource also reads the vacation responder and covers filters, forwarding, IMAP,
            /// POP, language, send-as and delegates.
            /// </summary>
            public SettingsResource(IClientService service) => _service = service;

            /// <summary>users.settings.updateVacation — Gmail's own automatic reply.</summary>
            public virtual UpdateVacationRequest UpdateVacation(VacationSettings body, string userId) => new(_service, body, userId);

            public class UpdateVacationRequest : GmailBaseServiceRequest<VacationSettings>
            {
                private readonly VacationSettings _body;

                public UpdateVacationRequest(IClientService service, VacationSettings body, string userId) : base(service)
                {
                    _body = body;
                    UserId = userId;
                    InitParameters();
                }

                [RequestParameter("userId", RequestParameterType.Path)]
                public virtual string UserId { get; private set; }

                protected override object GetBody() => _body;

                public override string MethodName => "updateVacation";
                public override string HttpMethod => "PUT";
                public override string RestPath => "gmail/v1/users/{userId}/settings/vacation";

                protected override void InitParameters()
                {
                    base.InitParameters();
                    Declare("userId", "path", required: true);
                }
            }
        }
    }
}
