// Stand-in for Google.Apis.Gmail.v1, which NuGet does not serve here: only the label get call that
// UserProvider makes, against the usual Gmail API address. Its users resource is nested in
// GmailService so that it does not clash with the Directory stand-in's UsersResource.
using Google.Apis.Services;
using Google.Apis.Util;
using GoogleClients;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1
{
    public class GmailService : RestService
    {
        public GmailService(Initializer initializer)
            : base(initializer, "gmail", "https://gmail.googleapis.com/gmail/v1/", "gmail/v1/")
        {
            Users = new UsersResource(this);
        }

        public virtual UsersResource Users { get; }

        /// <summary>
        /// Offers only labels, and within labels only Get. The library's users resource also has
        /// messages, threads, drafts, history and settings, and its labels resource also has list,
        /// create, update and delete.
        /// </summary>
        public class UsersResource
        {
            public UsersResource(IClientService service)
            {
                Labels = new LabelsResource(service);
            }

            public virtual LabelsResource Labels { get; }

            public class LabelsResource
            {
                private readonly IClientService service;

                public LabelsResource(IClientService service)
                {
                    this.service = service;
                }

                public virtual GetRequest Get(string userId, string id) => new GetRequest(service, userId, id);

                public class GetRequest : RestRequest<Data.Label>
                {
                    public GetRequest(IClientService service, string userId, string id) : base(service, "GET", "users/{userId}/labels/{id}")
                    {
                        UserId = userId;
                        Id = id;
                    }

                    [RequestParameter("userId", RequestParameterType.Path)]
                    public virtual string UserId { get; private set; }

                    [RequestParameter("id", RequestParameterType.Path)]
                    public virtual string Id { get; private set; }
                }
            }
        }
    }

}

namespace Google.Apis.Gmail.v1.Data
{
    public class Label : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }

        public virtual string ETag { get; set; }
    }
}
