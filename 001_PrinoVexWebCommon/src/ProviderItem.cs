/*
 * Defines the data carriers a provider works with. A ProviderItem base holds the owning account
 * identifier and an opaque source object, and subclasses add folder, user, task, site, list,
 * group, team and channel-message fields. Each subclass constructor only forwards both arguments
 * to the base, so every item starts marked for execution with an empty warning list.
 * ProviderResourceContext bundles run options, a cancellation token and a progress event that
 * callers raise through one helper. ResourcePool wraps a blocking collection so threads can borrow
 * and hand back shared objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PrinoVex.Web.Common
{
    /// <summary>
    /// Base for every item type here; the two readonly fields are fixed at construction, while the
    /// rest are set later by whoever builds the item.
    /// </summary>
    public class ProviderItem
    {
        public readonly string UserEmailID;
        /// <summary>
        /// Kept as object, so consumers must cast it back to whatever concrete type they stored.
        /// </summary>
        public readonly object Item;

        public string ItemID
        {
            // NoInlining on each accessor makes the JIT keep these getters and setters as real
            // calls rather than folding them into the caller.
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
        /// <summary>
        /// The constructor sets neither timestamp, so each stays at DateTime.MinValue until
        /// assigned.
        /// </summary>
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
        /// Plain field with no initializer, so it reads zero until a caller fills it.
        /// </summary>
        public long SizeEstimate;

        /// <summary>
        /// Starts at zero; nothing in this class increments it.
        /// </summary>
        public int RetryCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set;
        }

        /// <summary>
        /// The base constructor sets this to true, so every item of any subclass begins selected
        /// unless a caller clears it.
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
            // Created here so callers can append warnings without first checking for null.
            WarningErrors = new List<Error>();
        }               
    }

    /// <summary>
    /// Folder variant; FolderType is left at its default value until assigned.
    /// </summary>
    public class FolderItem : ProviderItem
    {
        public FolderType FolderType;
        public bool IsRootFolder;
        public bool IsSharedDriveItem;
        public FolderItem(string UserEmailID, object Item) : base(UserEmailID,Item) { }
    }

    /// <summary>
    /// User variant; the inherited UserEmailID and these four string fields are independent, and
    /// none is derived from another.
    /// </summary>
    public class UserItem : ProviderItem
    {
        public string FirstName;
        public string LastName;
        public string Password;
        public string UserInternalID;

        public UserItem(string UserEmailID, object Item) : base(UserEmailID, Item) { }
    }

    #region CategoryItem
    public class CategoryItem : ProviderItem
    {
        public CategoryItem(string UserEmailID, object Item)
            : base(UserEmailID, Item)
        {

        }
    }
    #endregion CategoryItem

    #region TaskItem
    public class TaskItem : ProviderItem
    {
        public TaskItem(string UserEmailID, object Item)
            : base(UserEmailID, Item)
        {
            // Only Attachments is initialized; HasAttachments stays false, and this class does not
            // tie it to the list's count.
            Attachments = new List<DocumentItem>();
        }

        public bool HasAttachments
        {
            get;
            set;
        }

        public List<DocumentItem> Attachments
        {
            get;
            set;
        }
    }
    #endregion TaskItem

    #region SiteItem
    public class SiteItem : ProviderItem
    {
        public SiteItem(string UserEmailID, object Item)
            : base(UserEmailID, Item)
        {

        }

        public string WebUrl { get; set; }
        public string SiteId { get; set; }
    }
    #endregion SiteItem

    #region SiteListItem
    public class SiteListItem : ProviderItem
    {
        public SiteListItem(string UserEmailID, object Item)
            : base(UserEmailID, Item)
        {

        }

        public string DriveID { get; set; }

        /// <summary>
        /// No initializer, so Columns is null until a caller assigns a list.
        /// </summary>
        public List<string> Columns
        {
            get;
            set;
        }
    }
    #endregion SiteListItem

    #region SiteListItemItem
    public class SiteListItemItem : ProviderItem
    {
        public SiteListItemItem(string UserEmailID, object Item)
            : base(UserEmailID, Item)
        {

        }
    }
    #endregion SiteListItemItem

    #region GroupItem
    public class GroupItem : ProviderItem
    {
        /// <summary>
        /// The argument named ResourceID is stored in the inherited UserEmailID field, the same
        /// slot that user-based items fill with an email.
        /// </summary>
        public GroupItem(string ResourceID, object Item)
            : base(ResourceID, Item)
        {

        }

        public bool IsTeamGroup
        {
            get;
            set;
        }

        public string MailNickname
        {
            get;
            set;
        }
    }
    #endregion GroupItem
    
    #region GroupMemberItem
    /// <summary>
    /// Derives from UserItem, so a member carries the name, internal ID and password fields
    /// alongside IsOwner.
    /// </summary>
    public class GroupMemberItem : UserItem
    {
        public GroupMemberItem(string ResourceID, object Item)
            : base(ResourceID, Item)
        {

        }

        public bool IsOwner
        {
            get;
            set;
        }
    }
    #endregion GroupMemberItem

    #region TeamItem
    /// <summary>
    /// A TeamItem is a GroupItem, so it inherits IsTeamGroup and MailNickname and adds only the
    /// archive flag.
    /// </summary>
    public class TeamItem : GroupItem
    {
        public TeamItem(string ResourceID, object Item)
            : base(ResourceID, Item)
        {

        }

        public bool IsArchive
        {
            get;
            set;
        }
    }
    #endregion TeamItem

    #region TeamMemberItem
    public class TeamMemberItem : UserItem
    {
        public TeamMemberItem(string ResourceID, object Item)
            : base(ResourceID, Item)
        {

        }

        public bool IsOwner
        {
            get;
            set;
        }
    }
    #endregion TeamMemberItem

    #region TeamChannelItem
    public class TeamChannelItem  : ProviderItem
    {
        public TeamChannelItem(string ResourceID, object Item)
            : base(ResourceID, Item)
        {

        }

        public string DriveID
        {
            get;
            set;
        }
        public string ChannelFolderID
        {
            get;
            set;
        }
    }
    #endregion TeamChannelItem

    #region TeamChannelMessagesItem
    public class TeamChannelMessagesItem : ProviderItem
    {
        public TeamChannelMessagesItem(string ResourceID, object Item)
            : base(ResourceID, Item)
        {

        }

        /// <summary>
        /// Links a message to its team object; HostedContentsList below stays null until assigned.
        /// </summary>
        public TeamItem Team
        {
            get;
            set;
        }

        public bool IsReplyMessage
        {
            get;
            set;
        }

        public List<MessageAttachmentContents> HostedContentsList
        {
            get;
            set;
        }
    }
    #endregion TeamChannelMessagesItem

    #region ProviderResourceContext
    /// <summary>
    /// Per-run settings passed to providers; every property is a plain auto-property that holds its
    /// default (false, zero, default token) until set.
    /// </summary>
    public class ProviderResourceContext
    {
        #region Event
        public event ProviderProgressEvent OnProviderProgress;
        #endregion Event

        /// <summary>
        /// Invokes every subscribed handler with the given sender and data, and does nothing when
        /// no handler is attached.
        /// </summary>
        public void RaiseOnProviderProgressEvent(object Sender, ProviderProgressEventData ProgressEventData)
        {
            if (OnProviderProgress != null)
            {
                OnProviderProgress(Sender, ProgressEventData);
            }
        }

        #region Property
        public bool IsMigratePermission
        {
            get;set;
        }
        public bool IsRerunFullMigration
        {
            get;set;
        }

        public bool ProcessAllFolders
        {
            get; set;
        }

        public MailboxMode MailboxMode
        {
            get;
            set;
        }

        public ExportMode ExportMode
        {
            get;
            set;
        }

        /// <summary>
        /// Holds a timeout as a plain int; this class attaches no unit or range check to it.
        /// </summary>
        public int APIInvokeTimeOut
        {
            get;
            set;
        }

        public ResourceName ResourceName
        {
            get;
            set;
        }

        /// <summary>
        /// If unassigned, this holds default(CancellationToken), which equals
        /// CancellationToken.None and is never cancelled.
        /// </summary>
        public System.Threading.CancellationToken CancellationToken
        {
            get; set;
        }

        #endregion Property
    }
    #endregion ProviderResourceContext

    #region MessageAttachmentContents
    /// <summary>
    /// Pairs an identifier with raw content kept as object.
    /// </summary>
    public class MessageAttachmentContents
    {
        #region Property
        public string ID { get; set; }
        public object Content { get; set; }
        #endregion Property
    }
    #endregion MessageAttachmentContents

    #region ResourcePool
    /// <summary>
    /// Pool of reusable objects that threads can share, with no upper bound on how many it holds.
    /// </summary>
    public class ResourcePool<T>
    {
        #region API Access Pool
        private readonly System.Collections.Concurrent.BlockingCollection<T> ObjectPool;
        #endregion API Access Pool

        public ResourcePool()
        {
            // A BlockingCollection created without arguments is backed by a ConcurrentQueue, so
            // items come out in the order they were added or returned.
            ObjectPool = new System.Collections.Concurrent.BlockingCollection<T>();
        }

        public T Get()
        {
            // Blocks the calling thread until an item is available; if the pool is empty and
            // nothing is ever added or returned, the call keeps waiting.
            return ObjectPool.Take();
        }

        public void Add(T item)
        {
            // Seeds the pool; at least one item must be added before Get can return.
            ObjectPool.Add(item);
        }

        public void Return(T item)
        {
            // Behaves exactly like Add; the pool keeps no record of which items were handed out.
            ObjectPool.Add(item);
        }
    }
    #endregion ResourcePool
}
