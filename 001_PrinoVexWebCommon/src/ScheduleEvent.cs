/*
 * An event payload that names one schedule of a project by project ID, schedule ID and
 * ScheduleEventId, plus a repository domain name.
 */
namespace PrinoVex.Web.Common
{
    public class ScheduleEvent
    {
        /// <summary>
        /// This one has a public setter, unlike the other members, so it can change after
        /// construction.
        /// </summary>
        public string RepositoryDomainName { get; set; }

        public long ProjectID { get; private set; }

        public long ScheduleID { get; private set; }

        public ScheduleEventId ScheduleEventId { get; private set; }

        public ScheduleEvent(string RepositoryDomainName, long ProjectID, long ScheduleID, ScheduleEventId ScheduleEventId)
        {
            this.RepositoryDomainName = RepositoryDomainName;
            this.ProjectID = ProjectID;
            this.ScheduleID = ScheduleID;
            this.ScheduleEventId = ScheduleEventId;
        }
    }
}
