using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using REDDecoderDLL;
using Xunit;

// One class, so that the tests run one at a time: they share the template and the dialogs.
public class AttachmentDataTests
{
	static readonly string Folder = Path.Combine(Path.GetTempPath(), "REDDecoderDLL.Tests");

	// How many message boxes the last Decode showed.
	int Boxes;

	static string Write(string Name, params byte[] Bytes)
	{
		Directory.CreateDirectory(Folder);
		string FileName = Path.Combine(Folder, Name);
		File.WriteAllBytes(FileName, Bytes);
		return FileName;
	}

	static byte[] Join(params byte[][] Parts)
	{
		return Parts.SelectMany(Part => Part).ToArray();
	}

	static string Names(XmlNode Node)
	{
		return string.Join(" ", Node.ChildNodes.Cast<XmlNode>().Select(Child => Child.Name));
	}

	// The fields of a good .ric record from MagicCode to Spare (35 bytes); Count and the entries follow.
	static byte[] Head(byte Offset)
	{
		return Join(Encoding.ASCII.GetBytes("RIC\0SN\01234\0"),
			new byte[] { 0x24, 0x03, 0x15, 0x10, 0x30, 0x45, 1, 2, 3, 4, 0x01, 0x02, 0, 1, 0, 0, 0x0A, 0x1B, 1, Offset, 7, 0xEE, 0xEE });
	}

	// Decodes the files as a host program does; a timer closes each message box the call shows, and counts it.
	AttachmentData Decode(params string[] Files)
	{
		HashSet<Form> Shown = new HashSet<Form>();
		Timer Closer = new Timer();
		Closer.Interval = 100;
		Closer.Tick += delegate
		{
			foreach (Form Box in Application.OpenForms.Cast<Form>().ToArray())
			{
				Shown.Add(Box);
				Box.Close();
			}
		};
		Closer.Start();
		AttachmentData Attachments = new AttachmentData(Files);
		Closer.Dispose();
		Boxes = Shown.Count;
		return Attachments;
	}

	[Fact]
	public void RicRecordDecodesEveryFieldType()
	{
		XmlNode Ric = Decode(Write("record.ric", Join(Head(0xFB), new byte[] { 0 }))).Data["ric"];
		Assert.Equal("RIC", Ric["MagicCode"].InnerText);
		Assert.Equal("SN1234", Ric["Serial"].InnerText);
		Assert.Equal(new DateTime(2024, 3, 15, 10, 30, 45).ToString(), Ric["Created"].InnerText);
		Assert.Equal(new TimeSpan(0, 1, 2, 3, 4).TotalSeconds.ToString(), Ric["RunTime"].InnerText);
		Assert.Equal("258", Ric["Version"].InnerText);
		Assert.Equal("65536", Ric["Counter"].InnerText);
		Assert.Equal("0A1B", Ric["Status"].InnerText);
		Assert.Equal("True", Ric["Active"].InnerText);
		Assert.Equal("-5", Ric["Offset"].InnerText);
		Assert.Equal("7", Ric["Level"].InnerText);
		Assert.Null(Ric["Spare"]);
		Assert.Equal("0", Ric["Count"].InnerText);
		Assert.Equal(0, Boxes);

		Ric = Decode(Write("record.ric", Join(Head(0x80), new byte[] { 0 }))).Data["ric"];
		Assert.Equal("-128", Ric["Offset"].InnerText);

		// Fields past the end of the file read as no data: the ubyte Count, and a whole datetime.
		Ric = Decode(Write("record.ric", Head(0))).Data["ric"];
		Assert.Equal("7", Ric["Level"].InnerText);
		Assert.Null(Ric["Count"]);
		Ric = Decode(Write("record.ric", Head(0).Take(12).ToArray())).Data["ric"];
		Assert.Equal("SN1234", Ric["Serial"].InnerText);
		Assert.Null(Ric["Created"]);
	}

	[Fact]
	public void RepeatedBlockTakesItsCountFromAnEarlierField()
	{
		XmlNode Entries = Decode(Write("entries.ric", Join(Head(0), new byte[] { 2, 0x0C, 0, 5, 0xD4, 1, 0 }))).Data.SelectSingleNode("ric/Entries");
		Assert.Equal("Entry 0", Entries.ChildNodes[0].Attributes["desc"].Value);
		Assert.Equal("0C", Entries.ChildNodes[0]["Code"].InnerText);
		Assert.Equal("5", Entries.ChildNodes[0]["Value"].InnerText);
		Assert.Equal("Entry 1", Entries.ChildNodes[1].Attributes["desc"].Value);
		Assert.Equal("D4", Entries.ChildNodes[1]["Code"].InnerText);
		Assert.Equal("256", Entries.ChildNodes[1]["Value"].InnerText);
		Assert.Equal(2, Entries.ChildNodes.Count);

		// A count of 200 with 6 bytes left gives 6 entries.
		Entries = Decode(Write("entries.ric", Join(Head(0), new byte[] { 200, 0x0C, 0, 5, 0xD4, 1, 0 }))).Data.SelectSingleNode("ric/Entries");
		Assert.Equal(6, Entries.ChildNodes.Count);

		// A block whose MagicCode reads all 0xFF still ends at its iterationSize, so the next one starts right.
		string Template = Path.Combine(Application.StartupPath, "AttachmentConfig.xml");
		File.Move(Template, Template + ".away");
		try
		{
			File.WriteAllText(Template, "<REDAttachments><ric><Records iterations=\"2\" iterationSize=\"4\"><Record desc=\"Record\">"
				+ "<MagicCode desc=\"Magic\" type=\"string\" bytes=\"2\"/><Value desc=\"Value\" type=\"uint\" bytes=\"2\"/></Record></Records></ric></REDAttachments>");
			XmlNode Records = Decode(Write("records.ric", 0xFF, 0xFF, 0, 7, 0x4F, 0x4B, 0, 9)).Data.SelectSingleNode("ric/Records");
			Assert.Equal("OK", Records.ChildNodes[1]["MagicCode"].InnerText);
			Assert.Equal("9", Records.ChildNodes[1]["Value"].InnerText);
		}
		finally
		{
			File.Delete(Template);
			File.Move(Template + ".away", Template);
		}
	}

	[Fact]
	public void R01MainCodeTakesTheLetterOfItsFirstDigit()
	{
		XmlNode Errors = Decode(Write("errors.r01", 0x31, 0x05, 0xB2)).Data.SelectSingleNode("r01/Errors");
		Assert.Equal("D1", Errors.ChildNodes[0].InnerText);
		Assert.Equal("A5", Errors.ChildNodes[1].InnerText);
		Assert.Equal("B2", Errors.ChildNodes[2].InnerText);
	}

	[Fact]
	public void TextLinesSplitAtTheEarliestDelimiter()
	{
		XmlNode Txt = Decode(Write("notes.txt", Encoding.ASCII.GetBytes("Door -> closed\nno delimiter here\nTemp: 21 -> 22 C\n"))).Data["txt"];
		Assert.Equal(2, Txt.ChildNodes.Count);
		Assert.Equal("Door", Txt.ChildNodes[0].Attributes["desc"].Value);
		Assert.Equal("closed", Txt.ChildNodes[0].InnerText);
		Assert.Equal("Temp", Txt.ChildNodes[1].Attributes["desc"].Value);
		Assert.Equal("21 -> 22 C", Txt.ChildNodes[1].InnerText);
	}

	[Fact]
	public void SeveralFilesGiveOneCleanedTree()
	{
		// Serial to Status read all 0xFF; Active 1, Offset 0, Level 0xFF, Spare, Count 0.
		byte[] Blank = Join(Encoding.ASCII.GetBytes("RIC\0"), Enumerable.Repeat((byte)0xFF, 26).ToArray(), new byte[] { 1, 0, 0xFF, 0, 0, 0 });
		XmlNode Data = Decode(Write("blank.ric", Blank), Write("notes.txt", Encoding.ASCII.GetBytes("Door: open\n"))).Data;
		Assert.Equal("ric txt", Names(Data));
		Assert.Equal("MagicCode Active Offset Count", Names(Data["ric"]));

		// Two files with one extension each fill their own section, in the order given.
		Data = Decode(Write("first.ric", Join(Head(0), new byte[] { 2, 0x0C, 0, 5, 0xD4, 1, 0 })), Write("second.ric", Join(Head(0), new byte[] { 1, 0x0E, 0, 9 }))).Data;
		Assert.Equal("ric ric", Names(Data));
		Assert.Equal(2, Data.ChildNodes[0]["Entries"].ChildNodes.Count);
		Assert.Equal("Entry 0", Data.ChildNodes[1]["Entries"].ChildNodes[0].Attributes["desc"].Value);
		Assert.Equal("0E", Data.ChildNodes[1]["Entries"].ChildNodes[0]["Code"].InnerText);
		Assert.Equal(1, Data.ChildNodes[1]["Entries"].ChildNodes.Count);

		// A MagicCode that reads all 0xFF marks the record invalid and ends its decoding.
		Blank[0] = Blank[1] = Blank[2] = Blank[3] = 0xFF;
		XmlNode Ric = Decode(Write("blank.ric", Blank)).Data["ric"];
		Assert.Equal("MagicCode", Names(Ric));
		Assert.Equal("True", Ric["MagicCode"].Attributes["invalid"].Value);
	}

	[Fact]
	public void BadInputIsReportedAndSkipped()
	{
		string Notes = Write("notes.txt", Encoding.ASCII.GetBytes("Door: open\n"));
		foreach (string Bad in new[] { Path.Combine(Folder, "missing.ric"), Write("empty.ric") })
		{
			XmlNode Data = Decode(Bad, Notes).Data;
			Assert.Equal(1, Boxes);
			Assert.Equal("txt", Names(Data));
		}

		Assert.Equal("", Names(Decode(Write("data.bin", 1, 2, 3)).Data));
		Assert.Equal(0, Boxes);

		string Template = Path.Combine(Application.StartupPath, "AttachmentConfig.xml");
		File.Move(Template, Template + ".away");
		try
		{
			Assert.Null(Decode(Notes).Data);
			Assert.Equal(2, Boxes);
		}
		finally
		{
			File.Move(Template + ".away", Template);
		}
	}
}
