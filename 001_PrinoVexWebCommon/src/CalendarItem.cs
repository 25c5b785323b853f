/*
 * Calendar entry built on ProviderItem, adding a timezone string and an attachment list the
 * constructor creates empty.
 */
using System;
using System.Collections.Generic;

namespace PrinoVex.Web.Common
{
    public class CalendarItem : ProviderItem
    {
        public bool HasAttachments;
        public List<DocumentItem> Attachments;
        public string TimeZone;
        public CalendarItem(string UserEmailID, object Item) : base(UserEmailID, Item)
        {
            Attachments = new List<DocumentItem>();
        }
    }
}
