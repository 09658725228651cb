using System;
using System.Xml;
using REDDecoderDLL;

// Decodes the files named on the command line and prints the filled tree.
class Program
{
	static void Main(string[] args)
	{
		AttachmentData attachments = new AttachmentData(args);
		if (attachments.Data == null)
		{
			Console.WriteLine("Nothing was decoded.");
			return;
		}
		XmlWriterSettings settings = new XmlWriterSettings();
		settings.Indent = true;
		using (XmlWriter writer = XmlWriter.Create(Console.Out, settings))
			attachments.DataFile.Save(writer);
		Console.WriteLine();
	}
}
