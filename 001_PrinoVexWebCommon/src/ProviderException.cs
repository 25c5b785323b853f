/*
 * Defines exception types that carry an Error object from a provider. Two subclasses add a list of
 * missing claims and an email address, and both can be set only inside their own class.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PrinoVex.Web.Common
{
    /// <summary>
    /// A failure inside a provider. Error keeps the cause, and its exception is passed on as
    /// InnerException.
    /// </summary>
    public class ProviderException : System.Exception
    {
        public readonly Error Error;

        public ProviderException()
        {
        }

        /// <summary>
        /// Error may be null, and then the inner exception is null too; the null-conditional avoids
        /// dereferencing it.
        /// </summary>
        public ProviderException(string Message, Error Error) : base(Message, Error?.ErrorException)
        {
            this.Error = Error;
        }
    }

    public class InsufficientClaimsException : ProviderException
    {
        public List<string> MissingClaims
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }
    }

    public class NotAnAdminException : ProviderException
    {
        public string EmailID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }
    }
}
