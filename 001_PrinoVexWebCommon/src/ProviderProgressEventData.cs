/*
 * One progress notification holding the workload type, user email, event name and payload in
 * read-only fields that only the constructor sets; ProviderUserContext hands it to
 * OnProviderProgress subscribers.
 */
namespace PrinoVex.Web.Common
{
    public class ProviderProgressEventData
    {
        public readonly ProviderWorloadType WorkLoadType;
        public readonly string UserEmaiID;
        public readonly ProviderEvent EventName;
        public readonly object EventData;
        public ProviderProgressEventData(ProviderWorloadType WorkLoadType,string UserEmaiID, ProviderEvent EventName, object EventData)
        {
            this.WorkLoadType = WorkLoadType;
            this.UserEmaiID = UserEmaiID;
            this.EventName = EventName;
            this.EventData = EventData;
        }
    }
}
