/*
 * Tests a console program by finding its assembly through reflection, calling its non-public
 * static Main with chosen arguments, and capturing console output and Environment.ExitCode. Run
 * swaps and restores Console.Out and resets the exit code, and test parallelization is off because
 * both are process-wide state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class VoiceXmlGeneratorTests
{
	// Runs the program's Main and returns its exit code and what it logged.
	private static (int, string) Run(params string[] args)
	{
		TextWriter console = Console.Out;
		var output = new StringWriter();
		Console.SetOut(output);
		try
		{
			Type program = Type.GetType("VoiceXmlGenerator.Program, VoiceXmlGenerator");
			program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
			return (Environment.ExitCode, output.ToString());
		}
		finally
		{
			Console.SetOut(console);
			// Resetting to 0 keeps one run's failure code from leaking into the next test's
			// result.
			Environment.ExitCode = 0;
		}
	}

	[Fact]
	public void WritesEveryVoiceWithRateOne()
	{
		// The mixed-case .Xml extension must still pass the program's XML check for this run to
		// succeed.
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".Xml");
		(int code, string log) = Run(path);

		Assert.Equal(0, code);
		Assert.Contains("Finished successfully.", log);
		XElement[] voices = XDocument.Load(path).Root.Elements("Voice").ToArray();
		Assert.True(voices.Length > 1);
		Assert.All(voices, voice => Assert.Equal("1", (string)voice.Attribute("rate")));
		File.Delete(path);
	}

	[Fact]
	public void RejectsAMissingOrNonXmlArgument()
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
		Assert.Equal((-1, "Error: Missing output file argument." + Environment.NewLine), Run());
		Assert.Equal((-1, "Error: Output file must be an XML file." + Environment.NewLine), Run(path));
		// A rejected argument must leave no output file behind.
		Assert.False(File.Exists(path));
	}
}
