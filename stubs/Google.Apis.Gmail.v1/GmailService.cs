// Stands in for the Gmail API client library (Google.Apis.Gmail.v1), which the package feed does
// not serve. Only the Gmail calls AlveNix makes are here. They do the real HTTP work through the
// Google.Apis base classes (auth, retries, errors as GoogleApiException); the server is the one in
// BaseClientService.Initializer.BaseUri, or Google's own when none is given.

using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
    /// <summary>The Gmail API (v1): users.getProfile, users.messages, users.labels, users.settings.</summary>
    public class GmailService : BaseClientService
    {
        public const string Version = "v1";

        /// <summary>Google's server, used when the initializer names none.</summary>
        public const string DefaultBaseUri = "https://gmail.googleapis.com/";

        public GmailService() : this(new Initializer())
        {
        }

        public GmailService(Initializer initializer) : base(initializer)
        {
            BaseUri = GetEffectiveUri(BaseUriOverride, DefaultBaseUri);
            BatchUri = GetEffectiveUri(null, DefaultBaseUri + "batch");
            Users = new UsersResource(this);
        }

        public override IList<string> Features => Array.Empty<string>();

        public override string Name => "gmail";

        public override string BaseUri { get; }

        public override string BasePath => "";

        public override string BatchUri { get; }

        public override string BatchPath => "batch";

        public virtual UsersResource Users { get; }

        /// <summary>The OAuth scopes the calls here need.</summary>
        public static class Scope
        {
            /// <summary>Read, compose, send and permanently delete all mail.</summary>
            public const string MailGoogleCom = "https://mail.google.com/";

            /// <summary>All read/write operations except immediate, permanent deletion.</summary>
            public const string GmailModify = "https://www.googleapis.com/auth/gmail.modify";

            /// <summary>Manage basic mail settings (the vacation responder).</summary>
            public const string GmailSettingsBasic = "https://www.googleapis.com/auth/gmail.settings.basic";

            public const string GmailSend = "https://www.googleapis.com/auth/gmail.send";

            public const string GmailLabels = "https://www.googleapis.com/auth/gmail.labels";
        }
    }

    /// <summary>Common base of every Gmail request here.</summary>
    public abstract class GmailBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected GmailBaseServiceRequest(IClientService service) : base(service)
        {
        }

        /// <summary>Declares a parameter, so the request builder accepts and places it.</summary>
        protected void Declare(string name, string type, bool required = false)
        {
            RequestParameters.Add(name, new Parameter
            {
                Name = name,
                IsRequired = required,
                ParameterType = type,
                DefaultValue = null,
                Pattern = null,
            });
        }
    }
}
