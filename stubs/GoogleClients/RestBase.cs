// Stand-in support code for the Google REST client libraries that NuGet does not serve here
// (Calendar v3, Gmail v1, Admin Directory v1). It builds on the served Google.Apis core, so each
// call is a real HTTPS request with JSON in and out, and a failure is a GoogleApiException.
using System.Collections.Generic;
using System.Reflection;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace GoogleClients
{
    /// <summary>
    /// A client service at a fixed base address.
    /// </summary>
    public abstract class RestService : BaseClientService
    {
        private readonly string name;
        private readonly string baseUri;
        private readonly string basePath;

        protected RestService(Initializer initializer, string name, string baseUri, string basePath) : base(initializer)
        {
            this.name = name;
            this.baseUri = GetEffectiveUri(BaseUriOverride, baseUri);
            this.basePath = basePath;
        }

        public override string Name => name;
        public override string BaseUri => baseUri;
        public override string BasePath => basePath;
        public override IList<string> Features => new string[0];
    }

    /// <summary>
    /// A request whose parameters are the properties marked with RequestParameter; path
    /// parameters are required. Body, when set, is sent as the JSON body.
    /// </summary>
    public abstract class RestRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string method;
        private readonly string path;
        private readonly object body;

        protected RestRequest(IClientService service, string method, string path, object body = null) : base(service)
        {
            this.method = method;
            this.path = path;
            this.body = body;
            InitParameters();
        }

        [RequestParameter("fields", RequestParameterType.Query)]
        public virtual string Fields { get; set; }

        public override string MethodName => path;
        public override string HttpMethod => method;
        public override string RestPath => path;

        protected override object GetBody() => body;

        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                RequestParameterAttribute attribute = CustomAttributeExtensions.GetCustomAttribute<RequestParameterAttribute>(property);
                if (attribute != null && !RequestParameters.ContainsKey(attribute.Name))
                {
                    bool isPath = attribute.Type == RequestParameterType.Path;
                    RequestParameters.Add(attribute.Name, new Parameter
                    {
                        Name = attribute.Name,
                        IsRequired = isPath,
                        ParameterType = isPath ? "path" : "query"
                    });
                }
            }
        }
    }
}
