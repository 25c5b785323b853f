using PrinoVex.Web.Common;
using System.Collections.Generic;

namespace PrinoVex.Web.Google
{
    /// <summary>
    /// This is a shared base for the Google providers, limited to ProviderItem types.
    /// </summary>
    public abstract class GoogleBaseProvider<T> :PrinoVex.Web.Common.BaseProvider<T>
           where T:ProviderItem
    {      
        protected GoogleBaseProvider()
            : base()
        {
        }

        /// <summary>
        /// Writes each item through Write(T); the written items are keyed by each source item's
        /// ItemID.
        /// </summary>
        public override Dictionary<string, T> Write(List<T> Items)
        {
            Dictionary<string, T> WrittenItems = new Dictionary<string, T>();
            foreach (T Item in Items)
            {
                WrittenItems[Item.ItemID] = Write(Item);
            }
            return WrittenItems;
        }
    }
}
