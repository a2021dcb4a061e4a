/*
 * Writes an XML file with a Voices root holding one Voice element per name that VoiceRepository
 * reports, each with rate 1.0. It first requires exactly one argument ending in .xml in any case,
 * and signals failure with exit code -1 and a console log message.
 */
using System;
using System.IO;
using System.Xml.Linq;
using rage.ToolLib.Logging;
using SpeechGenLib.Voices;

namespace VoiceXmlGenerator
{
  internal class Program
  {
    private const string XML_EXTENSION = ".XML";

    private static void Main(string[] args)
    {
      var consoleLogWriter = new ConsoleLogWriter();
      var log = new TextLog(consoleLogWriter, new ContextStack());

      if (args.Length != 1)
      {
        log.Error("Missing output file argument.");
        Environment.ExitCode = -1;
        return;
      }

      string fullName = args[0];
      // Upper-casing makes the check case-insensitive, so out.xml and OUT.Xml both pass, while a
      // path with no extension is rejected.
      string extension = Path.GetExtension(fullName).ToUpper();
      if (extension != XML_EXTENSION)
      {
        log.Error("Output file must be an XML file.");
        Environment.ExitCode = -1;
        return;
      }

      var voiceRepository = new VoiceRepository(log);

      var voicesNode = new XElement("Voices");
      foreach (string voice in voiceRepository.VoiceNames)
      {
        var voiceNode = new XElement("Voice", voice);
        voiceNode.SetAttributeValue("rate", 1.0);
        voicesNode.Add(voiceNode);
      }

      // A save failure, such as an unwritable path, is logged and sets exit code -1.
      try
      {
        var doc = new XDocument(voicesNode);
        doc.Save(args[0]);

        log.Write("Finished successfully.");
      }
      catch (Exception exception)
      {
        log.Exception(exception);
        Environment.ExitCode = -1;
        return;
      }

      // This line is reached only after a successful save.
      Environment.ExitCode = 0;
    }
  }
}
