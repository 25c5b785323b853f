/*
 * Holds one user's settings for four workload areas, each an AppMetaData with an enabled flag and
 * quota figures. The email address is fixed at construction. The four slots start null and are
 * assigned later through their public setters.
 */
using System.Runtime.CompilerServices;

namespace PrinoVex.Web.Common
{
    public class UserAppMetaData
    {
        public readonly string UserEmailID;
        /// <summary>
        /// This stays null until assigned, so readers must check it before reading Enabled or the
        /// quotas; the other three slots behave the same.
        /// </summary>
        public AppMetaData Email
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        public AppMetaData Document
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        public AppMetaData Calendar
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        public AppMetaData Contact
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UserAppMetaData(string UserEmailID)
        {
            this.UserEmailID = UserEmailID;
        }
    }

    public class AppMetaData
    {
        /// <summary>
        /// All three values are nullable and start null, so a value that was never set stays
        /// distinct from false or zero.
        /// </summary>
        public bool? Enabled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }
        public long? Quota
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }
        public long? QuotaUsed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AppMetaData()
        {
        }
    }
}
