/*
 * Turns a command-line string array into a case-insensitive map of named options and numbered
 * positional values, which typed getters then read with defaults. The constructor runs Parse at
 * once. Parse consults two virtual hooks: UnAlias renames an option, and ParamHasValue decides
 * whether the option consumes the next argument. Subclasses shape parsing by overriding these
 * hooks. RenvoliaToolOptionParser uppercases and aliases names, fixes which options take a value,
 * and picks an output stream from the OUTPUT option.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Renvolia.Collections;
using Renvolia.Serialization;

namespace Renvolia.Tools
{
	public class GenericOptionsParser
	{
		private readonly string[] m_args;
		/// <summary>
		/// Option names, compared after UnAlias with case-sensitive equality, that take the
		/// following argument as their value; null means none do.
		/// </summary>
		private readonly string[] m_valuedArgs;
		private Dictionary<string, string> m_params = null;
		/// <summary>
		/// Count of positional arguments, which are stored under the keys PARAM0, PARAM1 and so on,
		/// in order.
		/// </summary>
		private int m_valueCount = 0;

		#region Public Methods...

		public GenericOptionsParser(string[] args)
			: this(args, null)
		{ }

		public GenericOptionsParser(string[] args, string[] valuedArgs)
		{
			m_args = args;
			m_valuedArgs = valuedArgs;
			// Parse calls virtual hooks here, so subclass overrides run before the subclass
			// constructor body and must not rely on fields it sets.
			Parse();
		}


		public void Parse()
		{
			// A fresh dictionary on each call, so calling Parse again discards earlier results;
			// names compare ignoring case.
			m_params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			int n = m_args.Length;
			int k = 0;
			for (int i = 0; i < n; i++)
			{
				string arg = m_args[i];

				if (arg.StartsWith("/", StringComparison.Ordinal) || arg.StartsWith("-", StringComparison.Ordinal) || arg.StartsWith("–", StringComparison.Ordinal))
				{
					// Strips one prefix character, or two for "--": "--out=x" becomes "out=x",
					// while an en dash prefix loses only itself.
					arg = arg.StartsWith("--", StringComparison.Ordinal) ? arg.Substring(2) : arg.Substring(1);

					if (arg.IndexOf('=') > 0 || arg.IndexOf(':') > 0)
					{ // on a un token xyyy=bbb
						// When both '=' and ':' occur, '=' splits, so "a:b=c" gives key a:b and
						// value c; this path skips ParamHasValue and the +/- suffix handling.
						int p = arg.IndexOf('=');
						if (p < 0) p = arg.IndexOf(':');

						string sValue = arg.Substring(p + 1);
						if (sValue.Length >= 2 && sValue[0] == '"' && sValue[sValue.Length - 1] == '"')
						{
							sValue = sValue.Substring(1, sValue.Length - 2);
						}
						string sArg = arg.Substring(0, p);
						m_params[this.UnAlias(sArg)] = sValue;
					}
					else
					{ // on a un token xyz et un evenetuel token suivant...
						arg = UnAlias(arg);
						if (ParamHasValue(arg))
						{
							// A valued option that is the last argument has no value, so it is
							// dropped and the loop ends.
							if (++i >= n) break;
							m_params[arg] = m_args[i];
						}
						else
						{
							// Suffix toggles: "-debug-" stores debug=false. UnAlias already ran on
							// the suffixed name, so in the subclass "-q-" is stored under Q, not
							// QUIET.
							if (arg.EndsWith("-", StringComparison.Ordinal) || arg.EndsWith("+", StringComparison.Ordinal))
							{
								m_params[arg.Substring(0, arg.Length - 1)] = arg.EndsWith("+", StringComparison.Ordinal) ? "true" : "false";
							}
							else
							{
								m_params[arg] = "true";
							}
						}
					}
				}
				else
				{
					m_params["PARAM"+(k++)] = arg;
				}
			}
			m_valueCount = k;
		}

		public bool ParamIsDefined(string arg)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(arg, nameof(arg));
			return m_params.ContainsKey(arg);
		}

		public int Values
		{
			get { return m_valueCount; }
		}

		public IReadOnlyDictionary<string, string> Parameters
		{
			get { return m_params.AsReadOnly(); }
		}

		#endregion

		#region Operator Overload...

		public string this[int index]
		{
			get { return GetValue(index); }
		}

		public string this[string key]
		{
			get { return GetParamAsString(key); }
		}

		#endregion

		#region Helper methods...

		public string GetValue(int index)
		{
			if (index < 0) throw new ArgumentOutOfRangeException(nameof(index), index, "index must be >= 0");
			if (index >= m_valueCount) throw new ArgumentOutOfRangeException(nameof(index), index, "index exceeds values count");
			return GetParamAsString("PARAM" + index);
		}

		public string GetParamAsString(string key, string defaultValue = null)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(key, nameof(key));
			string res;
			if (!m_params.TryGetValue(key, out res)) return defaultValue;
			return res;
		}

		public bool GetParamAsBool(string key, bool defaultValue = false)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(key, nameof(key));
			string res;
			if (!m_params.TryGetValue(key, out res)) return defaultValue;
			return StringConverters.ToBoolean(res, defaultValue);
		}

		public int GetParamAsInt(string key, int defaultValue = 0)
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(key, nameof(key));
			string res;
			if (!m_params.TryGetValue(key, out res)) return defaultValue;
			return StringConverters.ToInt32(res, defaultValue);
		}

		[Obsolete("Use GetParamAsString(string, string)")]
		public string GetSafeParam(string arg, string dflt) 
		{
			Renvolia.Diagnostics.Contracts.Contract.NotNull(arg, nameof(arg));
			string val;
			// Unlike GetParamAsString, an empty value also yields the default.
			if (!m_params.TryGetValue(arg, out val) || String.IsNullOrEmpty(val))
				return dflt;
			return val;
		}

		#endregion

		public string CommandLine 
		{
			// Joined without quoting, so an argument containing a space reads the same as two
			// arguments.
			get { return String.Join(" ", m_args); }
		}

		#region Custom processing logic...

		protected virtual string UnAlias(string arg) 
		{
			return arg;
		}

		protected virtual bool ParamHasValue(string arg)
		{
			if (m_valuedArgs == null) return false;
			for (int i = 0; i < m_valuedArgs.Length; i++)
			{
				if (m_valuedArgs[i] == arg) return true;
			}
			return false;
		}

		#endregion

	}

	public class RenvoliaToolOptionParser : GenericOptionsParser
	{

		public RenvoliaToolOptionParser(string[] args)
			: base(args)
		{ 
		}

		protected override string UnAlias(string arg)
		{
			// Uppercasing here makes every named key this subclass stores uppercase, matching the
			// constant names its properties look up.
			arg = arg.ToUpperInvariant();
			switch (arg)
			{
				case "H": return "HELP";
				case "?": return "HELP";
				case "F": return "FILE";
				case "Q": return "QUIET";
				case "V": return "VERSION";
				case "OUT": return "OUTPUT";
				case "IN": return "INPUT";

				default: return base.UnAlias(arg);
			}
		}

		protected override bool ParamHasValue(string arg)
		{
			// Replaces the valuedArgs list entirely; this subclass passes none to the base anyway.
			if (arg == "FILE" || arg == "OUTPUT" || arg == "INPUT") return true;
			return false;
		}

		public string ForcedPath
		{
			get { return GetParamAsString("FORCEPATH"); }
		}

		public string OutputFile
		{
			get { return GetParamAsString("OUTPUT"); }
		}

		public Stream GetOutputStream()
		{
			string sPath = this.OutputFile;
			// A missing OUTPUT or "-" selects standard output. Any other value creates or
			// truncates that file and opens it unshared. The stream is not kept, so the caller
			// must dispose it.
			if (String.IsNullOrEmpty(sPath) || sPath == "-")
			{ // console !
				return Console.OpenStandardOutput();
			}
			else
			{ // file
				return new FileStream(sPath, FileMode.Create, FileAccess.Write, FileShare.None);
			}
		}

		public bool ShowHelp
		{
			get { return GetParamAsBool("HELP", false); }
		}

		public bool ShowVersion
		{
			get { return GetParamAsBool("VERSION", false); }
		}

		public bool IsVerbose
		{
			get { return GetParamAsBool("VERBOSE", false); }
		}

		public bool IsQuiet
		{
			get { return GetParamAsBool("QUIET", false); }
		}

	}

}
