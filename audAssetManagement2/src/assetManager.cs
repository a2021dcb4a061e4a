/*
 * Defines an abstract source-control layer in which an assetManager holds changelists keyed by
 * their number, and each changelist holds the assets (files) opened in it. It has two backends: a
 * Perforce one that drives native client objects through raw pointers, and a local one that works
 * on plain files and answers most status queries with fixed values. Changelists raise
 * OnChangelistUpdated whenever an asset is added or removed, and managers raise OnViewUpdated
 * after RefreshView rebuilds their changelists. Callers obtain a manager from CreateInstance and
 * must call Init themselves before using it.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace audAssetManagement2
{
	/// <summary>
	/// Takes no arguments, so a handler has to re-read the changelist to learn what changed.
	/// </summary>
	public delegate void OnChangelistUpdatedDelegate();

	public delegate void OnViewUpdatedDelegate();

	/// <summary>
	/// Choices for assetManager.Resolve, which says which side of an integration conflict is kept.
	/// </summary>
	public enum enResolveType
	{
		kAcceptYours,
		kAcceptThiers,
		kAcceptMerged,
		kAcceptAuto
	}

	/// <summary>
	/// A file opened in a changelist. GetAsset matches it by both its depot path and its local
	/// path. SetChangelist is internal, so only code in this assembly can rebind an asset to
	/// another changelist.
	/// </summary>
	public abstract class asset
	{
		public abstract string Revert();

		public abstract string GetDepotPath();

		public abstract string GetLocalPath();

		public abstract changelist GetChangeList();

		internal abstract void SetChangelist(changelist c);
	}

	public abstract class changelist
	{
		/// <summary>
		/// Stays null until a handler is attached, which is why raise_OnChangelistUpdated checks
		/// before invoking it.
		/// </summary>
		private OnChangelistUpdatedDelegate m_OnChangelistUpdated = null;

		public virtual event OnChangelistUpdatedDelegate OnChangelistUpdated
		{
			// Synchronized locks the changelist instance, so two threads combining the immutable
			// delegate at once cannot drop each other's handler.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_OnChangelistUpdated = (OnChangelistUpdatedDelegate)Delegate.Combine(m_OnChangelistUpdated, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_OnChangelistUpdated = (OnChangelistUpdatedDelegate)Delegate.Remove(m_OnChangelistUpdated, value);
			}
		}

		public abstract string GetDescription();

		public abstract string GetNumber();

		public abstract string Submit();

		public abstract string Submit(string description);

		public abstract string Revert(bool bDelete);

		public abstract string RevertUnchanged();

		public abstract string Delete();

		/// <summary>
		/// The asset argument is a path string; the returned asset object is also added to this
		/// changelist.
		/// </summary>
		public abstract asset CheckoutAsset(string asset, bool @lock);

		public abstract asset MarkAssetForAdd(string asset, string type);

		public abstract asset MarkAssetForAdd(string asset);

		public abstract asset MarkAssetForDelete(string asset);

		public abstract ArrayList GetAssets();

		/// <summary>
		/// Scans the assets in list order and returns the first whose depot or local path equals
		/// path, ignoring case. Returns null for an empty list or when nothing matches. For
		/// example, "C:\Data\A.TXT" matches an asset whose local path is "c:\data\a.txt".
		/// </summary>
		public virtual asset GetAsset(string path)
		{
			IEnumerator enumerator = GetAssets().GetEnumerator();
			if (enumerator.MoveNext())
			{
				while (true)
				{
					asset val = (asset)enumerator.Current;
					// Both sides are upper-cased, so the comparison ignores case; a depot match is
					// tried before the local path.
					if (!val.GetDepotPath().ToUpper().Equals(path.ToUpper()))
					{
						if (!val.GetLocalPath().ToUpper().Equals(path.ToUpper()))
						{
							if (enumerator.MoveNext())
							{
								continue;
							}
							break;
						}
					}
					return val;
				}
			}
			return null;
		}

		internal abstract void RemoveAsset(asset asset);

		internal abstract void AddAsset(asset asset);

		/// <summary>
		/// Copies the delegate into a local first, so a handler removed on another thread between
		/// the null check and the call cannot leave a null to be invoked.
		/// </summary>
		protected virtual void raise_OnChangelistUpdated()
		{
			OnChangelistUpdatedDelegate val = m_OnChangelistUpdated;
			if (val != null)
			{
				val();
			}
		}
	}

    public partial class assetLocal : asset
    {
        private changelist m_Changelist;

        private string m_ClientPath;

        private string m_DepotPath;

        public override string GetDepotPath()
        {
            return m_DepotPath;
        }

        public override string GetLocalPath()
        {
            return m_ClientPath;
        }

        public override changelist GetChangeList()
        {
            return m_Changelist;
        }

        internal override void SetChangelist(changelist c)
        {
            m_Changelist = c;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    public partial class assetPerforce : asset
    {
        /// <summary>
        /// Native client objects received from outside; this class only stores the pointers.
        /// </summary>
        private unsafe clientWrapper* m_Client;

        private unsafe CustomClientUser* m_ClientUser;

        private changelist m_Changelist;

        private string m_ClientPath;

        private string m_DepotPath;
	public override string GetDepotPath()
	{
		return m_DepotPath;
	}

	public override string GetLocalPath()
	{
		return m_ClientPath;
	}

	public override changelist GetChangeList()
	{
		return m_Changelist;
	}

	internal override void SetChangelist(changelist c)
	{
		m_Changelist = c;
	}

	public void Dispose()
	{
		GC.SuppressFinalize(this);
		typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
	}
	}
	/// <summary>
	/// Lock state returned by GetFileLockInfo; the constructor copies its arguments without
	/// checking that they agree with each other.
	/// </summary>
	public class lockedStatus
	{
		public bool IsOpen;

		public bool IsLocked;

		public bool IsLockedByMe;

		public string Owner;

		public lockedStatus(bool isOpen, bool isLocked, bool isLockedByMe, string owner)
		{
			IsOpen = isOpen;
			IsLocked = isLocked;
			IsLockedByMe = isLockedByMe;
			Owner = owner;
		}
	}

	/// <summary>
	/// Base for the source-control backends. It holds the view-updated event and static read-only
	/// helpers; everything else is supplied by assetManagerPerforce or assetManagerLocal.
	/// </summary>
	public abstract class assetManager
	{
		private OnViewUpdatedDelegate m_OnViewUpdated = null;

		public event OnViewUpdatedDelegate OnViewUpdated
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_OnViewUpdated = (OnViewUpdatedDelegate)Delegate.Combine(m_OnViewUpdated, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_OnViewUpdated = (OnViewUpdatedDelegate)Delegate.Remove(m_OnViewUpdated, value);
			}
		}

		public abstract string Init(string serverName, string projectName, string userName, string passwordStr, string depotRoot);

		public abstract string Reconnect();

		public abstract void ShutDown();

		public abstract void RefreshView();

		public abstract ArrayList GetChangelists();

		public abstract changelist CreateNewChangelist(string description);

		public abstract void RemoveChangelist(changelist changelist);

		public abstract changelist GetChangelist(string changeNo);

		public abstract string MoveAsset(changelist oldChangelist, changelist newChangelist, asset asset);

		public abstract string GetLatest(string path, bool force, string changelistNumber);

		public abstract string GetLatest(string path, bool force);

		public abstract string GetLatestOnFileType(string path, string type, bool force);

		public abstract string GetPrevious(string path, bool force);

		public abstract string Integrate(string szFrom, string szTo, changelist pChangeList);

		public abstract string Resolve(string path, enResolveType resolveType);

		public abstract bool ExistsAsAsset(string path);

		public abstract string GetWorkingPath(string path);

		public abstract bool IsCheckedOut(string path);

		public abstract bool IsMarkedForAdd(string path);

		public abstract lockedStatus GetFileLockInfo(string path);

		public abstract bool IsResolved(string path);

		public abstract bool HaveLatest(string path);

		public abstract string GetLatestChangelistNumber();

		/// <summary>
		/// Returns a new Perforce manager whatever type is. The manager is not yet initialised, so
		/// the caller must call Init next.
		/// </summary>
		public static assetManager CreateInstance(int type)
		{
			return new assetManagerPerforce();
		}

		/// <summary>
		/// Gives false for a missing file instead of throwing, so a path that does not exist reads
		/// as writeable.
		/// </summary>
		public static bool IsReadOnly(string localPath)
		{
			FileInfo file = new FileInfo(localPath);
			return file.Exists && file.IsReadOnly;
		}

		/// <summary>
		/// Changes only the read-only attribute and leaves the file's other attributes as they are.
		/// </summary>
		public static void MakeReadOnly(string localPath)
		{
			new FileInfo(localPath).IsReadOnly = true;
		}

		public static void MakeWriteable(string localPath)
		{
			new FileInfo(localPath).IsReadOnly = false;
		}

		/// <summary>
		/// Invokes the same delegate as raise_OnViewUpdated. This one is virtual, so a derived
		/// manager can override it; RefreshView in the Perforce manager calls it.
		/// </summary>
		protected virtual void ViewUpdated()
		{
			OnViewUpdatedDelegate val = m_OnViewUpdated;
			if (val != null)
			{
				val();
			}
		}

		protected void raise_OnViewUpdated()
		{
			OnViewUpdatedDelegate val = m_OnViewUpdated;
			if (val != null)
			{
				val();
			}
		}
	}

    public partial class assetManagerPerforce : assetManager
    {
        private unsafe CustomClientUser* m_ClientUser;

        private unsafe clientWrapper* m_Client;

        private string m_HostName;

        private string m_ClientName;

        private string m_UserName;

        private string m_Password;

        private string m_DepotRoot;

        private string m_Root;

        private string m_fixedRoot;

        /// <summary>
        /// Maps a changelist number string to its changelist object. GetChangelist looks keys up
        /// lower-cased, while RemoveChangelist uses the number exactly as GetNumber returns it.
        /// </summary>
        private Hashtable m_Changelists;
        /// <summary>
        /// Builds the two native objects in order. The second is constructed with the first
        /// pointer, so m_ClientUser must exist before m_Client. If an allocation returns null, the
        /// field is left null and no initialiser runs.
        /// </summary>
        public unsafe assetManagerPerforce()
        {
            m_HostName = null;
            m_ClientName = null;
            m_UserName = null;
            m_Password = null;
            // Allocates 3192 bytes of native memory, then runs the native initializer on it; the
            // catch frees the raw block when initialization throws.
            m_ClientUser = (CustomClientUser*)Module1.@new(3192u);
            try
            {
                if (m_ClientUser != null)
                {
                    m_ClientUser = Module1.zn(m_ClientUser);
                }
                else
                {
                    m_ClientUser = null;
                }
            }
            catch
            {
                Module1.delete(m_ClientUser);
                throw;
            }
            // Same allocate-then-initialise pattern as above; the catch frees only this block and
            // rethrows.
            m_Client = (clientWrapper*)Module1.@new(8u);
            try
            {
                if (m_Client != null)
                {
                    m_Client = Module1.yj(m_Client, m_ClientUser);
                }
                else
                {
                    m_Client = null;
                }
            }
            catch
            {
                Module1.delete(m_Client);
                throw;
            }
        }
        /// <summary>
        /// Removes by key only and raises no changelist or view event; a number that is not present
        /// is ignored by Hashtable.Remove.
        /// </summary>
        public override void RemoveChangelist(changelist changelist)
        {
            m_Changelists.Remove(changelist.GetNumber());
        }

        public override changelist GetChangelist(string changeNo)
        {
            // Gives null when the number is absent. For example, asking for "ABC" tests the key
            // "abc", so an entry stored as "ABC" is not found.
            if (m_Changelists.ContainsKey(changeNo.ToLower()))
            {
                // Read with the same lower-cased key that was tested.
                return (changelist)m_Changelists[changeNo.ToLower()];
            }
            return null;
        }

        public override string GetLatest(string path, bool force)
        {
            // Forwards an empty changelist number to the three-argument overload.
            return GetLatest(path, force, string.Empty);
        }

        public override void RefreshView()
        {
            // The changelists are rebuilt first, so handlers of the view event see the new set.
            CreateChangelists();
            ViewUpdated();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    public partial class assetManagerLocal : assetManager
    {
	    private Hashtable m_Changelists;

	    private int m_CurrentNo;

        public assetManagerLocal()
        {
        }

	    /// <summary>
	    /// Has no native resources to release, so the body is empty.
	    /// </summary>
	    public override void ShutDown()
        {
        }

        public override void RefreshView()
        {
        }

        public override void RemoveChangelist(changelist changelist)
        {
            m_Changelists.Remove(changelist.GetNumber());
        }

        public override changelist GetChangelist(string changeNo)
        {
            if (m_Changelists.ContainsKey(changeNo.ToLower()))
            {
                // Read with the same lower-cased key that was tested.
                return (changelist)m_Changelists[changeNo.ToLower()];
            }
            return null;
        }

        /// <summary>
        /// Checks the file system directly; no changelist state is consulted.
        /// </summary>
        public override bool ExistsAsAsset(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// These status queries return fixed answers for every path, including paths that do not
        /// exist.
        /// </summary>
        public override bool IsMarkedForAdd(string path)
        {
            return true;
        }

        public override bool IsResolved(string path)
        {
            return true;
        }

        public override bool HaveLatest(string path)
        {
            return true;
        }

        /// <summary>
        /// An empty string stands for the number because this backend keeps no server history.
        /// </summary>
        public override string GetLatestChangelistNumber()
        {
            return string.Empty;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    public partial class changelistLocal : changelist
    {
        private ArrayList m_Changlists;

        private string m_Change;

        private string m_Desc;

        private assetManager m_AssetManager;

        private ArrayList m_Assets;

        /// <summary>
        /// m_Assets is created here, so GetAssets and GetAllFiles never see a null list.
        /// </summary>
        public changelistLocal(assetManager parent, string change, string desc)
        {
            m_Assets = new ArrayList();
            m_AssetManager = parent;
            m_Change = change;
            m_Desc = desc;
        }

        public override string GetDescription()
        {
            return m_Desc;
        }

        public override string GetNumber()
        {
            return m_Change;
        }

        public override string Submit()
        {
            return Submit(GetDescription());
        }

        /// <summary>
        /// The lock flag is ignored. Each call wraps the path in a new assetLocal, even if the path
        /// is already in the list, so duplicates can occur; GetAsset then returns the earliest one.
        /// </summary>
        public override asset CheckoutAsset(string asset, bool @lock)
        {
            asset val = new assetLocal(this, asset);
            AddAsset(val);
            return val;
        }

        /// <summary>
        /// The type argument is ignored; the result is the same as a checkout.
        /// </summary>
        public override asset MarkAssetForAdd(string asset, string type)
        {
            asset val = new assetLocal(this, asset);
            AddAsset(val);
            return val;
        }

        /// <summary>
        /// Recorded exactly like a checkout; nothing marks the asset as a deletion.
        /// </summary>
        public override asset MarkAssetForDelete(string asset)
        {
            asset val = new assetLocal(this, asset);
            AddAsset(val);
            return val;
        }

        /// <summary>
        /// Returns the live list rather than a copy. Changing it directly bypasses AddAsset and
        /// RemoveAsset, so no update event is raised.
        /// </summary>
        public override ArrayList GetAssets()
        {
            return m_Assets;
        }

        /// <summary>
        /// ArrayList.Remove drops only the first matching reference. The event is raised even when
        /// the asset was not in the list.
        /// </summary>
        internal override void RemoveAsset(asset asset)
        {
            m_Assets.Remove(asset);
            raise_OnChangelistUpdated();
        }

        /// <summary>
        /// Listeners are notified only after the add, so they can read the new entry from
        /// GetAssets.
        /// </summary>
        internal override void AddAsset(asset asset)
        {
            m_Assets.Add(asset);
            raise_OnChangelistUpdated();
        }

        /// <summary>
        /// Joins the depot paths, one per line, with a trailing newline after each. With no assets
        /// it gives an empty string; with two it gives "a\r\nb\r\n" on Windows.
        /// </summary>
        private string GetAllFiles()
        {
            StringBuilder stringBuilder = new StringBuilder();
            IEnumerator enumerator = m_Assets.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    asset val = (asset)enumerator.Current;
                    stringBuilder.AppendLine(val.GetDepotPath());
                }
                while (enumerator.MoveNext());
            }
            return stringBuilder.ToString();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    public partial class changelistPerforce : changelist
    {
        private string m_Change;

        private string m_Desc;

        private unsafe clientWrapper* m_Client;

        private unsafe CustomClientUser* m_ClientUser;

        private assetManagerPerforce m_AssetManager;

        private ArrayList m_Assets;
        /// <summary>
        /// Stores the native client pointers passed in by the manager, so this changelist shares
        /// the manager's client objects rather than creating its own.
        /// </summary>
        public unsafe changelistPerforce(clientWrapper* client, CustomClientUser* clientUser, assetManagerPerforce parent, string change, string desc)
        {
            m_Assets = new ArrayList();
            m_Client = client;
            m_ClientUser = clientUser;
            m_AssetManager = parent;
            m_Change = change;
            m_Desc = desc;
        }

        public override string GetDescription()
        {
            return m_Desc;
        }

        public override string GetNumber()
        {
            return m_Change;
        }

        public override string Submit()
        {
            return Submit(GetDescription());
        }

        public override ArrayList GetAssets()
        {
            return m_Assets;
        }

        /// <summary>
        /// Same rules as the local changelist: the first matching reference is removed, and the
        /// event is raised even if nothing was removed.
        /// </summary>
        internal override void RemoveAsset(asset asset)
        {
            m_Assets.Remove(asset);
            raise_OnChangelistUpdated();
        }

        internal override void AddAsset(asset asset)
        {
            m_Assets.Add(asset);
            raise_OnChangelistUpdated();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            typeof(object).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this, null);
        }
    }
}
