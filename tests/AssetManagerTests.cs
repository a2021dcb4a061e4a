/*
 * Exercises the asset manager end to end with xUnit. Each test makes files in the current folder
 * and checks the returned strings (empty on success, server text on failure) as well as the
 * workspace files, changelists and events that result. Connect opens a manager for a named client
 * on this test's port and asserts that Init succeeded. Commit submits content and returns the
 * newest submitted change number, so later steps can sync to it. One theory counts events on both
 * the local and the server manager to show that they raise OnChangelistUpdated alike.
 */
using System;
using System.IO;
using audAssetManagement2;
using Xunit;

// Each test has a stand-in server of its own and a new folder as its clients' root.
public class AssetManagerTests : IDisposable
{
	private readonly string m_Previous = Directory.GetCurrentDirectory();
	private readonly string m_Port = Guid.NewGuid().ToString();

	public AssetManagerTests()
	{
		// A client's root is fixed when it first connects, so changing folder before any Connect
		// makes this temporary folder the root.
		Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
	}

	public void Dispose()
	{
		Directory.SetCurrentDirectory(m_Previous);
	}

	private assetManager Connect(string client)
	{
		assetManager manager = assetManager.CreateInstance(0);
		Assert.Equal("", manager.Init(m_Port, client, client + "User", "secret", "//depot/"));
		return manager;
	}

	// Adds or checks out each file, writes the content into it and submits.
	private static string Commit(assetManager manager, string content, params string[] names)
	{
		changelist change = manager.CreateNewChangelist(content);
		foreach (string name in names)
		{
			bool exists = manager.ExistsAsAsset(name);
			// Existing files are checked out before being written, since a synced file is
			// read-only. New files are written first, because add needs the file on disk.
			Assert.True(!exists || change.CheckoutAsset(name, false) != null);
			File.WriteAllText(name, content);
			Assert.True(exists || change.MarkAssetForAdd(name) != null);
		}
		Assert.Equal("", change.Submit());
		return manager.GetLatestChangelistNumber();
	}

	[Fact]
	public void InitLoadsPendingChangelistsThatCanBeFoundAndRemovedAndReconnectAfterShutDown()
	{
		assetManager manager = Connect("a");
		changelist change = manager.CreateNewChangelist("pending");
		File.WriteAllText("a.txt", "a");
		change.MarkAssetForAdd("a.txt");

		// A second manager for the same client loads the pending changelist and its open file
		// during Init.
		assetManager again = Connect("a");
		Assert.NotNull(again.GetChangelist(change.GetNumber()).GetAsset("//depot/a.txt"));
		int updates = 0;
		again.OnViewUpdated += () => updates++;
		manager.CreateNewChangelist("second");
		// RefreshView is expected to pick up the changelist the first manager made and to raise
		// OnViewUpdated once.
		again.RefreshView();
		Assert.Equal((1, 2), (updates, again.GetChangelists().Count));
		// Only this manager's list is checked afterwards.
		again.RemoveChangelist(again.GetChangelist(change.GetNumber()));
		Assert.Single(again.GetChangelists());

		again.ShutDown();
		// After ShutDown the change command fails, so null comes back until Reconnect.
		Assert.Null(again.CreateNewChangelist("offline"));
		Assert.Equal("", again.Reconnect());
		Assert.NotNull(again.CreateNewChangelist("online"));
	}

	[Fact]
	public void FilesOpenInAChangelistAndMoveToAnother()
	{
		assetManager manager = Connect("a");
		Commit(manager, "one", "a.txt", "b.txt");
		changelist change = manager.CreateNewChangelist("open");
		asset edited = change.CheckoutAsset("a.txt", false);
		Assert.False(assetManager.IsReadOnly("a.txt"));
		change.MarkAssetForDelete("b.txt");
		// Marking for delete removes the workspace file.
		Assert.False(File.Exists("b.txt"));
		File.WriteAllText("c.bin", "c");
		change.MarkAssetForAdd("c.bin", "binary");
		Assert.Equal(3, change.GetAssets().Count);
		// A file already open on this client, and one the server lacks, both give null.
		Assert.Null(change.CheckoutAsset("a.txt", false));
		Assert.Null(change.CheckoutAsset("missing.txt", false));

		changelist other = manager.CreateNewChangelist("other");
		Assert.Equal("", manager.MoveAsset(change, other, edited));
		// The asset is found by its full local path as well as by its depot path.
		Assert.Same(edited, other.GetAsset(Path.GetFullPath("a.txt")));
		// A fresh connection sees the move, because reopen changed the server.
		Assert.NotNull(Connect("a").GetChangelist(other.GetNumber()).GetAsset("//depot/a.txt"));
	}

	[Fact]
	public void RevertsPutBackTheHaveRevision()
	{
		assetManager manager = Connect("a");
		Commit(manager, "one", "a.txt", "b.txt", "c.txt");
		changelist change = manager.CreateNewChangelist("undo");
		foreach (string name in new[] { "a.txt", "b.txt", "c.txt" })
		{
			// b.txt keeps the same content "one", so it counts as unchanged; a.txt and c.txt
			// change.
			File.WriteAllText(change.CheckoutAsset(name, false).GetLocalPath(), name == "b.txt" ? "one" : "two");
		}
		Assert.Equal("", change.GetAsset("//depot/c.txt").Revert());
		Assert.Equal("one", File.ReadAllText("c.txt"));
		// Only b.txt is unchanged, so only a.txt remains open.
		Assert.Equal("", change.RevertUnchanged());
		Assert.Equal("//depot/a.txt", ((asset)Assert.Single(change.GetAssets())).GetDepotPath());
		// Delete fails while a.txt is still open; Revert(true) reverts the file and then deletes
		// the changelist.
		Assert.Contains("has files open", change.Delete());
		Assert.Equal("", change.Revert(true));
		Assert.Equal("one", File.ReadAllText("a.txt"));
		Assert.Empty(manager.GetChangelists());
	}

	[Fact]
	public void SubmitStoresARevisionOrSaysWhyNot()
	{
		assetManager manager = Connect("a");
		changelist change = manager.CreateNewChangelist("empty");
		// The server's error text is passed through exactly.
		Assert.Equal("No files to submit.", change.Submit());
		File.WriteAllText("a.txt", "one");
		change.MarkAssetForAdd("a.txt");
		Assert.Equal("", change.Submit("described"));
		Assert.Empty(manager.GetChangelists());
		// Submitted files are left read-only.
		Assert.True(assetManager.IsReadOnly("a.txt"));
	}

	[Fact]
	public void GetLatestAndPreviousSyncTheRevisionAsked()
	{
		assetManager manager = Connect("a");
		changelist change = manager.CreateNewChangelist("add");
		File.WriteAllText("a.bin", "one");
		change.MarkAssetForAdd("a.bin", "binary");
		Assert.Equal("", change.Submit());
		string first = Commit(manager, "one", "b.txt");
		Commit(manager, "two", "a.bin", "b.txt");

		Assert.Equal("", manager.GetLatest("//depot/...", false, first));
		Assert.Equal(("one", "one"), (File.ReadAllText("a.bin"), File.ReadAllText("b.txt")));
		// Only a.bin has type binary, so only it moves to head "two".
		Assert.Equal("", manager.GetLatestOnFileType("//depot/...", "binary", false));
		Assert.Equal(("two", "one"), (File.ReadAllText("a.bin"), File.ReadAllText("b.txt")));
		// The head is revision 2, so revision 1 is synced.
		Assert.Equal("", manager.GetPrevious("a.bin", false));
		Assert.Equal("one", File.ReadAllText("a.bin"));
		Assert.Equal("", manager.GetLatest("b.txt", false));
		File.Delete("b.txt");
		// b.txt is already at its have revision, so a sync without force writes nothing and the
		// deleted file stays missing until forced.
		Assert.Equal("", manager.GetLatest("b.txt", false));
		Assert.False(File.Exists("b.txt"));
		Assert.Equal("", manager.GetLatest("b.txt", true));
		Assert.Equal("two", File.ReadAllText("b.txt"));
		Assert.Contains("no such file(s)", manager.GetLatest("missing.txt", false));
	}

	[Fact]
	public void IntegrateBranchesThenWaitsForResolve()
	{
		assetManager manager = Connect("a");
		Directory.CreateDirectory("src");
		Commit(manager, "one", "src/a.txt");
		changelist change = manager.CreateNewChangelist("branch");
		// The target does not exist yet, so it is branched and written straight into dst.
		Assert.Equal("", manager.Integrate("//depot/src/...", "//depot/dst/...", change));
		Assert.Equal("one", File.ReadAllText("dst/a.txt"));
		Assert.Equal("", change.Submit());

		Commit(manager, "two", "src/a.txt");
		change = manager.CreateNewChangelist("merge");
		// Local paths map to depot paths. dst/a.txt now exists, so it is opened for integrate and
		// blocks the submit until it is resolved.
		Assert.Equal("", manager.Integrate("src/...", "dst/...", change));
		Assert.False(manager.IsResolved("dst/a.txt"));
		Assert.Contains("resolve", change.Submit());
		Assert.Equal("", manager.Resolve("dst/a.txt", enResolveType.kAcceptThiers));
		Assert.Equal("two", File.ReadAllText("dst/a.txt"));
		Assert.Equal("", change.Submit());
	}

	[Fact]
	public void StatusCallsTellOwnFilesFromAnotherClients()
	{
		assetManager mine = Connect("a");
		Commit(mine, "one", "a.txt");
		mine.CreateNewChangelist("lock").CheckoutAsset("a.txt", true);
		// A subfolder becomes client b's root, so both clients share depot paths under different
		// roots.
		Directory.SetCurrentDirectory(Directory.CreateDirectory("b").FullName);
		assetManager other = Connect("b");
		// Client b has not synced, so it has no have revision while the head is 1.
		Assert.False(other.HaveLatest("//depot/a.txt"));
		Assert.Equal("", other.GetLatest("//depot/...", false));
		Assert.True(other.HaveLatest("a.txt"));
		Assert.Equal(Path.GetFullPath("a.txt"), other.GetWorkingPath("//depot/a.txt"));

		changelist change = other.CreateNewChangelist("b");
		// The checkout succeeds although a holds the lock: the file is opened and b's lock is
		// refused.
		Assert.NotNull(change.CheckoutAsset("a.txt", true));
		lockedStatus status = other.GetFileLockInfo("a.txt");
		Assert.Equal((true, true, false, "aUser@a"), (status.IsOpen, status.IsLocked, status.IsLockedByMe, status.Owner));
		Assert.True(mine.GetFileLockInfo("//depot/a.txt").IsLockedByMe);

		File.WriteAllText("b.txt", "b");
		change.MarkAssetForAdd("b.txt");
		Assert.True(other.IsMarkedForAdd("b.txt"));
		// A file only marked for add has no head revision.
		Assert.False(other.ExistsAsAsset("b.txt"));
	}

	[Fact]
	public void ReadOnlyHelpersSetTheAttributeAndAMissingFileIsNotReadOnly()
	{
		Assert.False(assetManager.IsReadOnly("missing.txt"));
		File.WriteAllText("a.txt", "a");
		assetManager.MakeReadOnly("a.txt");
		Assert.True(assetManager.IsReadOnly("a.txt"));
		assetManager.MakeWriteable("a.txt");
		Assert.False(assetManager.IsReadOnly("a.txt"));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void EachChangelistCallThatChangesItsFilesRaisesOnChangelistUpdatedOnce(bool local)
	{
		assetManager manager = local ? new assetManagerLocal() : Connect("a");
		// The server manager is initialised a second time here, which reloads its changelists.
		manager.Init(m_Port, "a", "aUser", "", "//depot/");
		Commit(manager, "one", "a.txt");
		changelist change = manager.CreateNewChangelist("events");
		int updates = 0;
		change.OnChangelistUpdated += () => updates++;
		asset edited = change.CheckoutAsset("a.txt", false);
		File.WriteAllText("b.txt", "b");
		change.MarkAssetForAdd("b.txt");
		// The checkout and the add each raise the event once.
		Assert.Equal(2, updates);
		edited.Revert();
		change.Revert(false);
		// The asset revert raises once, and the changelist revert raises once more for the
		// remaining b.txt.
		Assert.Equal(4, updates);
	}

	[Fact]
	public void LocalModeKeepsChangelistsWithoutAServer()
	{
		assetManager manager = new assetManagerLocal();
		Assert.Equal("", manager.Init("", "", "", "", ""));
		changelist first = manager.CreateNewChangelist("first");
		changelist second = manager.CreateNewChangelist("second");
		Assert.Equal("2", second.GetNumber());
		asset held = first.CheckoutAsset("a.txt", true);
		Assert.Equal("", manager.MoveAsset(first, second, held));
		// Lookup in local mode is expected to ignore case.
		Assert.Same(held, second.GetAsset("A.TXT"));
		lockedStatus status = manager.GetFileLockInfo("a.txt");
		// The file is open but never locked, although it was checked out with a lock.
		Assert.Equal((true, false), (status.IsOpen, status.IsLocked));
		Assert.Equal("", held.Revert());
		Assert.False(manager.IsCheckedOut("a.txt"));

		// In local mode the file need not exist on disk.
		second.MarkAssetForAdd("b.txt");
		Assert.Equal("", second.Submit());
		// first is empty after the move, so its deletion succeeds, and the submit already removed
		// second.
		Assert.Equal("", first.Delete());
		Assert.Empty(manager.GetChangelists());
	}
}
