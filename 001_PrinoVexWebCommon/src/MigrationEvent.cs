/*
 * An immutable record that pairs a project name with a notification template ID. Both are set only
 * in the constructor.
 */
namespace PrinoVex.Web.Common
{
    public class MigrationEvent
    {
        public string ProjectName { get; private set; }

        public NotificationTemplateId NotificationID { get; private set; }

        public MigrationEvent(string ProjectName, NotificationTemplateId NotificationID)
        {
            this.ProjectName = ProjectName;
            this.NotificationID = NotificationID;
        }
    }
}
