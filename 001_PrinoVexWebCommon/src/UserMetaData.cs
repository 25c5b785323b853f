/*
 * Records what is known about one user: activity, existence, file count, folder path and per-app
 * settings. The properties change only through the Set methods. Each Set method stores the value
 * and returns it, so a call can be used inline, as in if (meta.SetIsActive(flag)).
 */
using System.Runtime.CompilerServices;

namespace PrinoVex.Web.Common
{
    public class UserMetaData
    {
        /// <summary>
        /// This is fixed by the constructor and, unlike the properties, has no Set method.
        /// </summary>
        public readonly string UserEmailID;
        public bool IsActive
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }

		public bool IsUserExists
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }
        
        public int FileCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }

		public string FolderPath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }

        /// <summary>
        /// Starts null, because the constructor does not create one, so it must be supplied through
        /// SetUserAppMetaData.
        /// </summary>
        public UserAppMetaData UserAppMetaData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UserMetaData(string UserEmailID)
        {
            this.UserEmailID = UserEmailID;
            // Starting at -1 keeps a user whose files were never counted apart from one with zero
            // files. FolderPath likewise stays null until SetFolderPath is called.
            FileCount = -1;
            FolderPath = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetIsActive(bool value)
        {
            return IsActive = value;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetIsUserExist(bool value)
        {
            return IsUserExists = value;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public int SetFileCount(int value)
        {
            return FileCount = value;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public string SetFolderPath(string value)
        {
            return FolderPath = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UserAppMetaData SetUserAppMetaData(UserAppMetaData value)
        {
            return UserAppMetaData = value;
        }
    }
}
