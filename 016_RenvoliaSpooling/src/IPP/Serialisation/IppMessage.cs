using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Renvolia.Diagnostics;
using Renvolia.Memory;
using Renvolia.Memory.Text;
using Renvolia.Spooling.IPP.IppMessages;
using Renvolia.Spooling.IPP.Models;

namespace Renvolia.Spooling.IPP.Serialisation
{
	/// <summary>
	/// The debugger shows the one-line summary from ToString instead of the member tree.
	/// </summary>
	[DebuggerDisplay("{" + nameof(ToString) + "(), nq}")]
	public sealed class IppMessage
	{

		private static readonly SiouxSink Sioux = new("IPP", "IppMessage");

		/// <summary>Creates an empty <see cref="IppMessage"/></summary>
		public IppMessage(IppMessageType type)
		{
			this.Type = type;
		}

		#region Common Readonly props
		/// <summary>Gets the type of this <see cref="IppMessage"/> (<see cref="IppMessageType.Request"/> or <see cref="IppMessageType.Response"/>)</summary>
		public IppMessageType Type { get; }
		#endregion

		#region Message Parse/Serialize props

		/// <summary>
		/// gets the ipp request version
		/// </summary>
		public ushort VersionNumber { get; set; }

		/// <summary>
		/// this should be used when <see cref="Type"/> property is <see cref="IppMessageType.Request"/>
		/// </summary>
		public uint RequestId { get; set; }

		/// <summary>
		/// not namespaced to avoid ambiguity
		/// we need this since the 0 value is used for a valid statuscode which is undefined
		/// </summary>
		public ushort StatusOrOperationId { get; set; }

		/// <summary>
		/// raw value of the charset field 
		/// </summary>
		public string Charset { get; set; }

		/// <summary>
		/// gets the operation id
		/// </summary>
		public IppOperationId OperationId
		{
			get
			{
				// OperationId and StatusCode read the same 16-bit field. Which one means anything
				// depends on Type.
				return (IppOperationId) StatusOrOperationId;
			}
		}

		/// <summary>
		/// raw value of the language code 
		/// </summary>
		public string LangCode { get; set; }

		/// <summary>
		/// gets the status code value
		/// <remarks>this is used by responses, though it can be undefined</remarks>
		/// </summary>
		public IppStatusCode StatusCode
		{
			get
			{
				return (IppStatusCode) StatusOrOperationId;
			}
		}

		/// <summary>
		/// gets all the attributes marked as OperationAttribute
		/// </summary>
		public Dictionary<AsciiString, IIppValue> OperationAttributes { get; set; }

		/// <summary>
		/// gets all the attributes defined in the unsupported section
		/// </summary>
		public Dictionary<AsciiString, IIppValue> UnsupportedAttributes { get; set; }

		/// <summary>
		/// gets all the attributes defined in the job section
		/// </summary>
		public List<Dictionary<AsciiString, IIppValue>> JobAttributes { get; set; }

		/// <summary>
		/// gets all the attributes marked as PrinterAttribute
		/// </summary>
		public Dictionary<AsciiString, IIppValue> PrinterAttributes { get; set; }
		#endregion

		/// <summary>
		/// gets or sets the constrint set corresponding to the currently parsed ipp message. this is used for correct serialize/unserialize and validation
		/// </summary>
		public IppMessageConstraint Constraints { get; set; }

		/// <summary>
		/// GetS OR SEts the data stream (freely acessible) will be served raw to device, make sure you provide size header in the IPP layer..
		/// </summary>
		public Stream SpoolData { get; set; }

		/// <summary>
		/// this method is for debugging only!!
		/// </summary>
		public string Dump()
		{
			// Dump never throws. An exception while formatting is logged as a warning, and the
			// text built so far is returned with a truncation marker.
			var sb = new StringBuilder();
			try
			{
				// Only 0x0101 and 0x0100 get dotted names. Any other value prints in decimal, so
				// 0x0200 prints "512".
				sb.AppendLine("VersionNumber : " + (
					VersionNumber switch
					{
						0x0101 => "1.1",
						0x0100 => "1.0",
						var n => n.ToString()
					}));

				sb.AppendLine($"RequestId : {this.RequestId}");
				// A Type that is neither Request nor Response prints neither line.
				if (Type == IppMessageType.Request)
					sb.AppendLine($"OperationId: {OperationId}");
				else if (Type == IppMessageType.Response)
					sb.AppendLine($"StatusCode: {StatusCode}");

				if (OperationAttributes != null)
				{
					sb.AppendLine();
					sb.AppendLine("### Operation Attributes ###");
					// Charset and LangCode are kept outside OperationAttributes, so they are
					// printed only when that dictionary is set.
					sb.AppendLine("> LangCode: " + LangCode);
					sb.AppendLine("> Charset: " + Charset);
					foreach (var op in OperationAttributes)
						sb.AppendLine($"> {op.Key}: {op.Value.Dump()}");
				}

				if (UnsupportedAttributes != null)
				{
					sb.AppendLine();
					sb.AppendLine("### Unsupported Attributes ###");
					foreach (var op in UnsupportedAttributes)
						sb.AppendLine($"> {op.Key}: {op.Value.Dump()}");
				}

				if (JobAttributes != null)
				{
					sb.AppendLine();
					for (int i = 0; i < JobAttributes.Count; i++)
					{
						sb.AppendLine($"### Job Attributes [{i}] ###");
						foreach (var op in JobAttributes[i])
							sb.AppendLine($"> {op.Key}: {op.Value.Dump()}");
					}
				}

				if (PrinterAttributes != null)
				{
					sb.AppendLine();
					sb.AppendLine("### Printer Attributes ###");
					foreach (var op in PrinterAttributes)
						sb.AppendLine($"> {op.Key}: {op.Value.Dump()}");
				}

				// Length can throw on a stream that cannot seek. The catch below turns that into a
				// truncated dump.
				if (SpoolData != null && SpoolData.Length > 0)
				{
					sb.AppendLine();
					sb.AppendLine($"### Stream data: {SpoolData.Length:N0} bytes");
				}
			}
			catch (Exception ex)
			{
				if (Sioux.IsWarning)
					Sioux.Warning("error while dumping ipp response, " + ex.Message);

				sb.AppendLine("### Truncated message ###");
				sb.AppendLine("exception caught while dumping: " + ex.Message);
			}

			return sb.ToString();
		}

		/// <summary>
		/// This function tests for the validity of an ipp message object
		/// </summary>
		public bool ValidateMessage(out string message)
		{
			// Charset and LangCode are required whatever the Type. Constraints are checked only
			// after both are present. Without Constraints, such a message is valid and message is
			// null.
			if (string.IsNullOrEmpty(this.Charset))
			{
				message = "IppRequest requires charset";
				return false;
			}

			if (string.IsNullOrEmpty(this.LangCode))
			{
				message = "IppRequest requires LangCode";
				return false;
			}

			if (this.Constraints != null)
			{
				return this.Constraints.Validate(this, out message);
			}

			message = null;
			return true;
		}

		/// <summary>
		/// Serializes this message appart from the stream data
		/// </summary>
		public void SerializeMessagePart(ref SliceWriter writer)
		{
			// A zero version counts as unset and is replaced with 1.1. This changes the message
			// itself, not just the output.
			if (this.VersionNumber == 0)
				this.VersionNumber = 0x0101;

			writer.WriteFixed16BE(this.VersionNumber);
			// This writes the raw StatusOrOperationId bits, so a response carries its status code
			// in the same slot.
			writer.WriteFixed16BE((ushort)this.OperationId);
			writer.WriteFixed32BE(this.RequestId);
			writer.WriteByte(0x01); // operation-attributes-tag

			//[1] first two attributes:
			// IppAttributesCharset + IppAttributesNaturalLanguage are mandatory and recomended respectively
			IppValue.FromValue(Charset, IppValueTags.Charset).Serialize(ref writer, IppKeywords.AsAsciiString(Renvolia.Spooling.IPP.OperationAttributes.Charset));
			IppValue.FromValue(LangCode, IppValueTags.NaturalLanguage).Serialize(ref writer, IppKeywords.AsAsciiString(Renvolia.Spooling.IPP.OperationAttributes.Language));

			if (OperationAttributes != null)
			{
				// we want first element to be IppAttributesPrinterUri
				AsciiString name = IppKeywords.AsAsciiString(Renvolia.Spooling.IPP.OperationAttributes.PrinterUri);
				if (OperationAttributes.TryGetValue(name, out var v))
					v.Serialize(ref writer, name);

				foreach (var val in OperationAttributes)
				{
					if (val.Key.Equals(name))
						continue;

					val.Value.Serialize(ref writer, val.Key);
				}
				// end operation attributes-tag
			}

			if (this.UnsupportedAttributes != null)
			{
				// The group tag is written even for an empty dictionary, which gives an empty
				// group.
				writer.WriteByte(0x05);
				foreach (var val in this.UnsupportedAttributes)
					val.Value.Serialize(ref writer, val.Key);
			}

			if (JobAttributes != null)
			{
				// Each job dictionary gets its own 0x02 tag, matching the parser, which adds one
				// dictionary per job group.
				foreach (var job in JobAttributes)
				{
					writer.WriteByte(0x02);
					foreach (var val in job)
						val.Value.Serialize(ref writer, val.Key);
				}
			}

			if (this.PrinterAttributes != null)
			{
				writer.WriteByte(0x04);
				foreach (var attr in PrinterAttributes)
					attr.Value.Serialize(ref writer, attr.Key);
			}

			// The end tag is always written, even when only charset and language were.
			writer.WriteByte(0x03);    // end-of-attributes-tag
		}

		/// <summary>
		/// This is the throwing form of TryGetFromReader, with parse errors logged.
		/// </summary>
		public static IppMessage FromReader(ref SliceReader reader, IppMessageType type)
		{
			if (!TryGetFromReader(ref reader, type, dumpParseError: true, out var msg, out var error))
				throw new InvalidOperationException(error);

			return msg;
		}

		/// <summary>
		/// msg is set even when false is returned, holding whatever was read before the error. The
		/// header is version (2 bytes), operation or status (2), and request id (4), all
		/// big-endian.
		/// </summary>
		public static bool TryGetFromReader(ref SliceReader reader, IppMessageType type, bool dumpParseError, out IppMessage msg, out string error)
		{
			msg = new IppMessage(type);
			msg.VersionNumber = reader.ReadFixed16BE();
			msg.StatusOrOperationId = reader.ReadFixed16BE();
			msg.RequestId = reader.ReadFixed32BE();

			byte tag = reader.ReadByte();
			if (tag != 0x01) // operation-attributes-tag
			{
				error = "malformed request, must contain operation attributes first..";
				return false;
			}

			//[2] first attribute must be of type Charset
			tag = reader.ReadByte();
			ushort len = reader.ReadFixed16BE();
			var name = AsciiString.FromBuffer(reader.ReadBytes(len), copy: false);
			if (IppKeywords.AsKeywordEnum<OperationAttributes>(name) != Renvolia.Spooling.IPP.OperationAttributes.Charset)
			{
				error = $"ParseError, Expecting 'charset' but got '{name}' instead.";
				return false;
			}
			// len + val
			len = reader.ReadFixed16BE();
			msg.Charset = reader.ReadBytes(len).ToStringAscii();

			//[3] second attribute must be of type Language
			tag = reader.ReadByte();
			len = reader.ReadFixed16BE();
			name = AsciiString.FromBuffer(reader.ReadBytes(len), copy: false);
			if (IppKeywords.AsKeywordEnum<OperationAttributes>(name) != Renvolia.Spooling.IPP.OperationAttributes.Language)
			{
				error = $"ParseError, Expecting 'natural-language' but got '{name}' instead.";
				return false;
			}
			// len + val
			len = reader.ReadFixed16BE();
			msg.LangCode = reader.ReadBytes(len).ToStringAscii();

			//[4] rest of the Operation attributes
			tag = reader.ReadByte();
			
			// tag holds the byte after the language value. ParseSection reads attributes until it
			// meets a group or end tag, and leaves that tag in tag.
			msg.OperationAttributes = ParseSection(dumpParseError: dumpParseError, ref reader, ref tag);

			//[5] rest of the messages, until 0x03 end tag
			while (tag > 0 && tag != 0x03)
			{
				switch (tag)
				{
					case 0x04: // printer-attributes-tag
						tag = reader.ReadByte();
						msg.PrinterAttributes = ParseSection(dumpParseError: dumpParseError, ref reader, ref tag);
						break;
					case 0x05: // unsupported-attributes-tag
						tag = reader.ReadByte();
						// A repeated printer or unsupported group replaces the dictionary read
						// earlier.
						msg.UnsupportedAttributes = ParseSection(dumpParseError: dumpParseError, ref reader, ref tag);
						break;
					case 0x02: // job-attributes-tag
						tag = reader.ReadByte();
						// Several job groups may appear, and each becomes one dictionary in order.
						msg.JobAttributes ??= [ ];
						msg.JobAttributes.Add(ParseSection(dumpParseError: dumpParseError, ref reader, ref tag));
						break;
					default:
						// unexpected group, skip its attributes
						tag = reader.ReadByte();
						ParseSection(dumpParseError: dumpParseError, ref reader, ref tag);
						break;
				}
			}

			// Bytes after the end tag are consumed and discarded. They are not stored in
			// SpoolData.
			if (reader.HasMore)
				reader.ReadToEnd(); // rest of stream of data..

			error = null;
			return true;
		}

		/// <summary>
		/// On return, tag holds the delimiter that ended the section: 0 or a group/end tag
		/// 0x01–0x05. Keys are compared ordinally.
		/// </summary>
		public static Dictionary<AsciiString, IIppValue> ParseSection(bool dumpParseError, ref SliceReader reader, ref byte tag)
		{
			var dico = new Dictionary<AsciiString, IIppValue>(AsciiString.Comparer.Ordinal);

			AsciiString name = AsciiString.Nil;
			while (tag > 0 && tag != 0x03 && tag != 0x01 &&
					tag != 0x05 && tag != 0x02 && tag != 0x04)
			{
				//[1] attribute name
				ushort len = reader.ReadFixed16BE();
				// A zero-length name adds another value to the previous attribute, so name keeps
				// the earlier one.
				if (len != 0)
				{
					//first attribute
					name = AsciiString.FromBuffer(reader.ReadBytes(len), copy: false);
				}

				// A value that cannot be parsed is left out, and is logged only when
				// dumpParseError is set. The next byte is read as the following tag.
				if (!LazyIppValue.TryParse(ref reader, (IppValueTags)tag, out var val))
				{
					if (Sioux.IsWarning && dumpParseError)
					{
						Sioux.Warning($"IPP parse error, skipping element with name {name}, unknown type is {(IppValueTags) tag} ({tag})");
					}
					tag = reader.ReadByte();
					continue;
				}

				tag = reader.ReadByte();
				//[2] attribute value
				if (!name.IsNullOrEmpty)
				{
					if (dico.TryGetValue(name, out var oldvalue))
					{
						// The first repeat wraps both values in a SetOfLazyValues, and later
						// repeats append to it. For example, "a"=1 then two unnamed values 2 and 3
						// give one set [1,2,3].
						if (oldvalue is SetOfLazyValues existingSet)
						{
							existingSet.AddValue(val);
						}
						else
						{
							// multiple attrib with the same name
							oldvalue = new SetOfLazyValues(
								new List<ILazyIppValue> { (ILazyIppValue) oldvalue, val }
							);
						}
					}
					else
					{
						oldvalue = val;
					}

					// Reassigning is needed so a newly built set replaces the single value.
					dico[name] = oldvalue;
				}
			}

			return dico;
		}

		/// <summary>
		/// summary of the message
		/// </summary>
		public override string ToString()
		{
			// Any Type other than Request is shown as a response.
			if (Type == IppMessageType.Request)
			{
				return $"IppRequest[{RequestId}](Op={OperationId}{(SpoolData != null ? $", Data={SpoolData.Length}" : null)})";
			}
			else
			{
				return $"IppResponse[{RequestId}](Status={StatusCode})";
			}
		}

	}
}
