/*
 * Keeps changelists and their assets in memory only, with no server behind them. The manager
 * numbers changelists from a counter and stores them in a hashtable keyed by that number. An
 * asset's one path serves as both its client and depot path, and "checked out" only means some
 * stored changelist holds it, so IsCheckedOut and GetFileLockInfo scan every changelist.
 * Submitting, reverting and deleting all come down to clearing a changelist's assets and, where
 * asked, dropping it from the manager; an empty string means success throughout.
 */
using System.Collections;

namespace audAssetManagement2
{
	public partial class assetLocal
	{
		public assetLocal(changelist changelist, string path)
		{
			m_Changelist = changelist;
			m_ClientPath = path;
			m_DepotPath = path;
		}

		public override string Revert()
		{
			m_Changelist.RemoveAsset(this);
			return "";
		}
	}

	public partial class assetManagerLocal
	{
		public override string Init(string serverName, string projectName, string userName, string passwordStr, string depotRoot)
		{
			// All arguments are ignored. Earlier changelists are discarded, but m_CurrentNo is not
			// reset here, so later numbers carry on from before.
			m_Changelists = new Hashtable();
			return "";
		}

		public override ArrayList GetChangelists()
		{
			return new ArrayList(m_Changelists.Values);
		}

		public override changelist CreateNewChangelist(string description)
		{
			// The counter is incremented first, so the first changelist is "1" and the second "2".
			m_CurrentNo++;
			changelist change = new changelistLocal(this, m_CurrentNo.ToString(), description);
			m_Changelists[change.GetNumber()] = change;
			return change;
		}

		public override string MoveAsset(changelist oldChangelist, changelist newChangelist, asset asset)
		{
			oldChangelist.RemoveAsset(asset);
			newChangelist.AddAsset(asset);
			asset.SetChangelist(newChangelist);
			return "";
		}

		public override string GetWorkingPath(string path)
		{
			return path;
		}

		public override bool IsCheckedOut(string path)
		{
			foreach (changelist change in m_Changelists.Values)
			{
				if (change.GetAsset(path) != null)
				{
					return true;
				}
			}
			return false;
		}

		public override lockedStatus GetFileLockInfo(string path)
		{
			// A held file reports as open, never as locked.
			return new lockedStatus(IsCheckedOut(path), false, false, null);
		}

		// Only a server can serve the calls below, so they have nothing to do.
		public override string Reconnect()
		{
			return "";
		}

		public override string GetLatest(string path, bool force, string changelistNumber)
		{
			return "";
		}

		public override string GetLatest(string path, bool force)
		{
			return "";
		}

		public override string GetLatestOnFileType(string path, string type, bool force)
		{
			return "";
		}

		public override string GetPrevious(string path, bool force)
		{
			return "";
		}

		public override string Integrate(string szFrom, string szTo, changelist pChangeList)
		{
			return "";
		}

		public override string Resolve(string path, enResolveType resolveType)
		{
			return "";
		}
	}

	public partial class changelistLocal
	{
		public override asset MarkAssetForAdd(string asset)
		{
			return MarkAssetForAdd(asset, null);
		}

		public override string Submit(string description)
		{
			// Nothing is stored: submitting drops the assets and the changelist, just as a revert
			// with delete does.
			return Revert(true);
		}

		public override string Revert(bool bDelete)
		{
			// Reverting a changelist that holds no assets raises no OnChangelistUpdated.
			if (m_Assets.Count != 0)
			{
				m_Assets.Clear();
				raise_OnChangelistUpdated();
			}
			if (bDelete)
			{
				m_AssetManager.RemoveChangelist(this);
			}
			return "";
		}

		public override string RevertUnchanged()
		{
			return "";
		}

		public override string Delete()
		{
			// Unlike the server version, deleting a changelist that still holds assets succeeds
			// and drops those assets.
			return Revert(true);
		}
	}
}
