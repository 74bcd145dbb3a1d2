/*
 * Classifies a string by testing an ordered list of regular-expression rules and reporting the
 * first one that matches, with that rule's pass flag, index, value and parameter. Rules come from
 * the pass and fail child elements of an XML node in document order, or are appended one at a time
 * with Add. Results can be cached per input string, and every change to the rules clears that
 * cache.
 */
namespace Renvolia.Text
{
	using System.Collections.Concurrent;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Text.RegularExpressions;
	using System.Xml;
	using Renvolia.Tools;

	public class RegexChainMatch
	{
		/// <summary>
		/// Shared result for null input, an empty rule list or no matching rule: IsMatch is false
		/// and Index is -1.
		/// </summary>
		public static readonly RegexChainMatch None = new RegexChainMatch(null, false, -1, null, null);

		public readonly bool IsMatch;
		public readonly string Input;
		public readonly int Index;
		public readonly string Value;
		public readonly string Parameter;

		public RegexChainMatch(string input, bool match, int index, string value, string parameter)
		{
			IsMatch = match;
			Input = input;
			Index = index;
			Value = value;
			Parameter = parameter;
		}
	}

	[DebuggerDisplay("Id={m_id}, Count={m_regexs.Length}")]
	public class RegexChain
	{

		private string m_id;
		/// <summary>
		/// The four arrays are parallel, index i of each describing rule i, and stay null until
		/// Load or Add runs.
		/// </summary>
		private Regex[] m_regexs;
		private bool[] m_isPass;
		private string[] m_values;
		private string[] m_params;

		private RegexOptions m_options;
		private bool m_cacheEnabled;

		private readonly ConcurrentDictionary<string, RegexChainMatch> m_cache = new ConcurrentDictionary<string, RegexChainMatch>(System.StringComparer.Ordinal);

		public RegexChain(string id, [NotNull] XmlNode node, RegexOptions options, bool cacheEnabled)
		{
			if (id == null) throw new System.ArgumentNullException(nameof(id));
			if (node == null) throw new System.ArgumentNullException(nameof(node));
			m_id = id;
			m_options = options;
			m_cacheEnabled = cacheEnabled;
			Load(node);
		}

		public RegexChain(string id, [NotNull] XmlNode node, RegexOptions options)
			: this(id, node, options, cacheEnabled: false)
		{ }

		public RegexChain(string id, [NotNull] XmlNode node)
			: this(id, node, RegexOptions.None, cacheEnabled: false)
		{ }

		/// <summary>
		/// Leaves the rule arrays null, so Find throws until Load or Add has been called.
		/// </summary>
		public RegexChain(string id)
		{
			if (id == null) throw new System.ArgumentNullException(nameof(id));
			m_id = id;
		}

		public string Id => m_id;

		public bool CacheEnabled
		{
			get => m_cacheEnabled;
			set
			{
				m_cache.Clear();
				m_cacheEnabled = value;
			}
		}

		/// <summary>
		/// Applied only when Load builds regexes; changing it does not alter regexes already built
		/// or those passed to Add.
		/// </summary>
		public RegexOptions Options
		{
			get => m_options;
			set => m_options = value;
		}

		public void Load([NotNull] XmlNode node)
		{
			if (node == null) throw new System.ArgumentNullException(nameof(node));

			Reset();

			var nl = node.SelectNodes("pass|fail");
			int n = nl.Count;
			m_regexs = new Regex[n];
			m_isPass = new bool[n];
			m_values = new string[n];
			m_params = new string[n];

			// With no pass or fail children the arrays are empty rather than null, so Find returns
			// None instead of throwing.
			if (n == 0) return;

			for (int i = 0; i < n; i++)
			{
				var child = nl[i];
				m_isPass[i] = child.Name == "pass";
				m_regexs[i] = new Regex(child.InnerText, m_options);
				m_values[i] = KTL.GetAttribute(child, "value");
				m_params[i] = KTL.GetAttribute(child, "param");
			}
		}

		/// <summary>Clear all the rules associated with this chain</summary>
		public void Reset()
		{
			m_regexs = null;
			m_isPass = null;
			m_values = null;
			m_params = null;
			m_cache.Clear();
		}

		/// <summary>Add a new filter to this chain</summary>
		public void Add(bool pass, [NotNull] Regex regex, string value, string prm)
		{
			// Grows every array by one per call, copying existing entries, so a new rule is tested
			// after all earlier ones.
			int n = m_isPass == null ? 0 : m_isPass.Length;
			if (n == 0)
			{
				m_isPass = new bool[1];
				m_regexs = new Regex[1];
				m_values = new string[1];
				m_params = new string[1];
			}
			else
			{
				System.Array.Resize(ref m_isPass, n + 1);
				System.Array.Resize(ref m_regexs, n + 1);
				System.Array.Resize(ref m_values, n + 1);
				System.Array.Resize(ref m_params, n + 1);
			}
			m_isPass[n] = pass;
			m_regexs[n] = regex;
			m_values[n] = value;
			m_params[n] = prm;
			// Cached results may no longer match the first rule that now applies.
			m_cache.Clear();
		}

		/// <summary>Test if a string matches any rules of this chain</summary>
		/// <param name="input">String to test</param>
		/// <returns>True, if the input string matches, False otherwise</returns>
		public bool IsMatch(string input)
		{
			return Find(input).IsMatch;
		}

		public RegexChainMatch Find(string input)
		{
			if (input == null) return RegexChainMatch.None;

			if (m_regexs == null) throw new System.InvalidOperationException("You must Load the RegexChain before calling IsMatch");
			if (m_regexs.Length == 0) return RegexChainMatch.None;

			RegexChainMatch m = null;
			if (m_cacheEnabled)
			{ // can we use the cache
				// A cached None also counts as a hit, since it is a non-null instance.
				if (m_cache.TryGetValue(input, out m) && m != null)
				{ // we have this string in our cache !
					return m;
				}
			}

			// test
			for (int i = 0; i < m_regexs.Length; i++)
			{
				// The first matching rule decides, pass or fail: with rules [fail "^tmp", pass
				// "."], input "tmp1" gives IsMatch false at Index 0, while "a" gives IsMatch true
				// at Index 1.
				if (m_regexs[i].IsMatch(input))
				{
					m = new RegexChainMatch(input, m_isPass[i], i, m_values[i], m_params[i]);
					break;
				}
			}

			if (m == null) m = RegexChainMatch.None;

			if (m_cacheEnabled)
			{ // add into cache
				// Each distinct input keeps an entry until the rules change or CacheEnabled is set
				// again.
				m_cache[input] = m;
			}

			return m;
		}

	}

}
