// Stand-in for Google.Apis.Admin.Directory.directory_v1, which NuGet does not serve here: only the
// users list and get calls that UserProvider makes, against the usual Directory API address.
using System.Collections.Generic;
using Google.Apis.Services;
using Google.Apis.Util;
using GoogleClients;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService : RestService
    {
        public DirectoryService(Initializer initializer)
            : base(initializer, "admin", "https://admin.googleapis.com/admin/directory/v1/", "admin/directory/v1/")
        {
            Users = new UsersResource(this);
        }

        public virtual UsersResource Users { get; }
    }

    public class UsersResource
    {
        private readonly IClientService service;

        public UsersResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List() => new ListRequest(service);

        public virtual GetRequest Get(string userKey) => new GetRequest(service, userKey);

        /// <summary>
        /// Only customer, maxResults, pageToken and sortOrder are offered. The library's list
        /// request also has parameters such as domain, query, orderBy and showDeleted.
        /// </summary>
        public class ListRequest : RestRequest<Data.Users>
        {
            public ListRequest(IClientService service) : base(service, "GET", "users") { }

            public enum SortOrderEnum
            {
                [StringValue("ASCENDING")] ASCENDING,
                [StringValue("DESCENDING")] DESCENDING
            }

            [RequestParameter("customer", RequestParameterType.Query)]
            public virtual string Customer { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("sortOrder", RequestParameterType.Query)]
            public virtual SortOrderEnum? SortOrder { get; set; }
        }

        public class GetRequest : RestRequest<Data.User>
        {
            public GetRequest(IClientService service, string userKey) : base(service, "GET", "users/{userKey}")
            {
                UserKey = userKey;
            }

            [RequestParameter("userKey", RequestParameterType.Path)]
            public virtual string UserKey { get; private set; }
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class Users : IDirectResponseSchema
    {
        [JsonProperty("users")]
        public virtual IList<User> UsersValue { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>
    /// Only four fields are mapped. The library's User also carries many others, such as id, emails
    /// and orgUnitPath, and reading a response here drops them.
    /// </summary>
    public class User : IDirectResponseSchema
    {
        [JsonProperty("primaryEmail")]
        public virtual string PrimaryEmail { get; set; }

        [JsonProperty("name")]
        public virtual UserName Name { get; set; }

        [JsonProperty("isAdmin")]
        public virtual bool? IsAdmin { get; set; }

        [JsonProperty("suspended")]
        public virtual bool? Suspended { get; set; }

        public virtual string ETag { get; set; }
    }

    public class UserName
    {
        [JsonProperty("givenName")]
        public virtual string GivenName { get; set; }

        [JsonProperty("familyName")]
        public virtual string FamilyName { get; set; }
    }
}
