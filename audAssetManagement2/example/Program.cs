// Adds the files named on the command line on the stand-in server, submits them, checks the first
// out with a lock, prints what the status calls say and reverts it. Run it in the files' folder.
using System;
using audAssetManagement2;

if (args.Length == 0)
{
	Console.WriteLine("usage: example FILE...");
	return;
}
assetManager manager = assetManager.CreateInstance(0);
Console.WriteLine("Init: " + manager.Init("localhost:1666", "example", Environment.UserName, "", "//depot/"));
changelist change = manager.CreateNewChangelist("Files from the example");
foreach (string path in args)
{
	Console.WriteLine("Add " + path + ": " + (change.MarkAssetForAdd(path) != null));
}
Console.WriteLine("Submit: " + change.Submit() + ", latest change " + manager.GetLatestChangelistNumber());

string file = args[0];
asset checkedOut = manager.CreateNewChangelist("Edit").CheckoutAsset(file, true);
lockedStatus status = manager.GetFileLockInfo(file);
Console.WriteLine("Checked out: " + manager.IsCheckedOut(file) + ", locked by " + status.Owner + ", have latest: " + manager.HaveLatest(file));
Console.WriteLine("Revert: " + checkedOut.Revert() + ", read-only: " + assetManager.IsReadOnly(file));
