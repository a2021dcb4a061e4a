// Stand-in for a Perforce server and its client API: an in-memory server per port name, shared by
// every connection in this process, that knows only the commands audAssetManagement2 sends.
// A client's root is the current directory when that client first connects; //depot/REL maps to ROOT/REL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace p4api
{
	public abstract class ClientUser
	{
		public abstract void OutputStat(Hashtable record);

		public abstract void HandleError(string text);
	}

	internal class revision
	{
		internal byte[] m_Content;
		internal string m_Type, m_Action;
		internal int m_Change;
	}

	internal class openFile
	{
		internal string m_Owner, m_Depot, m_Action, m_Type;
		internal int m_Change;
		internal bool m_Locked;
		// The source revision of an integrate that is not resolved yet.
		internal revision m_Theirs;
	}

	internal class server
	{
		internal Dictionary<string, List<revision>> m_Files = new();
		internal List<openFile> m_Opened = new();
		internal Dictionary<string, int> m_Have = new();
		internal Dictionary<int, string[]> m_Pending = new();
		internal Dictionary<string, string> m_Roots = new();
		internal int m_Counter, m_Submitted;
	}

	public class ClientApi
	{
		private static readonly Dictionary<string, server> s_Servers = new();

		private server m_Server;
		private string m_Owner, m_Client, m_Root;
		private ClientUser m_Ui;
		private Dictionary<string, string> m_Flags;

		// Any password is accepted.
		public void Init(string port, string user, string password, string client)
		{
			s_Servers.TryAdd(port, new server());
			m_Server = s_Servers[port];
			m_Server.m_Roots.TryAdd(client, Directory.GetCurrentDirectory());
			m_Root = m_Server.m_Roots[client];
			m_Owner = user + "@" + client;
			m_Client = client;
		}

		public void Final()
		{
			m_Server = null;
		}

		public void Run(string command, string[] args, ClientUser ui)
		{
			m_Ui = ui;
			if (m_Server == null)
			{
				Error("Connect to server failed.");
				return;
			}
			m_Flags = new();
			List<string> paths = new();
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i].StartsWith('-'))
				{
					m_Flags[args[i]] = args[i].Length == 2 && "ctsmd".Contains(args[i][1]) ? args[++i] : "";
				}
				else
				{
					paths.Add(args[i]);
				}
			}
			var mine = m_Server.m_Opened.Where(o => o.m_Owner == m_Owner);
			var inChange = mine.Where(o => !m_Flags.ContainsKey("-c") || o.m_Change.ToString() == m_Flags["-c"]).Select(o => o.m_Depot);
			var synced = m_Server.m_Files.Keys.Where(d => Exists(d) && Have(d) > 0);
			string path = paths.FirstOrDefault();
			string notOpened = "file(s) not opened on this client.";
			switch (command)
			{
				case "info":
					Output("clientRoot", m_Root);
					break;
				case "change":
					Change(paths);
					break;
				case "changes":
					foreach (var change in m_Server.m_Pending.Where(p => p.Value[0] == m_Flags.GetValueOrDefault("-c")))
					{
						Output("change", change.Key.ToString(), "desc", change.Value[1]);
					}
					if (m_Flags["-s"] == "submitted" && m_Server.m_Submitted > 0)
					{
						Output("change", m_Server.m_Submitted.ToString());
					}
					break;
				case "opened":
					inChange.ToList().ForEach(OutputOpen);
					break;
				case "edit":
					Each(path, synced, "file(s) not on client.", d => Open(d, "edit", Head(d).m_Type));
					break;
				case "delete":
					Each(path, synced, "file(s) not on client.", d => Write(Open(d, "delete", Head(d).m_Type) == null ? null : d, null, false));
					break;
				case "add":
					string depot = Depot(path);
					if (Exists(depot) || !File.Exists(Local(depot)))
					{
						Error(path + (Exists(depot) ? " - can't add existing file." : " - no such file(s)."));
					}
					else
					{
						Open(depot, "add", m_Flags.GetValueOrDefault("-t", "text"));
					}
					break;
				case "lock":
					Each(path, mine.Select(o => o.m_Depot), notOpened, Lock);
					break;
				case "reopen":
					Each(path, mine.Select(o => o.m_Depot), notOpened, d =>
					{
						Mine(d).m_Change = int.Parse(m_Flags["-c"]);
						OutputOpen(d);
					});
					break;
				case "revert":
					Each(path, inChange, notOpened, Revert);
					break;
				case "submit":
					Submit(inChange.Select(Mine).ToList());
					break;
				case "sync":
					int at = path.IndexOfAny(new[] { '#', '@' });
					Each(at < 0 ? path : path[..at], m_Server.m_Files.Keys, "no such file(s).", d => Sync(d, at < 0 ? "" : path[at..]));
					break;
				case "fstat":
					Each(path, m_Server.m_Files.Keys.Union(m_Server.m_Opened.Select(o => o.m_Depot)), "no such file(s).", Fstat);
					break;
				case "integrate":
					Each(path, m_Server.m_Files.Keys.Where(Exists), "no such file(s).", d => Integrate(d, Depot(path), Depot(paths[1])));
					break;
				case "resolve":
					Each(path, mine.Where(o => o.m_Theirs != null).Select(o => o.m_Depot), "no file(s) to resolve.", Resolve);
					break;
				default:
					Error("Unknown command.");
					break;
			}
		}

		private void Change(List<string> paths)
		{
			if (!m_Flags.TryGetValue("-d", out string number))
			{
				// Perforce's change command takes no "new" or description argument and reads its
				// form from input; this stub takes both as arguments.
				int change = paths[0] == "new" ? ++m_Server.m_Counter : int.Parse(paths[0]);
				m_Server.m_Pending[change] = new[] { m_Client, paths[1] };
				Output("change", change.ToString());
			}
			else if (m_Server.m_Opened.Any(o => o.m_Change.ToString() == number))
			{
				Error("Change " + number + " has files open.");
			}
			else
			{
				m_Server.m_Pending.Remove(int.Parse(number));
			}
		}

		private void Lock(string depot)
		{
			openFile other = m_Server.m_Opened.Find(o => o.m_Depot == depot && o.m_Locked && o.m_Owner != m_Owner);
			if (other != null)
			{
				Error(depot + " - already locked by " + other.m_Owner + ".");
				return;
			}
			Mine(depot).m_Locked = true;
			OutputOpen(depot);
		}

		// Puts back the have revision; with -a only where the workspace file still holds it.
		private void Revert(string depot)
		{
			int have = Have(depot);
			byte[] content = have > 0 ? m_Server.m_Files[depot][have - 1].m_Content : null;
			if (m_Flags.ContainsKey("-a") && (content == null || !File.Exists(Local(depot)) || !File.ReadAllBytes(Local(depot)).SequenceEqual(content)))
			{
				return;
			}
			m_Server.m_Opened.Remove(Mine(depot));
			OutputOpen(depot);
			Write(content == null ? null : depot, content, true);
		}

		private void Submit(List<openFile> files)
		{
			if (files.Count == 0)
			{
				Error("No files to submit.");
				return;
			}
			if (files.Any(o => o.m_Theirs != null))
			{
				Error("Merges still pending -- use 'resolve' to merge files.");
				return;
			}
			// Every submit here takes a fresh number from the counter, unlike Perforce, which
			// keeps the pending change's number unless a later change exists.
			int change = ++m_Server.m_Counter;
			foreach (openFile o in files)
			{
				byte[] content = o.m_Action == "delete" ? null : File.ReadAllBytes(Local(o.m_Depot));
				m_Server.m_Files.TryAdd(o.m_Depot, new List<revision>());
				m_Server.m_Files[o.m_Depot].Add(new revision { m_Content = content, m_Type = o.m_Type, m_Action = o.m_Action, m_Change = change });
				m_Server.m_Have[m_Client + o.m_Depot] = m_Server.m_Files[o.m_Depot].Count;
				m_Server.m_Opened.Remove(o);
				Write(content == null ? null : o.m_Depot, content, true);
			}
			m_Server.m_Pending.Remove(files[0].m_Change);
			m_Server.m_Submitted = change;
			Output("submittedChange", change.ToString());
		}

		// Revision is "" for the head, "#REV" or "@CHANGE"; files open on this client are left alone.
		private void Sync(string depot, string revision)
		{
			List<revision> revisions = m_Server.m_Files[depot];
			int number = revision == "" ? int.MaxValue : int.Parse(revision[1..]);
			int target = revision.StartsWith('#') ? number : revisions.FindLastIndex(r => r.m_Change <= number) + 1;
			if (Mine(depot) != null || (target == Have(depot) && !m_Flags.ContainsKey("-f")))
			{
				return;
			}
			byte[] content = target > 0 ? revisions[target - 1].m_Content : null;
			Write(depot, content, true);
			m_Server.m_Have[m_Client + depot] = content == null ? 0 : target;
			OutputOpen(depot);
		}

		private void Fstat(string depot)
		{
			revision head = Head(depot);
			openFile mine = Mine(depot);
			openFile other = m_Server.m_Opened.Find(o => o.m_Depot == depot && o.m_Owner != m_Owner);
			openFile locker = m_Server.m_Opened.Find(o => o.m_Depot == depot && o.m_Owner != m_Owner && o.m_Locked);
			Output("depotFile", depot, "clientFile", Local(depot), "headRev", head == null ? null : m_Server.m_Files[depot].Count.ToString(),
				"headType", head?.m_Type, "headAction", head?.m_Action, "haveRev", Have(depot) > 0 ? Have(depot).ToString() : null,
				"action", mine?.m_Action, "ourLock", mine?.m_Locked == true ? "1" : null, "unresolved", mine?.m_Theirs != null ? "1" : null,
				"otherOpen", other?.m_Owner, "otherLock", locker?.m_Owner);
		}

		// A target that exists is opened for integrate and waits for resolve; a new one is branched.
		private void Integrate(string source, string from, string to)
		{
			string target = from.EndsWith("...") ? to[..^3] + source[(from.Length - 3)..] : to;
			revision theirs = Head(source);
			if (!Exists(target))
			{
				Write(Open(target, "branch", theirs.m_Type) == null ? null : target, theirs.m_Content, false);
			}
			else if (Open(target, "integrate", Head(target).m_Type) != null)
			{
				Mine(target).m_Theirs = theirs;
			}
		}

		// -at takes theirs; -ay, -am and -a keep the workspace file.
		private void Resolve(string depot)
		{
			openFile o = Mine(depot);
			// With -am this stub keeps the workspace file, unlike Perforce, which merges both
			// sides.
			Write(m_Flags.ContainsKey("-at") ? depot : null, o.m_Theirs.m_Content, false);
			o.m_Theirs = null;
			OutputOpen(depot);
		}

		// Runs the action on each candidate that the path names; one ending in ... names every file below it.
		private void Each(string path, IEnumerable<string> candidates, string none, Action<string> action)
		{
			string depot = Depot(path);
			List<string> files = candidates.Where(d => depot.EndsWith("...") ? d.StartsWith(depot[..^3]) : d == depot).ToList();
			if (files.Count == 0)
			{
				Error(path + " - " + none);
			}
			files.ForEach(action);
		}

		// Opening makes the workspace file writeable.
		private openFile Open(string depot, string action, string type)
		{
			if (Mine(depot) != null)
			{
				Error(depot + " - already opened on this client.");
				return null;
			}
			openFile o = new openFile { m_Owner = m_Owner, m_Depot = depot, m_Action = action, m_Type = type, m_Change = int.Parse(m_Flags["-c"]) };
			m_Server.m_Opened.Add(o);
			if (File.Exists(Local(depot)))
			{
				new FileInfo(Local(depot)).IsReadOnly = false;
			}
			OutputOpen(depot);
			return o;
		}

		private void OutputOpen(string depot)
		{
			Output("depotFile", depot, "clientFile", Local(depot));
		}

		// Writes a workspace file, or removes it when content is null; a null depot writes nothing.
		private void Write(string depot, byte[] content, bool readOnly)
		{
			string local = depot == null ? null : Local(depot);
			if (File.Exists(local))
			{
				new FileInfo(local).IsReadOnly = false;
				File.Delete(local);
			}
			if (depot != null && content != null)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(local));
				File.WriteAllBytes(local, content);
				new FileInfo(local).IsReadOnly = readOnly;
			}
		}

		private string Depot(string path)
		{
			return path.StartsWith("//") ? path : "//depot/" + Path.GetRelativePath(m_Root, Path.GetFullPath(path)).Replace('\\', '/');
		}

		private string Local(string depot)
		{
			return Path.Combine(m_Root, depot[8..]);
		}

		private openFile Mine(string depot)
		{
			return m_Server.m_Opened.Find(o => o.m_Owner == m_Owner && o.m_Depot == depot);
		}

		private revision Head(string depot)
		{
			return m_Server.m_Files.TryGetValue(depot, out List<revision> revisions) ? revisions[^1] : null;
		}

		private bool Exists(string depot)
		{
			return Head(depot)?.m_Action is string action && action != "delete";
		}

		private int Have(string depot)
		{
			return m_Server.m_Have.GetValueOrDefault(m_Client + depot);
		}

		private void Error(string text)
		{
			m_Ui.HandleError(text);
		}

		private void Output(params string[] pairs)
		{
			Hashtable record = new Hashtable();
			for (int i = 0; i < pairs.Length; i += 2)
			{
				if (pairs[i + 1] != null)
				{
					record[pairs[i]] = pairs[i + 1];
				}
			}
			m_Ui.OutputStat(record);
		}
	}
}
