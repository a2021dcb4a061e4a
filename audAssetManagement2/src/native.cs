/*
 * Links the structs that the manager classes hold by pointer to managed objects, each through a
 * GCHandle kept as an IntPtr. zn must run on a CustomClientUser before yj is given that user,
 * because yj hands the new connection the user's data object. Both then share one record list and
 * one error string. clientWrapper.Run resets them, runs one command and returns the error text,
 * and callers then read the records through the CustomClientUser.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using p4api;

namespace audAssetManagement2
{
	internal static unsafe class Module1
	{
		internal static void* @new(uint size)
		{
			return NativeMemory.Alloc(size);
		}

		internal static void delete(void* block)
		{
			NativeMemory.Free(block);
		}

		internal static CustomClientUser* zn(CustomClientUser* clientUser)
		{
			clientUser->m_Handle = GCHandle.ToIntPtr(GCHandle.Alloc(new clientUserData()));
			return clientUser;
		}

		internal static clientWrapper* yj(clientWrapper* client, CustomClientUser* clientUser)
		{
			client->m_Handle = GCHandle.ToIntPtr(GCHandle.Alloc(new clientConnection { m_User = clientUser->Data }));
			return client;
		}
	}

	internal class clientUserData : ClientUser
	{
		internal ArrayList m_Records = new ArrayList();

		internal string m_Error = "";

		public override void OutputStat(Hashtable record)
		{
			m_Records.Add(record);
		}

		public override void HandleError(string text)
		{
			// Several errors from one command are joined with newlines, so any non-empty result
			// means at least one failure.
			m_Error = m_Error.Length == 0 ? text : m_Error + "\n" + text;
		}
	}

	internal class clientConnection : ClientApi
	{
		internal clientUserData m_User;
	}

	// Takes the records and error text of the last command.
	public struct CustomClientUser
	{
		internal IntPtr m_Handle;

		internal clientUserData Data
		{
			get { return (clientUserData)GCHandle.FromIntPtr(m_Handle).Target; }
		}

		internal ArrayList Records
		{
			get { return Data.m_Records; }
		}

		// The first record, or an empty one.
		internal Hashtable Record
		{
			// The Hashtable indexer gives null for a missing key, so with no records a field read
			// gives null instead of throwing.
			get { return Records.Count == 0 ? new Hashtable() : (Hashtable)Records[0]; }
		}
	}

	// Holds the connection and runs one command at a time.
	public struct clientWrapper
	{
		internal IntPtr m_Handle;

		internal clientConnection Connection
		{
			get { return (clientConnection)GCHandle.FromIntPtr(m_Handle).Target; }
		}

		// Returns "" or the server's error text; the records stay with the client user.
		internal string Run(string command, params string[] args)
		{
			clientConnection connection = Connection;
			// A new list replaces the old one instead of clearing it, so a caller still
			// enumerating the previous command's records can run another command inside its loop.
			connection.m_User.m_Records = new ArrayList();
			connection.m_User.m_Error = "";
			connection.Run(command, args, connection.m_User);
			return connection.m_User.m_Error;
		}
	}
}
