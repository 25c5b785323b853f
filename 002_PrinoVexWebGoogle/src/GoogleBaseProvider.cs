using PrinoVex.Web.Common;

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
    }
}
