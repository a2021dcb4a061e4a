// Stand-in for SpeechGenLib's voice repository: the voices are those of espeak-ng, this machine's
// speech engine, read from the VoiceName column of `espeak-ng --voices`.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using rage.ToolLib.Logging;

namespace SpeechGenLib.Voices
{
	public class VoiceRepository
	{
		private readonly List<string> m_VoiceNames = new List<string>();

		public VoiceRepository(TextLog log)
		{
			var startInfo = new ProcessStartInfo("espeak-ng", "--voices") { RedirectStandardOutput = true };
			using (Process process = Process.Start(startInfo))
			{
				// The first line holds the column headings.
				string line = process.StandardOutput.ReadLine();
				while ((line = process.StandardOutput.ReadLine()) != null)
				{
					string[] columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					if (columns.Length > 3)
					{
						m_VoiceNames.Add(columns[3]);
					}
				}
				process.WaitForExit();
			}
		}

		public IEnumerable<string> VoiceNames
		{
			get { return m_VoiceNames; }
		}
	}
}
