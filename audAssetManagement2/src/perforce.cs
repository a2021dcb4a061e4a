/*
 * Drives a Perforce server through one shared clientWrapper. Each method runs one or a few
 * commands, treats an empty returned string as success, and reads the records the command left in
 * the shared CustomClientUser. Every Run replaces those records, so they must be read before the
 * next command. The manager keeps pending changelists in a hashtable keyed by number: it fills it
 * from the server on Init and updates it as changelists are created, submitted or deleted. Each
 * changelist turns the records of an opening command into assetPerforce objects through AddOpened.
 */
using System.Collections;

namespace audAssetManagement2
{
	public partial class assetPerforce
	{
		public unsafe assetPerforce(clientWrapper* client, CustomClientUser* clientUser, changelist changelist, string clientPath, string depotPath)
		{
			m_Client = client;
			m_ClientUser = clientUser;
			m_Changelist = changelist;
			m_ClientPath = clientPath;
			m_DepotPath = depotPath;
		}

		public override unsafe string Revert()
		{
			// The asset leaves its changelist only when the server reverted it, so a failed revert
			// keeps it listed.
			string error = m_Client->Run("revert", m_DepotPath);
			if (error.Length == 0)
			{
				m_Changelist.RemoveAsset(this);
			}
			return error;
		}
	}

	public partial class assetManagerPerforce
	{
		public override unsafe string Init(string serverName, string projectName, string userName, string passwordStr, string depotRoot)
		{
			m_HostName = serverName;
			m_ClientName = projectName;
			m_UserName = userName;
			m_Password = passwordStr;
			m_DepotRoot = depotRoot;
			string error = Reconnect();
			if (error.Length == 0)
			{
				// The last command was Reconnect's info, so the first record holds the client
				// root.
				m_Root = (string)m_ClientUser->Record["clientRoot"];
				CreateChangelists();
			}
			return error;
		}

		public override unsafe string Reconnect()
		{
			m_Client->Connection.Init(m_HostName, m_UserName, m_Password, m_ClientName);
			// The connection's Init reports nothing, so running info is the step that shows
			// whether the connection works.
			return m_Client->Run("info");
		}

		public override unsafe void ShutDown()
		{
			m_Client->Connection.Final();
		}

		public override ArrayList GetChangelists()
		{
			return new ArrayList(m_Changelists.Values);
		}

		public override unsafe changelist CreateNewChangelist(string description)
		{
			// On success the new pending number comes back in the change field. On failure, such
			// as after ShutDown, the caller gets null.
			if (m_Client->Run("change", "new", description).Length != 0)
			{
				return null;
			}
			changelist change = new changelistPerforce(m_Client, m_ClientUser, this, (string)m_ClientUser->Record["change"], description);
			m_Changelists[change.GetNumber()] = change;
			return change;
		}

		public override unsafe string MoveAsset(changelist oldChangelist, changelist newChangelist, asset asset)
		{
			// The server moves the file first; the local lists change only once that has worked.
			string error = m_Client->Run("reopen", "-c", newChangelist.GetNumber(), asset.GetDepotPath());
			if (error.Length == 0)
			{
				oldChangelist.RemoveAsset(asset);
				newChangelist.AddAsset(asset);
				asset.SetChangelist(newChangelist);
			}
			return error;
		}

		public override string GetLatest(string path, bool force, string changelistNumber)
		{
			// For example, path //depot/... with number "5" becomes //depot/...@5, which syncs
			// each file to its newest revision in change 5 or earlier. An empty number syncs the
			// head revision.
			return Sync(changelistNumber.Length == 0 ? path : path + "@" + changelistNumber, force);
		}

		// Syncs the files below the path whose head type is the one given.
		public override unsafe string GetLatestOnFileType(string path, string type, bool force)
		{
			string error = m_Client->Run("fstat", path);
			foreach (Hashtable record in m_ClientUser->Records)
			{
				// string.Equals(object) is false for a null head type, so files with no submitted
				// revision are skipped. The errors of each sync are appended to fstat's error.
				if (type.Equals(record["headType"]))
				{
					error += Sync((string)record["depotFile"], force);
				}
			}
			return error;
		}

		// Syncs the revision before the head.
		public override unsafe string GetPrevious(string path, bool force)
		{
			string error = m_Client->Run("fstat", path);
			// Only the first fstat record is used, so the path should name one file. A head of 3
			// syncs path#2; a head of 1 gives #0, which removes the file from the workspace.
			return error.Length != 0 ? error : Sync(path + "#" + (int.Parse((string)m_ClientUser->Record["headRev"]) - 1), force);
		}

		public override unsafe string Integrate(string szFrom, string szTo, changelist pChangeList)
		{
			string error = m_Client->Run("integrate", "-c", pChangeList.GetNumber(), szFrom, szTo);
			((changelistPerforce)pChangeList).AddOpened();
			return error;
		}

		public override unsafe string Resolve(string path, enResolveType resolveType)
		{
			string[] flags = { "-ay", "-at", "-am", "-a" };
			// The enum's integer value indexes the array, so enResolveType's order must match. 0
			// gives -ay (accept yours), 1 gives -at (accept theirs), 2 -am and 3 -a; any other
			// value throws.
			return m_Client->Run("resolve", flags[(int)resolveType], path);
		}

		public override bool ExistsAsAsset(string path)
		{
			Hashtable record = Fstat(path);
			// A file that is only opened for add has no headRev, and a head deleted on the server
			// doesn't count either.
			return record["headRev"] != null && !"delete".Equals(record["headAction"]);
		}

		public override string GetWorkingPath(string path)
		{
			return (string)Fstat(path)["clientFile"];
		}

		public override bool IsCheckedOut(string path)
		{
			// Any open action on this client counts, whatever changelist holds the file.
			return Fstat(path)["action"] != null;
		}

		public override bool IsMarkedForAdd(string path)
		{
			return "add".Equals(Fstat(path)["action"]);
		}

		public override lockedStatus GetFileLockInfo(string path)
		{
			Hashtable record = Fstat(path);
			bool mine = record["action"] != null;
			// The owner is taken in this order: another client's lock holder; else this
			// user@client if the file is open here; else another client that has it open; else
			// null. For example, if the file is open here and locked by client b, b's user@client
			// is the owner.
			string owner = (string)record["otherLock"] ?? (mine ? m_UserName + "@" + m_ClientName : (string)record["otherOpen"]);
			return new lockedStatus(mine || owner != null, record["ourLock"] != null || record["otherLock"] != null, record["ourLock"] != null, owner);
		}

		public override bool IsResolved(string path)
		{
			// The unresolved field exists only while an integrate waits for resolve, so a file
			// that is not open counts as resolved.
			return Fstat(path)["unresolved"] == null;
		}

		public override bool HaveLatest(string path)
		{
			Hashtable record = Fstat(path);
			// object.Equals compares the two strings by value. A file that is unknown to the
			// server has neither field and counts as latest. A file never synced has no haveRev
			// and does not.
			return Equals(record["haveRev"], record["headRev"]);
		}

		public override unsafe string GetLatestChangelistNumber()
		{
			m_Client->Run("changes", "-s", "submitted", "-m", "1");
			// The newest submitted change, or null when nothing has been submitted.
			return (string)m_ClientUser->Record["change"];
		}

		// Loads this client's pending changelists and the files open in them.
		private unsafe void CreateChangelists()
		{
			m_Changelists = new Hashtable();
			m_Client->Run("changes", "-s", "pending", "-c", m_ClientName);
			// The loop runs opened for each changelist. This works because Run gives each command
			// a new record list, leaving the one being walked intact.
			foreach (Hashtable record in m_ClientUser->Records)
			{
				changelistPerforce change = new changelistPerforce(m_Client, m_ClientUser, this, (string)record["change"], (string)record["desc"]);
				m_Client->Run("opened", "-c", change.GetNumber());
				change.AddOpened();
				m_Changelists[change.GetNumber()] = change;
			}
		}

		private unsafe Hashtable Fstat(string path)
		{
			m_Client->Run("fstat", path);
			// Only the first record is returned, so any further files a wildcard path matches are
			// ignored.
			return m_ClientUser->Record;
		}

		private unsafe string Sync(string path, bool force)
		{
			return force ? m_Client->Run("sync", "-f", path) : m_Client->Run("sync", path);
		}
	}

	public partial class changelistPerforce
	{
		public override unsafe string Submit(string description)
		{
			string error = m_Client->Run("change", m_Change, description);
			if (error.Length == 0)
			{
				// The description is saved on the server before the submit. If the submit then
				// fails, m_Desc still holds the new text.
				m_Desc = description;
				error = m_Client->Run("submit", "-c", m_Change);
			}
			if (error.Length == 0)
			{
				m_Assets.Clear();
				raise_OnChangelistUpdated();
				m_AssetManager.RemoveChangelist(this);
			}
			return error;
		}

		public override unsafe string Revert(bool bDelete)
		{
			if (m_Assets.Count != 0)
			{
				// //... names every file, but -c limits the revert to this changelist. An empty
				// changelist runs no command.
				string error = m_Client->Run("revert", "-c", m_Change, "//...");
				if (error.Length != 0)
				{
					return error;
				}
				m_Assets.Clear();
				raise_OnChangelistUpdated();
			}
			// Delete runs only after a successful revert, because the server refuses to delete a
			// change that has files open.
			return bDelete ? Delete() : "";
		}

		public override unsafe string RevertUnchanged()
		{
			string error = m_Client->Run("revert", "-a", "-c", m_Change, "//...");
			foreach (Hashtable record in m_ClientUser->Records)
			{
				// The records name the files that -a actually reverted. ArrayList.Remove does
				// nothing when GetAsset finds no match.
				m_Assets.Remove(GetAsset((string)record["depotFile"]));
			}
			if (m_ClientUser->Records.Count != 0)
			{
				raise_OnChangelistUpdated();
			}
			return error;
		}

		public override unsafe string Delete()
		{
			// The changelist leaves the manager's table only when the server deleted it.
			string error = m_Client->Run("change", "-d", m_Change);
			if (error.Length == 0)
			{
				m_AssetManager.RemoveChangelist(this);
			}
			return error;
		}

		// A lock that another client holds leaves the file open without one.
		public override unsafe asset CheckoutAsset(string asset, bool @lock)
		{
			asset val = Open("edit", asset);
			if (val != null && @lock)
			{
				m_Client->Run("lock", asset);
			}
			return val;
		}

		public override asset MarkAssetForAdd(string asset, string type)
		{
			return Open("add", "-t", type, asset);
		}

		public override asset MarkAssetForAdd(string asset)
		{
			return Open("add", asset);
		}

		public override asset MarkAssetForDelete(string asset)
		{
			return Open("delete", asset);
		}

		// Returns the first file opened, or null when the server refused.
		private unsafe asset Open(string command, params string[] args)
		{
			// The collection expression puts -c and the number before the caller's arguments. For
			// example, MarkAssetForAdd("a.bin", "binary") in change 3 runs add -c 3 -t binary
			// a.bin. Files opened before an error are still added, but the caller gets null.
			string error = m_Client->Run(command, ["-c", m_Change, .. args]);
			asset val = AddOpened();
			return error.Length == 0 ? val : null;
		}

		// Adds the files that the last command opened.
		internal unsafe asset AddOpened()
		{
			asset first = null;
			foreach (Hashtable record in m_ClientUser->Records)
			{
				// Each record of an opening command, opened or integrate carries both paths of one
				// file.
				asset val = new assetPerforce(m_Client, m_ClientUser, this, (string)record["clientFile"], (string)record["depotFile"]);
				m_Assets.Add(val);
				first = first ?? val;
			}
			if (first != null)
			{
				raise_OnChangelistUpdated();
			}
			return first;
		}
	}
}
