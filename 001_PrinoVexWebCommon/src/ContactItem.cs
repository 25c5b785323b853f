/*
 * Contact record built on ProviderItem that can carry raw photo bytes.
 */
namespace PrinoVex.Web.Common
{
    public class ContactItem : ProviderItem
    {
        public byte[] Photobytes { get; set; }
        public ContactItem(string UserEmailID, object Item) : base(UserEmailID, Item)
        {
          
        }
    }
}
