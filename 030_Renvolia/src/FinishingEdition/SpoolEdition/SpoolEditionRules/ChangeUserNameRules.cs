/*
 * Builds the spool-edition rules that write the requested user name and password into a spool. The
 * quoted-token rules wrap spooledition.username in double quotes and rewrite the token at their
 * fact offset. The two Xcpt rules write the name unquoted as UTF-8. The four account rules read
 * the line that starts at fact.SETSPOOLTIME and use 16 bytes of it as an AES key to encrypt the
 * user name or password through GetSharpAuthenticationCipher. They then either replace the
 * existing @PJL SET line or add a new one at fact.ENTERLANGUAGE. Each W variant reads its own fact
 * key; the account W rules also write a W-suffixed PJL variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Renvolia.ExpertSystem;
using Renvolia.Serialization.Json;
using Renvolia.FinishingEdition.SpoolEdition;
using Renvolia.HAL.FileAccess;
using System.Security.Cryptography;
using Renvolia;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
	public static class ChangeUserNameRules
	{
		public static List<SpoolEditionRule> GetRules()
		{
			return new List<SpoolEditionRule>
			{
				new SpoolEditionRule
				{
					// SetUserName, SetUserNameW, SetPcLoginId and SetPcLoginIdW run the same steps
					// and all write spooledition.username; only the fact key holding the offset
					// differs.
					Id = "SetUserName",
					Key = "SetUserName",
					Prerequisites = Prerequisite.Exists("fact.SETUSERNAME"),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						string userName = param.Get<string>("spooledition.username");
						if (string.IsNullOrEmpty(userName))
						{
							return DetectedValue.Invalid;
						}
						long? offset = param.Get<long?>("fact.SETUSERNAME");
						// Offset 0 passes; only a missing or negative offset makes the rule
						// Invalid.
						if (!offset.HasValue || offset.Value < 0L)
						{
							return DetectedValue.Invalid;
						}
						// Each end is checked separately, so bob becomes "bob" and an already
						// quoted value is left unchanged. A single quote character counts as both
						// ends.
						if (!userName.StartsWith("\"", StringComparison.Ordinal))
						{
							userName = "\"" + userName;
						}
						if (!userName.EndsWith("\"", StringComparison.Ordinal))
						{
							userName += "\"";
						}
						return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, userName));
					}
				},
				new SpoolEditionRule
				{
					Id = "SetUserNameW",
					Key = "SetUserNameW",
					Prerequisites = Prerequisite.Exists("fact.SETUSERNAMEW"),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						string userName = param.Get<string>("spooledition.username");
						if (string.IsNullOrEmpty(userName))
						{
							return DetectedValue.Invalid;
						}
						long? offset = param.Get<long?>("fact.SETUSERNAMEW");
						if (!offset.HasValue || offset.Value < 0L)
						{
							return DetectedValue.Invalid;
						}
						if (!userName.StartsWith("\"", StringComparison.Ordinal))
						{
							userName = "\"" + userName;
						}
						if (!userName.EndsWith("\"", StringComparison.Ordinal))
						{
							userName += "\"";
						}
						return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, userName));
					}
				},
				new SpoolEditionRule
				{
					Id = "SetPcLoginId",
					Key = "SetPcLoginId",
					Prerequisites = Prerequisite.Exists("fact.SETPCLOGINID"),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						string userName = param.Get<string>("spooledition.username");
						if (string.IsNullOrEmpty(userName))
						{
							return DetectedValue.Invalid;
						}
						long? offset = param.Get<long?>("fact.SETPCLOGINID");
						if (!offset.HasValue || offset.Value < 0L)
						{
							return DetectedValue.Invalid;
						}
						if (!userName.StartsWith("\"", StringComparison.Ordinal))
						{
							userName = "\"" + userName;
						}
						if (!userName.EndsWith("\"", StringComparison.Ordinal))
						{
							userName += "\"";
						}
						return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, userName));
					}
				},
				new SpoolEditionRule
				{
					Id = "SetPcLoginIdW",
					Key = "SetPcLoginIdW",
					Prerequisites = Prerequisite.Exists("fact.SETPCLOGINIDW"),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						string userName = param.Get<string>("spooledition.username");
						if (string.IsNullOrEmpty(userName))
						{
							return DetectedValue.Invalid;
						}
						long? offset = param.Get<long?>("fact.SETPCLOGINIDW");
						if (!offset.HasValue || offset.Value < 0L)
						{
							return DetectedValue.Invalid;
						}
						if (!userName.StartsWith("\"", StringComparison.Ordinal))
						{
							userName = "\"" + userName;
						}
						if (!userName.EndsWith("\"", StringComparison.Ordinal))
						{
							userName += "\"";
						}
						return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.EditTokenOnLine(spool, offset.Value, -1, userName));
					}
				},
				new SpoolEditionRule
				{
					Id = "SetAccountLogin",
					Key = "SetAccountLogin",
					Prerequisites = Prerequisite.And(new Prerequisite[]
					{
						Prerequisite.True("fact.NEEDSHARPACCOUNTLOGIN", true),
						Prerequisite.Exists("fact.SETSPOOLTIME")
					}),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						// This rule runs only when fact.NEEDSHARPACCOUNTLOGIN is true and
						// fact.SETSPOOLTIME exists. fact.SETACCOUNTLOGIN is optional and only
						// decides between replacing a line and adding one.
						string id = param.Get<string>("spooledition.username");
						if (string.IsNullOrEmpty(id))
						{
							return DetectedValue.Invalid;
						}
						long? spoolTimeStart = param.Get<long?>("fact.SETSPOOLTIME");
						// Unlike the token offsets, a spool-time offset of 0 is also rejected.
						if (spoolTimeStart == null || spoolTimeStart.Value <= 0L)
						{
							return DetectedValue.Invalid;
						}
						// Searches a window of MaxLineSize bytes from the line start, once for
						// each character in EolChars. It keeps only positive results and sorts
						// them, so there is at most one offset per end-of-line character.
						List<long> eolOffsets = (from eolChar in SpoolEditionRule.EolChars
							select spool.Search(eolChar, spoolTimeStart.Value, spoolTimeStart.Value + SpoolEditionRule.MaxLineSize) into idx
							where idx > 0L
							orderby idx
							select idx).ToList<long>();
						// When no end-of-line character is found in the window, the rule throws
						// instead of returning Invalid.
						if (eolOffsets.Count == 0)
						{
							throw new InvalidOperationException(string.Format("could not find end of line after offset {0}...", spoolTimeStart.Value));
						}
						long lineEnd = -1L;
						// Picks the last offset of the first run of adjacent hits. With hits 40,
						// 41 and 90, the loop settles on 41 because 90 is not 42. With only 40 and
						// 41, no gap is found and the fallback below also yields 41.
						for (int i = 0; i < eolOffsets.Count - 1; i++)
						{
							if (eolOffsets[i + 1] != eolOffsets[i] + 1L && lineEnd == -1L)
							{
								lineEnd = eolOffsets[i];
							}
						}
						if (lineEnd == -1L)
						{
							lineEnd = eolOffsets[eolOffsets.Count - 1];
						}
						// A lineEnd at or before the start would give an empty or negative buffer
						// size, so the rule returns Invalid instead.
						if (lineEnd <= spoolTimeStart.Value)
						{
							return DetectedValue.Invalid;
						}
						// Reads from the line start up to lineEnd, not including lineEnd itself.
						// With start 10 and lineEnd 41 that is 31 bytes, which include the byte at
						// 40 when the hits were 40 and 41.
						byte[] spoolTimeLine = new byte[lineEnd - spoolTimeStart.Value];
						spool.ReadBytes(spoolTimeLine, spoolTimeStart.Value, lineEnd - spoolTimeStart.Value, 0);
						// The line bytes are the key source. A line shorter than 18 bytes yields a
						// null cipher, which string.Format writes as empty quotes.
						string sharpAuthenticationCipher = ChangeUserNameRules.GetSharpAuthenticationCipher(id, spoolTimeLine, null);
						long? lineOffset = param.Get<long?>("fact.SETACCOUNTLOGIN");
						// When the existing account line is not known, the new line is added at
						// the fact.ENTERLANGUAGE offset through GenerateAddLine. If that offset is
						// also missing or negative, the rule is Invalid.
						if (lineOffset == null || lineOffset.Value < 0L)
						{
							lineOffset = param.Get<long?>("fact.ENTERLANGUAGE");
							if (lineOffset == null || lineOffset.Value < 0L)
							{
								return DetectedValue.Invalid;
							}
							string pjlLine = string.Format("@PJL SET ACCOUNTLOGIN=\"{0}\"", sharpAuthenticationCipher);
							return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.GenerateAddLine(spool, lineOffset.Value, pjlLine));
						}
						else
						{
							string pjlLine = string.Format("@PJL SET ACCOUNTLOGIN=\"{0}\"", sharpAuthenticationCipher);
							return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.GenerateReplaceLine(spool, lineOffset.Value, pjlLine));
						}
					}
				},
				new SpoolEditionRule
				{
					Id = "SetAccountLoginW",
					Key = "SetAccountLoginW",
					Prerequisites = Prerequisite.And(new Prerequisite[]
					{
						Prerequisite.True("fact.NEEDSHARPACCOUNTLOGIN", true),
						Prerequisite.Exists("fact.SETSPOOLTIME")
					}),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						// Same steps as SetAccountLogin, but the existing line is looked up
						// through fact.SETACCOUNTLOGINW and the PJL variable is ACCOUNTLOGINW. The
						// key still comes from the fact.SETSPOOLTIME line.
						string id = param.Get<string>("spooledition.username");
						if (string.IsNullOrEmpty(id))
						{
							return DetectedValue.Invalid;
						}
						long? spoolTimeStart = param.Get<long?>("fact.SETSPOOLTIME");
						if (spoolTimeStart == null || spoolTimeStart.Value <= 0L)
						{
							return DetectedValue.Invalid;
						}
						List<long> eolOffsets = (from eolChar in SpoolEditionRule.EolChars
							select spool.Search(eolChar, spoolTimeStart.Value, spoolTimeStart.Value + SpoolEditionRule.MaxLineSize) into idx
							where idx > 0L
							orderby idx
							select idx).ToList<long>();
						if (eolOffsets.Count == 0)
						{
							throw new InvalidOperationException(string.Format("could not find end of line after offset {0}...", spoolTimeStart.Value));
						}
						long lineEnd = -1L;
						for (int i = 0; i < eolOffsets.Count - 1; i++)
						{
							if (eolOffsets[i + 1] != eolOffsets[i] + 1L && lineEnd == -1L)
							{
								lineEnd = eolOffsets[i];
							}
						}
						if (lineEnd == -1L)
						{
							lineEnd = eolOffsets[eolOffsets.Count - 1];
						}
						if (lineEnd <= spoolTimeStart.Value)
						{
							return DetectedValue.Invalid;
						}
						byte[] spoolTimeLine = new byte[lineEnd - spoolTimeStart.Value];
						spool.ReadBytes(spoolTimeLine, spoolTimeStart.Value, lineEnd - spoolTimeStart.Value, 0);
						string sharpAuthenticationCipher = ChangeUserNameRules.GetSharpAuthenticationCipher(id, spoolTimeLine, null);
						long? lineOffset = param.Get<long?>("fact.SETACCOUNTLOGINW");
						if (lineOffset == null || lineOffset.Value < 0L)
						{
							lineOffset = param.Get<long?>("fact.ENTERLANGUAGE");
							if (lineOffset == null || lineOffset.Value < 0L)
							{
								return DetectedValue.Invalid;
							}
							string pjlLine = string.Format("@PJL SET ACCOUNTLOGINW=\"{0}\"", sharpAuthenticationCipher);
							return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.GenerateAddLine(spool, lineOffset.Value, pjlLine));
						}
						else
						{
							string pjlLine = string.Format("@PJL SET ACCOUNTLOGINW=\"{0}\"", sharpAuthenticationCipher);
							return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.GenerateReplaceLine(spool, lineOffset.Value, pjlLine));
						}
					}
				},
				new SpoolEditionRule
				{
					Id = "SetAccountPassword",
					Key = "SetAccountPassword",
					Prerequisites = Prerequisite.And(new Prerequisite[]
					{
						Prerequisite.True("fact.NEEDSHARPACCOUNTLOGIN", true),
						Prerequisite.Exists("fact.SETSPOOLTIME")
					}),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						// A missing password is treated as empty rather than Invalid. An empty
						// password is still encrypted, as one block of 16 zero bytes.
						string plainText = param.Get<string>("spooledition.password") ?? string.Empty;
						long? spoolTimeStart = param.Get<long?>("fact.SETSPOOLTIME");
						if (spoolTimeStart == null || spoolTimeStart.Value <= 0L)
						{
							return DetectedValue.Invalid;
						}
						List<long> eolOffsets = (from eolChar in SpoolEditionRule.EolChars
							select spool.Search(eolChar, spoolTimeStart.Value, spoolTimeStart.Value + SpoolEditionRule.MaxLineSize) into idx
							where idx > 0L
							orderby idx
							select idx).ToList<long>();
						if (eolOffsets.Count == 0)
						{
							throw new InvalidOperationException(string.Format("could not find end of line after offset {0}...", spoolTimeStart.Value));
						}
						long lineEnd = -1L;
						for (int i = 0; i < eolOffsets.Count - 1; i++)
						{
							if (eolOffsets[i + 1] != eolOffsets[i] + 1L && lineEnd == -1L)
							{
								lineEnd = eolOffsets[i];
							}
						}
						if (lineEnd == -1L)
						{
							lineEnd = eolOffsets[eolOffsets.Count - 1];
						}
						if (lineEnd <= spoolTimeStart.Value)
						{
							return DetectedValue.Invalid;
						}
						byte[] spoolTimeLine = new byte[lineEnd - spoolTimeStart.Value];
						spool.ReadBytes(spoolTimeLine, spoolTimeStart.Value, lineEnd - spoolTimeStart.Value, 0);
						string sharpAuthenticationCipher = ChangeUserNameRules.GetSharpAuthenticationCipher(plainText, spoolTimeLine, null);
						// Unlike the login rules, the PJL line is built once, before choosing
						// between replacing and adding.
						string pjlLine = string.Format("@PJL SET ACCOUNTPASSWORD=\"{0}\"", sharpAuthenticationCipher);
						long? lineOffset = param.Get<long?>("fact.SETACCOUNTPASSWORD");
						if (lineOffset == null || lineOffset.Value < 0L)
						{
							lineOffset = param.Get<long?>("fact.ENTERLANGUAGE");
							if (lineOffset == null || lineOffset.Value < 0L)
							{
								return DetectedValue.Invalid;
							}
							return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.GenerateAddLine(spool, lineOffset.Value, pjlLine));
						}
						else
						{
							return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.GenerateReplaceLine(spool, lineOffset.Value, pjlLine));
						}
					}
				},
				new SpoolEditionRule
				{
					Id = "SetAccountPasswordW",
					Key = "SetAccountPasswordW",
					Prerequisites = Prerequisite.And(new Prerequisite[]
					{
						Prerequisite.True("fact.NEEDSHARPACCOUNTLOGIN", true),
						Prerequisite.Exists("fact.SETSPOOLTIME")
					}),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						// Mirrors SetAccountPassword, using fact.SETACCOUNTPASSWORDW for the
						// existing line and ACCOUNTPASSWORDW as the PJL variable.
						string plainText = param.Get<string>("spooledition.password") ?? string.Empty;
						long? spoolTimeStart = param.Get<long?>("fact.SETSPOOLTIME");
						if (spoolTimeStart == null || spoolTimeStart.Value <= 0L)
						{
							return DetectedValue.Invalid;
						}
						List<long> eolOffsets = (from eolChar in SpoolEditionRule.EolChars
							select spool.Search(eolChar, spoolTimeStart.Value, spoolTimeStart.Value + SpoolEditionRule.MaxLineSize) into idx
							where idx > 0L
							orderby idx
							select idx).ToList<long>();
						if (eolOffsets.Count == 0)
						{
							throw new InvalidOperationException(string.Format("could not find end of line after offset {0}...", spoolTimeStart.Value));
						}
						long lineEnd = -1L;
						for (int i = 0; i < eolOffsets.Count - 1; i++)
						{
							if (eolOffsets[i + 1] != eolOffsets[i] + 1L && lineEnd == -1L)
							{
								lineEnd = eolOffsets[i];
							}
						}
						if (lineEnd == -1L)
						{
							lineEnd = eolOffsets[eolOffsets.Count - 1];
						}
						if (lineEnd <= spoolTimeStart.Value)
						{
							return DetectedValue.Invalid;
						}
						byte[] spoolTimeLine = new byte[lineEnd - spoolTimeStart.Value];
						spool.ReadBytes(spoolTimeLine, spoolTimeStart.Value, lineEnd - spoolTimeStart.Value, 0);
						string sharpAuthenticationCipher = ChangeUserNameRules.GetSharpAuthenticationCipher(plainText, spoolTimeLine, null);
						string pjlLine = string.Format("@PJL SET ACCOUNTPASSWORDW=\"{0}\"", sharpAuthenticationCipher);
						long? lineOffset = param.Get<long?>("fact.SETACCOUNTPASSWORDW");
						if (lineOffset == null || lineOffset.Value < 0L)
						{
							lineOffset = param.Get<long?>("fact.ENTERLANGUAGE");
							if (lineOffset == null || lineOffset.Value < 0L)
							{
								return DetectedValue.Invalid;
							}
							return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.GenerateAddLine(spool, lineOffset.Value, pjlLine));
						}
						else
						{
							return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.GenerateReplaceLine(spool, lineOffset.Value, pjlLine));
						}
					}
				},
				new SpoolEditionRule
				{
					Id = "XcptJobOriginatingUserName",
					Key = "XcptJobOriginatingUserName",
					Prerequisites = Prerequisite.Exists("fact.XCPTJOB-ORIGINATING-USER-NAME"),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						// No quote wrapping here; the raw name goes to EditXcptValueOnLine with
						// UTF-8 as the encoding.
						string userName = param.Get<string>("spooledition.username");
						if (string.IsNullOrEmpty(userName))
						{
							return DetectedValue.Invalid;
						}
						long? offset = param.Get<long?>("fact.XCPTJOB-ORIGINATING-USER-NAME");
						if (!offset.HasValue || offset.Value < 0L)
						{
							return DetectedValue.Invalid;
						}
						return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.EditXcptValueOnLine(spool, offset.Value, userName, Encoding.UTF8));
					}
				},
				new SpoolEditionRule
				{
					Id = "XcptRequestingUserName",
					Key = "XcptRequestingUserName",
					Prerequisites = Prerequisite.Exists("fact.XCPTREQUESTING-USER-NAME"),
					Reliability = 1.0,
					Execution = delegate(JsonObject param, NoWriteEditableFile spool)
					{
						// Same as XcptJobOriginatingUserName, reading the offset from
						// fact.XCPTREQUESTING-USER-NAME.
						string userName = param.Get<string>("spooledition.username");
						if (string.IsNullOrEmpty(userName))
						{
							return DetectedValue.Invalid;
						}
						long? offset = param.Get<long?>("fact.XCPTREQUESTING-USER-NAME");
						if (!offset.HasValue || offset.Value < 0L)
						{
							return DetectedValue.Invalid;
						}
						return DetectedValue.MakeSureValue<SpoolEditionParams>(SpoolEditionRule.EditXcptValueOnLine(spool, offset.Value, userName, Encoding.UTF8));
					}
				}
			};
		}
		/// <summary>
		/// Encrypts plainText with AES in ECB mode with PaddingMode.None, keyed by 16 bytes of
		/// spoolTimePJLCommand, and returns the result as Base64. Every caller here passes null for
		/// encoding, so ASCII is used.
		/// </summary>
		private static string GetSharpAuthenticationCipher(string plainText, byte[] spoolTimePJLCommand, Encoding encoding = null)
		{
			// 18 bytes is the least the key slice below can take; shorter input returns null.
			if (spoolTimePJLCommand != null && spoolTimePJLCommand.Length < 18)
			{
				return null;
			}
			if (encoding == null)
			{
				encoding = Encoding.ASCII;
			}
			// Zero characters are appended until the encoded length is a multiple of 16, the AES
			// block size. A length that is already a multiple gets a full extra block: 5 bytes pad
			// to 16, and 16 bytes pad to 32.
			int paddingLength = 16 - encoding.GetBytes(plainText).Length % 16;
			for (int i = 0; i < paddingLength; i++)
			{
				plainText += Convert.ToChar(0);
			}
			// Encoded again after padding, so the buffer is the whole multiple of 16 that
			// TransformFinalBlock needs when padding is off.
			byte[] bytes = encoding.GetBytes(plainText);
			// Takes the 16 bytes that end two bytes before the end of the line. For a 30-byte line
			// that is bytes 12 to 27, which gives a 128-bit AES key.
			Slice key = spoolTimePJLCommand.AsSlice(spoolTimePJLCommand.Length - 18, 16);
			byte[] cipher = null;
			using (Aes aes = Aes.Create())
			{
				aes.Key = key.GetBytesOrEmpty();
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				using (ICryptoTransform cryptoTransform = aes.CreateEncryptor())
				{
					cipher = cryptoTransform.TransformFinalBlock(bytes, 0, bytes.Length);
				}
			}
			if (cipher == null)
			{
				return null;
			}
			// This Base64 text is what the account rules place between the quotes of their @PJL
			// SET line.
			return Convert.ToBase64String(cipher);
		}
	}
}
