/*
 * Decodes binary record files into XML, using an XML layout as the schema. The layout is loaded
 * once into a document shared by every file passed to the constructor, and each file's extension
 * picks the root child section that describes it. RetrieveData copies that section and hands the
 * copy to ReadChildNodes, which walks its elements in order, reads bytes by each element's type
 * and size, expands repeated groups and stores each decoded value as the element's text. Values
 * read earlier at one level are kept by name in Variables, so later repeat counts and sizes can
 * refer to them. After all files are read, CleanNodes prunes leaves left empty or too long, and
 * DataFile and Data expose the result.
 */
using System;
using System.IO;
using System.Windows.Forms;	// for MessageBox
using System.Xml; 

namespace REDDecoderDLL

{
	public class AttachmentData
	{
		/// <summary>
		/// One document for the whole instance: it is loaded on the first readable file and filled
		/// by every later one, so all files' sections end up side by side under one root.
		/// </summary>
		private XmlDocument configFile;

		/// <summary>
		/// Static, so the path is shared by every instance; it is set once to AttachmentConfig.xml
		/// beside the executable.
		/// </summary>
		private static string XmlTemplateFile;

		/// <summary>
		/// Lower-cased extension of the file being decoded; ReadChildNodes checks it for the r01
		/// MainCode case.
		/// </summary>
		private string fileExt;
		private int Version=int.MaxValue; //Initialize to max value... 

		/// <summary>
		/// Files are decoded in array order, and a file that fails is skipped without stopping the
		/// rest. Cleaning runs once at the end, so pruning sees every file's output.
		/// </summary>
		public AttachmentData(string[] Files)
		{
			if (XmlTemplateFile==null)
			{
				XmlTemplateFile = Path.Combine(Application.StartupPath, "AttachmentConfig.xml");
			}

			configFile = null;

			foreach (string path in Files)
				RetrieveData(path);

			if (configFile != null)
				CleanNodes(configFile.SelectSingleNode("REDAttachments"));
		}

		/// <summary>
		/// Returns true only when the file opened, was non-empty, the layout loaded with a
		/// REDAttachments root and a section matched the extension. Every path that gets past the
		/// open closes the stream before returning.
		/// </summary>
		private bool RetrieveData(string FileName)
		{
			FileStream inputFile;
			
			// Assume this will work
			bool Success = true;

			try
			{
				inputFile = new FileStream(FileName,
										   FileMode.Open,
										   FileAccess.Read);
			}
			catch (Exception)
			{
				MessageBox.Show("Exception!");
				return false;
			}

			if (inputFile.Length<1) //Debug
			{
				MessageBox.Show("RIC file is empty!");
				inputFile.Close();
				return false;
			}

			// configFile is assigned before the load is tried, so if loading fails it stays a
			// non-null document without a root, and later files skip loading and return false at
			// the root check.
			if (configFile==null)
			{
				configFile = new XmlDocument();
				// With no resolver, external DTDs and entities named in the layout are not
				// fetched.
				configFile.XmlResolver = null;

				try
				{
					configFile.Load(XmlTemplateFile);

				}
				catch 
				{
                    // Retry with the config file in the same directory as the main executable.
                    try
                    {
                        XmlTemplateFile = Path.Combine(Application.StartupPath, "AttachmentConfig.xml");
                        configFile.Load(XmlTemplateFile);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Exception loading config file");
                        MessageBox.Show(e.Message);
                        inputFile.Close();
					    return false;
                    }
				}
			}

			XmlNode RedAttachNode = configFile.SelectSingleNode("REDAttachments");

			if (RedAttachNode == null)
			{
				Success = false;
				inputFile.Close();
				return false;
			}
 
			if (FileName.LastIndexOf('.') < 0)
			{
				Success = false;
				inputFile.Close();
               	return false;
			}

			bool Found = false;

			// Matching is by extension, case-insensitive, against the names of the root's child
			// elements. The first match stays unfilled; each file is decoded into a copy of it,
			// placed after the section's earlier copies.
			fileExt = (FileName.Substring(FileName.LastIndexOf('.') + 1)).ToLower();

			foreach(XmlNode child in RedAttachNode.ChildNodes)
			{
				if (child.Name.ToLower()==fileExt)
				{
					Found = true;
					XmlNodeList Sections = RedAttachNode.SelectNodes(child.Name);
					// InsertAfter returns the inserted clone, which is the node that gets filled;
					// the stream is still at offset 0 here.
					ReadChildNodes(RedAttachNode.InsertAfter(child.CloneNode(true), Sections[Sections.Count - 1]), inputFile);
					break;
				}
			}
            
			try
			{
				inputFile.Close();
			}
			catch (Exception)
			{
			}

			// Success is still true at this point, so the result is just whether a section
			// matched.
			Success = Success && Found;

			return Success;
		}

		/// <summary>
		/// Iterates through a node list recursively and removes nodes
		/// of no value to the user.
		/// </summary>
		/// <param name="dataNode">The XML data node to clean of nodes without data.</param>
		private void CleanNodes(XmlNode dataNode)
		{
			if (dataNode == null)
				return;
			
			if(!dataNode.HasChildNodes)
				return;

			// Walking backward lets RemoveChild drop index i without shifting children not yet
			// visited. Recursing first means a group whose leaves were all removed is already
			// empty when its own test runs.
			for (int i = dataNode.ChildNodes.Count - 1; i >= 0; --i)
			{
				if (dataNode.ChildNodes[i].HasChildNodes)
				{
					CleanNodes(dataNode.ChildNodes[i]);
				}

				// A decoded leaf element holds one text node. Text over 100 characters is removed
				// at the inner level, which leaves the element childless and empty, so it is
				// removed here too. A leaf with empty text has no child at all.
				if (!dataNode.ChildNodes[i].HasChildNodes
					
					&& (dataNode.ChildNodes[i].InnerText == ""
					|| 100 < dataNode.ChildNodes[i].InnerText.Length ))
				{
					// The bytes test is on the parent, dataNode: children of a node whose bytes is
					// 0 or less are kept. A bytes value that is not an integer makes Int32.Parse
					// throw.
					if (dataNode.Attributes["bytes"] == null || Int32.Parse(dataNode.Attributes["bytes"].Value) > 0)
					{
						dataNode.RemoveChild(dataNode.ChildNodes[i]);
					}
				}
			}
		}

		public XmlDocument DataFile
		{
			get
			{
				return configFile;
			}
		}

		/// <summary>
		/// Null until the first file reaches the layout load; after that, the REDAttachments root,
		/// or null when the layout has none.
		/// </summary>
		public XmlNode Data
		{
			get
			{
				if (configFile == null)
					return null;
				else
					return configFile.SelectSingleNode("REDAttachments");
			}
		}

		/// <summary>
		/// Reads lines from the current position to the end of the stream. Each line split at its
		/// earliest delimiter becomes a clone of the node's first child. Example: with delimiters
		/// ":" and "=", "Speed = 5: km" splits at "=", giving desc "Speed", text "5: km" and bytes
		/// "5".
		/// </summary>
		private void ReadText(string[] delimiters, FileStream RicFile, XmlNode TextNode)
		{
			StreamReader rd = new StreamReader(RicFile);
			while (rd.Peek() > -1)
			{
				string strLine = rd.ReadLine();
				int wAt = -1;
				int wLen = 0;
				// find the first delimiter (i.e. before this one)
				foreach (string stri in delimiters)
				{
					int at = strLine.IndexOf(stri);
					// A delimiter at index 0 is ignored, so a line that starts with one, or has
					// none, adds nothing.
					if ( (at > 0) && (( wAt < 0) || ( at < wAt )) )
					{
						wAt = at;
						wLen = stri.Length;
					}
				}
				if (wAt > -1)
				{
					// The first child must carry desc and bytes attributes. Clones are appended
					// after it, so it stays as the template.
					XmlNode tn = TextNode.FirstChild.Clone();
					tn.Attributes["desc"].Value = strLine.Substring(0, wAt).Trim();
					tn.InnerText = strLine.Substring(wAt+wLen).Trim();
					tn.Attributes["bytes"].Value = tn.InnerText.Length.ToString();
					TextNode.AppendChild(tn);
				}
			}
		}

		/// <summary>
		/// Decodes the node's children in document order from the stream's current position. An
		/// iterationSize on the node bounds it: fields start only while the position is before
		/// CurrPos plus that size, and at the end the stream is moved to exactly that end. Example:
		/// start 40 and iterationSize 10 mean fields are read while the position is below 50, then
		/// the stream seeks to 50. Without a size, EndPosition equals CurrPos and the block is
		/// unbounded.
		/// </summary>
		private void ReadChildNodes(XmlNode NodeToParse, FileStream RicFile)
		{
			long CurrPos = RicFile.Position;
			long EndPosition = CurrPos;

			if (NodeToParse.Attributes["iterationSize"] != null )
			{
				try
				{
					// A value that does not parse is ignored, which leaves the block unbounded.
					EndPosition += long.Parse(NodeToParse.Attributes["iterationSize"].Value);
				}
				catch (Exception)
				{
				}
			}

			if (!NodeToParse.HasChildNodes)
				return;

			// A text-type node takes its delimiters from child elements named delimiter (any
			// case). Each needs a value attribute, and the node consumes the rest of the stream.
			if (NodeToParse.Attributes != null &&
				 NodeToParse.Attributes["type"] != null &&
				NodeToParse.Attributes["type"].Value.ToLower() == "text" )
			{
				int numberOfDelimiters = 0;
				foreach(XmlNode delimiter in NodeToParse.ChildNodes)
				{
					if (delimiter.Name.ToLower() == "delimiter") numberOfDelimiters++;
				}
				string[] delimiters = new string[numberOfDelimiters];
				numberOfDelimiters = 0;
				foreach(XmlNode delimiter in NodeToParse.ChildNodes)
				{
					if (delimiter.Name.ToLower() == "delimiter") 
					{
						delimiters[numberOfDelimiters] = delimiter.Attributes["value"].Value;
						numberOfDelimiters++;
					}
				}
				ReadText(delimiters, RicFile, NodeToParse);
				return;
			}
			
			// Local to this call, so names recorded in nested calls are not seen here, and names
			// recorded here are not seen in them. Only fields read earlier at this level can drive
			// counts and sizes.
			Variables vars = new Variables();

			foreach (XmlNode child in NodeToParse.ChildNodes)
			{
				// Text and comment children have no attributes and are skipped.
				if (child.Attributes == null)
					continue;

				if (child.HasChildNodes) //iterations attribute
				{
					int Iterations = 1;
					long IterationSize = 0;

					if (child.Attributes["iterations"] != null)
					{
						string IterationsStr = child.Attributes["iterations"].Value;

						try
						{
							if (IterationsStr[0] >= '0' && IterationsStr[0] <= '9')
								Iterations = Convert.ToInt32(child.Attributes["iterations"].Value);
							else
								
							{
								// An unknown name yields null, which Convert.ToInt32 turns into 0,
								// so the group is emptied. A blanked value such as "" throws
								// instead and falls back to 1.
								Iterations = Convert.ToInt32(vars.Get(IterationsStr));

								// A count taken from the record file cannot exceed the bytes left to read.
								long RemainingBytes = RicFile.Length - RicFile.Position;
								if (Iterations > RemainingBytes)
									Iterations = (int)Math.Max(RemainingBytes, 0);
							}
						}
						catch
						{
							// Also reached for an empty attribute, where IterationsStr[0] throws.
							Iterations = 1;
						}
					}

					if (child.Attributes["iterationSize"] != null)
					{
						string IterationSizeStr = child.Attributes["iterationSize"].Value;
						
						try
						{
							if (IterationSizeStr[0] >= '0' && IterationSizeStr[0] <= '9')
								IterationSize = long.Parse(child.Attributes["iterationSize"].Value);
							else
								IterationSize = long.Parse(vars.Get(IterationSizeStr));
						}
						catch
						{
							// long.Parse throws on a missing or blank variable, which leaves the
							// size at 0, so copies get no per-copy bound.
							IterationSize = 0;
						}
					}

					// The node now holds every copy explicitly, so its count reads as one.
					if (Iterations > 1)
						child.Attributes["iterations"].Value="1";

					// The group's own size becomes the total for all copies, which bounds it when
					// it is recursed into below. Example: 3 iterations of 10 bytes give "30".
					if (IterationSize > 0 )
						child.Attributes["iterationSize"].Value = (Iterations*IterationSize).ToString();

					if (Iterations < 1)  //If iterations = 0 then just delete all child nodes
					{
						for (int i = child.ChildNodes.Count - 1; i >= 0; --i)
						{
							child.RemoveChild(child.ChildNodes[i]);
						}
					}

					// Counted before copying, so only the original children are cloned. Copies are
					// appended round by round: base children A and B with 3 iterations give A, B,
					// A 1, B 1, A 2, B 2.
					int BaseNumberOfChildNodes = child.ChildNodes.Count;
					for (int i = 1; i < Iterations; ++i)
					{
						for (int j=0; j<BaseNumberOfChildNodes; j++)
						{
							XmlNode NextChild = child.ChildNodes[j];
						
							if (IterationSize>0)
							{
								// Each original gets the per-copy size before it is cloned, so it
								// and every copy are bounded on their own. This happens only when
								// there is more than one iteration.
								if (NextChild.Attributes["iterationSize"] == null)
									NextChild.Attributes.Append(NextChild.OwnerDocument.CreateAttribute("iterationSize"));
								NextChild.Attributes["iterationSize"].Value = IterationSize.ToString();
							}

							XmlNode NodeToAdd = child.AppendChild(NextChild.CloneNode(true));

							// Every repeated child needs a desc attribute, or this line throws.
							NodeToAdd.Attributes["desc"].Value = NodeToAdd.Attributes["desc"].Value + " " + i.ToString();
						}
					}
					// Applied whenever the first child has no type, even for a single iteration,
					// so its desc reads "X 0" beside the copies' "X 1" and "X 2".
					if (child.HasChildNodes && child.ChildNodes[0].Attributes["type"] == null)
                        child.ChildNodes[0].Attributes["desc"].Value = child.ChildNodes[0].Attributes["desc"].Value + " 0";
				}

				if (child.Attributes["type"] != null
					&& child.Attributes["bytes"] != null)
				{
					// A field past the bound keeps its layout text and is not recorded in vars.
					if (CurrPos == EndPosition || RicFile.Position < EndPosition)
					{
						// bytes must be an integer. sbyte, byte and ubyte read one byte and
						// datetime reads six, whatever bytes says; an unknown type reads nothing.
						int BytesToRead = Convert.ToInt32(child.Attributes["bytes"].Value);
                        
						switch (child.Attributes["type"].Value.ToLower())
						{
							case "string":
								child.InnerText = ReadString(RicFile, BytesToRead);

                                // check whether the string is filled with 0xff bytes, in which case we want to blank it out.
                                string buff = "";
                                // buff is BytesToRead copies of char 0xFF. ReadString drops NULs
                                // and trims, so only a full run of 0xFF bytes matches.
                                int iC = 0;
                                while (iC < BytesToRead)
                                {
                                    buff = buff + (char)0xff;
                                    iC++;
                                }
                                if (child.InnerText == buff)
                                {
                                    if ("MagicCode" == child.Name)
                                    {
                                        if (child.Attributes["invalid"] == null)
                                            child.Attributes.Append(child.OwnerDocument.CreateAttribute("invalid"));
                                        child.Attributes["invalid"].Value = true.ToString();
                                        // A single space keeps the leaf past CleanNodes, which
                                        // removes leaves with empty text. The attribute value is
                                        // "True".
                                        child.InnerText = " ";
                                        vars.Set(child.Name, child.InnerText);
                                        // A MagicCode filled with 0xFF marks the whole section as
                                        // invalid, and this return skips the rest of its fields.
                                        // A sized block still ends at its declared end.
                                        if (CurrPos != EndPosition)
                                            RicFile.Seek(EndPosition, SeekOrigin.Begin);
                                        // Returning here also skips the mismatch trace at the end.
                                        return;
                                    }
								    child.InnerText="";
                                }
								break;
							case "uint":
                                // ReadUInt goes through Convert.ToUInt16, so a value above 65535
                                // throws OverflowException, which propagates out of the
                                // constructor.
                                child.InnerText = ReadUInt(RicFile, BytesToRead).ToString();
                                // The all-0xFF value for this width: 1 byte gives 255 and 2 bytes
                                // give 65535.
                                uint uintFF = 0;
                                int iCn = 0;
                                while (iCn < BytesToRead)
								{
                                    uintFF = uintFF * 256 + 255;
                                    iCn++;
								}
								if (child.InnerText == uintFF.ToString())
									child.InnerText="";
								break;
                            case "sbyte":
                                // Reinterprets the byte, so 0xFF gives -1 and is kept rather than
                                // blanked.
                                child.InnerText = ReadSByte(RicFile).ToString();
                                break;
                            case "byte":
                                child.InnerText = ReadUByte(RicFile).ToString();
                                if (child.InnerText == "255")	// blank out bad data
                                    child.InnerText = "";
                                break;
                            case "ubyte":
                                child.InnerText = ReadUByte(RicFile).ToString();
								if (child.InnerText == "255")	// blank out bad data
									child.InnerText="";
								break;
                            case "bool":
                                // Any non-zero value gives "True".
                                child.InnerText = Convert.ToBoolean(ReadUInt(RicFile, BytesToRead)).ToString();
                                break;
                            case "uint32":
								// Example: bytes 01 02 03 04 give 16909060.
								child.InnerText = ReadUInt32(RicFile, BytesToRead).ToString();
                                uint uint32FF = 0;
                                int iCnC=0;
                                while (iCnC < BytesToRead)
								{
                                    uint32FF = uint32FF * 256 + 255;
                                    iCnC++;
								}
								if (child.InnerText == uint32FF.ToString())
									child.InnerText="";
								break;
							case "hex":
                                // Example: 2 bytes 0x0A 0x3F give "0A3F". ReadUInt limits the
                                // value to what fits in two bytes.
                                child.InnerText = Convert.ToString(ReadUInt(RicFile, BytesToRead), 16).PadLeft(2*BytesToRead, '0').ToUpper();
                                string strFF = "";
                                int iCnn = 0;
                                while (iCnn < BytesToRead)
								{
                                    strFF += "FF";
                                    iCnn++;
								}
								// With bytes 0 the text is "0", which fails the length test and is
								// blanked.
								if (child.InnerText == strFF || child.InnerText.Length<2)
									child.InnerText="";
                                else if ("r01" == fileExt && "MainCode" == child.Name )
                                {
                                    // workaround for R01 MainCode interpretation:
                                    // If first char is 0,1,2,3,4,5,6,7,8,9,A then (use the letter that is at the same place in string ABCDEFHJLPU as the first nibble is in string 0123456789A)
                                    // and concatenate with the trailing char from the hex value
                                    string first = child.InnerText.Substring(0, 1);
                                    // Only the first two hex digits are used; a first digit
                                    // outside 0-9 or A keeps its hex text.
                                    string last = child.InnerText.Substring(1, 1);
                                    string st_0 = "0123456789A";
                                    string st_A = "ABCDEFHJLPU";
                                    int pos = st_0.IndexOf(first);

                                    if (pos >= 0)
                                        child.InnerText = st_A.Substring(pos, 1) + last;
                                }

								break;
							case "timespan":
                                // Example: 3 bytes 01 02 03 mean 1 h 2 min 3 s, giving "3723". A
                                // zero span leaves the layout's text in place.
                                string ttspan = ReadTimeSpan(RicFile, BytesToRead).TotalSeconds.ToString(); 
                                if (ttspan != "0")
                                {
                                    child.InnerText = ttspan;
                                }
                                break;
							case "datetime":
								DateTime tDateTime = ReadDateTime(RicFile);
                                // A year byte 0xFF gives 2065, the empty-date marker, shown blank.
                                if (tDateTime.Year == 2065)
                                    child.InnerText = "";
                                else
								    child.InnerText = tDateTime.ToString();
								break;
                            case "reserved":
                                // Skips without reading; the element keeps its layout text.
                                RicFile.Seek(BytesToRead, SeekOrigin.Current);
                                break;
							// An unknown type consumes nothing, so later fields shift unless a
							// bounded block resyncs them at its end.
							default:
								break;
						}

						// Recorded under the element name for later iterations and iterationSize
						// lookups at this level. The continue keeps a typed field from being
						// treated as a group.
						vars.Set(child.Name, child.InnerText);
						continue;
					}
				}
				
				if (child.HasChildNodes)
				{
					// Each recursion measures its own bound from the position at entry.
					if (CurrPos == EndPosition || RicFile.Position < EndPosition)
						ReadChildNodes(child, RicFile);
				}
			}	
			// Covers both overruns and underruns: the stream is moved back or forward to the
			// declared end.
			if (CurrPos != EndPosition && RicFile.Position != EndPosition) //Incorrect config file xml or misread length definition
			{
				System.Diagnostics.Trace.WriteLine("Possible incorrect AttachmentConfig.xml: RicFile.Position: " + RicFile.Position + " != EndPosition: " + EndPosition);
				RicFile.Seek(EndPosition, SeekOrigin.Begin);
			}	
		}

		/// <summary>
		/// Reads six packed-BCD bytes (year, month, day, hour, minute, second), e.g. 0x59 becomes
		/// 59. Years below 61 map to 20xx and the rest to 19xx; other fields are clamped. Bytes
		/// past the end of the file read as 0xFF, so a date that is missing shows blank.
		/// </summary>
		private DateTime ReadDateTime(FileStream InputFile)
		{
			byte[] buffer = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
			InputFile.Read(buffer, 0, 6);
			int[] bytebuffer = new int[6];
			for(int i=0;i<6;i++)
			{
				bytebuffer[i]=Convert.ToInt32(buffer[i]);
				int factor = bytebuffer[i]; 
				int remainder = bytebuffer[i]; 
				// Splits the byte into its high and low nibbles. A non-BCD byte still maps, e.g.
				// 0x1F gives 10 + 15 = 25.
				factor/=16; 
				remainder -= factor*16; 
				bytebuffer[i] = factor*10 + remainder;

				switch (i)
				{
					case 0:	// Year
						// 0xFF decodes to 165 and becomes year 2065, the empty-date marker.
						if(bytebuffer[i] < 61)
							bytebuffer[i] = bytebuffer[i] +2000;
						else
							bytebuffer[i] = bytebuffer[i] +1900;
						break;
					// All-0xFF input decodes to 165 in every field and ends as 2065-12-01
					// 23:59:59.
					case 1:	// Month
						if(bytebuffer[i] < 1)
							bytebuffer[i] = 1;
						else if(bytebuffer[i] > 12)
							bytebuffer[i] = 12;
						break;
					// Day is checked only against 31, so a day past the month's end, such as 30 in
					// February, reaches the DateTime constructor, which throws
					// ArgumentOutOfRangeException.
					case 2:	// Day
						if(bytebuffer[i] < 1)
							bytebuffer[i] = 1;
						else if(bytebuffer[i] > 31)
							bytebuffer[i] = 1;
						break;
					case 3:	// Hour
						if(bytebuffer[i] < 0)
							bytebuffer[i] = 0;
						if(bytebuffer[i] > 23)
							bytebuffer[i] = 23;
						break;
					default: //Minute and Seconds
						if(bytebuffer[i] < 0)
							bytebuffer[i] = 0;
						else if(bytebuffer[i] > 59)
							bytebuffer[i] = 59;
						break;

				}
			}

			return new DateTime(bytebuffer[0], bytebuffer[1], bytebuffer[2], bytebuffer[3], bytebuffer[4], bytebuffer[5]);
        }

        /// <summary>
        /// The layout depends on the byte count. A zero-length request throws at buffer[0].
        /// </summary>
        private TimeSpan ReadTimeSpan(FileStream InputFile, int BytesToRead)
        {
            byte[] buffer = new byte[BytesToRead];
            int numBytes = InputFile.Read(buffer, 0, BytesToRead);
        
            // When nothing was read, buffer[0] is 0 and numBytes is 0, so the default zero span
            // results.
            if (Convert.ToInt32(buffer[0]) == 255)  //No order time data
                return new TimeSpan();

            TimeSpan convertedTime;
            // The layout follows the number of bytes actually read, so a short read near the end
            // of the file picks a smaller layout. Case 6 ignores the first two bytes and case 5
            // the first; more than six bytes give a zero span.
            switch (numBytes)
            {
                case 6: // Days, Hours, Minutes, Seconds
                    convertedTime = new TimeSpan(Convert.ToInt32(buffer[2]), Convert.ToInt32(buffer[3]), Convert.ToInt32(buffer[4]), Convert.ToInt32(buffer[5]));
                    break;
                case 5: // Day phase, Hours, Minutes, Seconds
                    convertedTime = new TimeSpan(Convert.ToInt32(buffer[1]), Convert.ToInt32(buffer[2]), Convert.ToInt32(buffer[3]), Convert.ToInt32(buffer[4]));
                    break;
                case 4: // Hours, Minutes, Seconds, Milliseconds
                    convertedTime = new TimeSpan(0, Convert.ToInt32(buffer[0]), Convert.ToInt32(buffer[1]), Convert.ToInt32(buffer[2]), Convert.ToInt32(buffer[3]));
                    break;
                case 3: // Hours, Minutes, Seconds
                    convertedTime = new TimeSpan(Convert.ToInt32(buffer[0]), Convert.ToInt32(buffer[1]), Convert.ToInt32(buffer[2]));
                    break;
                case 2: // Minutes, Seconds
                    convertedTime = new TimeSpan(0, Convert.ToInt32(buffer[0]), Convert.ToInt32(buffer[1]));
                    break;
                case 1: // Seconds
                    convertedTime = new TimeSpan(0, 0, Convert.ToInt32(buffer[0]));
                    break;
                default:
                    convertedTime = new TimeSpan();
                    break;
            }

            return convertedTime;
        }
	
		private byte ReadUByte(FileStream InputFile)
		{
			// At the end of the file ReadByte gives -1, which becomes 0xFF, the no-data value.
			return unchecked((byte)InputFile.ReadByte());
		}
	
        private sbyte ReadSByte(FileStream InputFile)
        {
            return unchecked((sbyte)ReadUByte(InputFile));
        }

        /// <summary>
        /// Convert.ToUInt16 is checked, so results above 65535 throw OverflowException.
        /// </summary>
        private ushort ReadUInt(FileStream InputFile, int BytesToRead)
        {
            return Convert.ToUInt16(ReadUInt32(InputFile, BytesToRead));
        }

		/// <summary>
		/// Big-endian: each byte actually read shifts the total left one byte, so 01 02 gives 258.
		/// A short read uses only the bytes received.
		/// </summary>
		private uint ReadUInt32(FileStream InputFile, int BytesToRead)
		{
			byte[] buffer = new byte[BytesToRead];
			int numBytes = InputFile.Read(buffer, 0, BytesToRead);
			uint retvalue=0;

			for(int i=0;i<numBytes;i++)
			{
				uint nextbyte = Convert.ToUInt32(buffer[i]);
				retvalue*=256;
				retvalue+=nextbyte;
			}
			
			return retvalue;
		}
	
		/// <summary>
		/// Each byte becomes the char with the same code, NULs are dropped and the result is
		/// trimmed; nothing read returns null. Example: 'A', 0, 'B', ' ' give "AB".
		/// </summary>
		private string ReadString(FileStream InputFile, int BytesToRead)
		{
			byte[] buffer = new byte[BytesToRead];
			int numBytes = InputFile.Read(buffer, 0, BytesToRead);

			string retstring = "";

			if (numBytes<1)
				return null;
	
			for(int i=0;i<numBytes;i++)
			{
				char nextchar = Convert.ToChar(buffer[i]);
				if (nextchar != 0)
					retstring +=nextchar;
			}
			return retstring.Trim();
		}

		/// <summary>
		/// Name-value store kept as an array that grows by one for each new name; lookups are
		/// linear and case-sensitive.
		/// </summary>
		protected class Variables
		{
			public class Variable
			{
				public string Name;
				public string Value;
			}

			Variable[] variables = new Variable[0];

			public Variables()
			{

			}

			/// <summary>
			/// Returns null for a name never set.
			/// </summary>
			public string Get(string Name)
			{
				foreach(Variable v in variables)
				{
					if (v.Name == Name)
						return v.Value;
				}
				
				return null;
			}

			/// <summary>
			/// Overwrites an existing name, so repeated fields that share an element name keep only
			/// the last value read. v is null at its check, so a new name is always added, and true
			/// is returned on both paths.
			/// </summary>
			public bool Set(string Name, string Value)
			{
				Variable v=null;

				for(int i=0;i<variables.Length;i++)
				{
					if (variables[i].Name == Name)
					{
						variables[i].Value = Value;
						return true;
					}
				}	

				if(v==null)
				{
					v=new Variable();
					v.Name = Name;
					v.Value = Value;
					return Add(v);
				}
				
				return false;
			}

			private bool Add(Variable Variable_To_Set)
			{
				Variable[] vars = new Variable[variables.Length+1];

				for (int i = 0; i < variables.Length; i++)
					vars[i] = variables[i];

				vars[variables.Length] = Variable_To_Set;

				variables = vars;

				return true;
			}
		}
	}
}
