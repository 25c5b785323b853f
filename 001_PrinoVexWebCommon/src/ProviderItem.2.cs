using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PrinoVex.Web.Common
{
    /// <summary>
    /// Describes one item being moved. Item holds the provider-specific object as given and is
    /// never changed after construction.
    /// </summary>
    public class ProviderItem
    {
        public readonly string UserEmailID;
        public readonly object Item;

        public string ItemID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }
        public string ItemName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }
        public string ParentItemID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }
        public string Path
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }
        public DateTime ItemDateTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }
        public DateTime ItemCreatedDateTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }
        public bool IsPartialData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }
        /// <summary>
        /// SizeEstimate is a plain field, so it starts at 0 unless the caller sets it.
        /// </summary>
        public long SizeEstimate;

        public int RetryCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        /// <summary>
        /// Every new item starts out marked for execution.
        /// </summary>
        public bool IsMakedForExecution;

        public List<Error> WarningErrors
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        public ProviderItem(string UserEmailID, object Item)
        {
            IsMakedForExecution = true;
            this.UserEmailID = UserEmailID;
            this.Item = Item;            
            // WarningErrors starts as an empty list, never null, so callers can add to it without
            // checking.
            WarningErrors = new List<Error>();
        }               
    }

    /// <summary>
    /// Adds folder-specific flags. IsRootFolder and IsSharedDriveItem both default to false.
    /// </summary>
    public class FolderItem : ProviderItem
    {
        public FolderType FolderType;
        public bool IsRootFolder;
        public bool IsSharedDriveItem;
        public FolderItem(string UserEmailID, object Item) : base(UserEmailID,Item) { }
    }

    public class UserItem : ProviderItem
    {
        public string FirstName;
        public string LastName;
        /// <summary>
        /// Password is kept as plain text in this object.
        /// </summary>
        public string Password;
        public string UserInternalID;

        public UserItem(string UserEmailID, object Item) : base(UserEmailID, Item) { }
    }
}
