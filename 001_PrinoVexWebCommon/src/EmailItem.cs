/*
 * Mail message built on ProviderItem, with raw content, thread id, draft and read state, and
 * attachments; the constructor makes the attachment list empty rather than null.
 */
using System.Collections.Generic;

namespace PrinoVex.Web.Common
{
    public class EmailItem : ProviderItem
    {
        public string Raw { get; set; }
        public string ThreadID;
        public bool IsDraft { get; set; }
        public bool IsRead { get; set; }
        public bool HasAttachments;
        public List<DocumentItem> Attachments;

        public EmailItem(string UserEmailID, object Item):base(UserEmailID,Item)
        {
            Attachments = new List<DocumentItem>();            
        }
    }
}
