// Stand-in for rage.ToolLib.Logging, the tools' logging library: only what VoiceXmlGenerator calls.
// Each message becomes a line on the console.
using System;

namespace rage.ToolLib.Logging
{
	public class ConsoleLogWriter
	{
		public void WriteLine(string text)
		{
			Console.WriteLine(text);
		}
	}

	public class ContextStack
	{
	}

	public class TextLog
	{
		private readonly ConsoleLogWriter m_Writer;

		public TextLog(ConsoleLogWriter writer, ContextStack contextStack)
		{
			m_Writer = writer;
		}

		public void Write(string message)
		{
			m_Writer.WriteLine(message);
		}

		public void Error(string message)
		{
			m_Writer.WriteLine("Error: " + message);
		}

		public void Exception(Exception exception)
		{
			m_Writer.WriteLine("Exception: " + exception);
		}
	}
}
