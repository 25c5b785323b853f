namespace PrinoVex.Web.Common
{
    public class ProviderUserContext
    {  
        /// <summary>
        /// This event would be raised by the Provider during migration process. It passes the sender and the progress event data. 
        /// Client may subscribe this event to get progress report and data
        /// </summary>
        public event ProviderProgressEvent OnProviderProgress;        

        public bool IsMigratePermission 
        {
             get; set;
        }

        /// <summary>
        /// Get or Set the API invocation time out time in millisecond.
        /// Integrater may set if they would like to override this value
        /// </summary>
        public int APIInvokeTimeOut
        {
            get; set;
        } 

        /// <summary>
        /// The default value is CancellationToken.None, which never signals cancellation, until a
        /// caller sets one.
        /// </summary>
        public System.Threading.CancellationToken CancellationToken
        {
            get; set;
        }

        /// <summary>
        /// Raise the OnProviderProgress event
        /// </summary>
        public void RaiseOnProviderProgressEvent(object Sender,ProviderProgressEventData  ProgressEventData)
        {
            // The null-conditional call means raising the event with no subscribers does nothing;
            // handlers run synchronously on the caller's thread.
            OnProviderProgress?.Invoke(Sender,ProgressEventData);
        }
    }
}
