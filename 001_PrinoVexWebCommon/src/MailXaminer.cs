/*
 * A settings bag with credentials, server and ingestion URLs, case and plugin IDs, load settings
 * and a domain. Each property is marked [JsonProperty], so Newtonsoft.Json serializes it under its
 * own name.
 */
using System;
using Newtonsoft.Json;

namespace PrinoVex.Web.Common
{
    public class MailXaminer
    {
        [JsonProperty]
        public String UserName { get; set; }

        [JsonProperty]
        public String Password { get; set; }

        [JsonProperty]
        public String MailXaminerServerUrl { get; set; }

        [JsonProperty]
        public String DataIngestionUrl { get; set; }

        [JsonProperty]
        public long CaseID { get; set; }

        [JsonProperty]
        public long DataLoadPluginID { get; set; }

        [JsonProperty]
        public String LoadSettings { get; set; }

        [JsonProperty]
        public String AssignedDomain { get; set; }
    }

}
