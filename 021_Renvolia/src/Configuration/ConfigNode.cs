namespace Renvolia.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Xml;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using NodaTime;

	/// <summary>Wrapper around a node in the xml configuration tree</summary>
	[DebuggerNonUserCode]
	[DebuggerDisplay("{XPath,nq}")]
	public struct ConfigNode
	{
		#region Fields...

		/// <summary>Value of an Empty (uninitialized) node</summary>
		public static readonly ConfigNode Empty = default;

		/// <summary>Special value that represent the root of the configuration tree</summary>
		public static readonly ConfigNode Root = new ConfigNode(string.Empty, null);

		/// <summary>Cached instance of the XmlNode that is mapped to this ConfigNode</summary>
		private XmlNode? m_node;

		/// <summary>Path to the XmlNode that this ConfigNode is mapped to</summary>
		public readonly string XPath;

		#endregion

		/// <summary>
		/// No cache is set here, so the first access to Node resolves xpath through Config.
		/// </summary>
		internal ConfigNode(string xpath)
		{
			this.m_node = null;
			this.XPath = xpath;
		}

		/// <summary>
		/// The node is taken as the match for xpath without any check. It is used until it becomes
		/// detached from the document.
		/// </summary>
		private ConfigNode(string xpath, XmlNode? node)
		{
			this.m_node = node;
			this.XPath = xpath;
		}

		#region Properties...

		/// <summary>Texte complet du noeud et de ses enfants (ex: "&lt;name attr="texte"&gt;blah&lt;/name&gt;"</summary>
		public string? OuterXml => this.Node?.OuterXml;

		/// <summary>Texte du contenu de ce noeud, sans le noeud lui-meme</summary>
		public string? InnerXml
		{
			[DebuggerStepThrough]
			get => this.Node?.InnerXml;
			[DebuggerStepThrough]
			set => this.Node!.InnerXml = value ?? throw new ArgumentNullException(nameof(value));
		}

		/// <summary>Wrapped XmlNode</summary>
		public XmlNode? Node
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			[DebuggerStepThrough]
			get
			{
				var node = this.m_node;
				// The cached node is reused only while it is still attached to the tree. A removed
				// or replaced node loses its ParentNode, so the path is selected again. A null
				// cache always re-queries, so a node that was missing can appear later without
				// calling Update.
				return node is not null && node.OwnerDocument is not null && node.ParentNode is not null ? node : RefreshNode();
			}
		}

		/// <summary>Refresh the cache of the dynamic node</summary>
		/// <return>Refreshed node  (or null if not found)</return>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private XmlNode? RefreshNode()
		{
			// The cache is cleared before the lookup so a stale node is not left behind if the
			// path is null or the select throws. ConfigNode is a struct, so the refreshed cache
			// lives only in this copy. Calls on the static readonly Empty and Root run on
			// defensive copies and never keep it.
			this.m_node = null;
			var xpath = this.XPath ?? throw FailCannotUseEmptyNode();
			// A null result is cached, but the Node getter treats a null cache as stale, so the
			// next access queries again.
			var node = Config.SelectSingleNode(xpath);
			this.m_node = node;
			return node;
		}

		/// <summary>If true, this node is not the <see cref="Empty"/> instance</summary>
		public bool Exists
		{
			[DebuggerStepThrough]
			get => this.XPath is not null && this.Node is not null;
		}

		/// <summary>Returns true if the <see cref="Node"/> is currently cached</summary>
		public bool IsCached => this.m_node is not null;

		#endregion

		#region Helpers...

		/// <summary>Create a new instance of a <see cref="ConfigNode"/>, specifying its cache directly (!)</summary>
		[Obsolete("do not use unless you know what you are doing...")]
		public static ConfigNode FromXmlNode(XmlNode node)
		{
			Contract.NotNull(node);
			// The cached node is used as long as it stays attached. After that it is resolved
			// through the empty XPath, like Root.
			return new ConfigNode(string.Empty, node);
		}

		/// <summary>Check if the value of a sub-node is not empty (whitespaces count)</summary>
		[DebuggerStepThrough]
		public bool IsNotEmpty(string subPath)
		{
			Contract.NotNullOrEmpty(subPath);
			// An '@' prefix reads an attribute of this node. GetAttribute returns an empty string
			// for a missing attribute, so missing and empty are the same here. A value of only
			// whitespace counts as not empty.
			if (subPath[0] == '@')
			{ // attibut
				// Attribute paths need this node to exist as an element here. IsEmpty instead
				// treats a missing node as empty.
				return !string.IsNullOrEmpty((this.Node as XmlElement)!.GetAttribute(subPath.Substring(1)));
			}
			else
			{
				return !string.IsNullOrEmpty(KTL.SelectSingleNode(this.Node, subPath)?.InnerText);
			}
		}

		/// <summary>Check if the value of a sub-node is empty or does not exists (whitespaces count)</summary>
		[DebuggerStepThrough]
		public bool IsEmpty(string subPath)
		{
			Contract.NotNullOrEmpty(subPath);
			if (subPath[0] == '@')
			{ // attibut
				// A missing node, or one that is not an element, counts as empty.
				return !(this.Node is XmlElement element) || string.IsNullOrEmpty(element.GetAttribute(subPath.Substring(1)));
			}
			else
			{
				return string.IsNullOrEmpty(KTL.SelectSingleNode(this.Node, subPath)?.InnerText);
			}
		}

		/// <summary>Checks if a node exists</summary>
		/// <param name="subPath">Path to the sub-element. Use the '@' prefix for attributes (ex: "@enabled"</param>
		/// <returns>True if the element or attribute exists, otherwise False.
		/// Note: an element does exists even if it is self closing (without a closing marker) or if it is totally empty (with a closing node)</returns>
		/// <remarks>
		/// <para>This method should be prefered first, compared to GetXXX() methods returning Null, to be sure that an element does not exists</para>
		/// </remarks>
		[DebuggerStepThrough]
		public bool NodeExists(string subPath) => this.SelectSingleNode(subPath) is not null;

		#endregion

		#region Invalidation...

		/// <summary>Forces an update of this node the next time it is accessed.</summary>
		/// <remarks>This method just mark the node as stale, so that the next call to Node will trigger a refresh</remarks>
		public void Update() => this.m_node = null;

		/// <summary>
		/// Forces an update of this node the next time it is accessed, or only if we suspect it to be invalid.
		/// Should be faster than default <see cref="Update()"/> if you know that you only need to refresh with the OwnerDocument
		/// changed, because the node should have been removed
		/// </summary>
		public void Update(bool deep)
		{
			// With deep false, the cache is dropped only when it has become detached, using the
			// same test as the Node getter.
			if (deep)
			{ // clear it completely
				this.m_node = null;
			}
			else
			{ // If the node has been removed from the document without invoking Update, we may suspect that it then has no OwnerDocument
				if (this.m_node is {} node)
				{
					if (node.OwnerDocument is null || node.ParentNode is null)
					{
						this.m_node = null;
					}
				}
			}
		}

		#endregion

		#region Equality...

		/// <summary>ConfigNodes can be compared only using the paths (cannot check the XmlNode)</summary>
		[DebuggerStepThrough]
		public override bool Equals(object? obj)
		{
			// Equality uses XPath only, so two wrappers with the same path are equal even if their
			// cached nodes differ. Every FromXmlNode result has an empty XPath, so they all equal
			// Root and each other. Empty has a null XPath and equals only other null-path values.
			return obj is ConfigNode && ((ConfigNode) obj).XPath == this.XPath;
		}

		/// <summary>ConfigNodes can be compared only using the paths (cannot check the XmlNode)</summary>
		[DebuggerStepThrough]
		public static bool operator ==(ConfigNode node1, ConfigNode node2)
		{
			return node1.XPath == node2.XPath;
		}

		/// <summary>ConfigNodes can be compared only using the paths (cannot check the XmlNode)</summary>
		[DebuggerStepThrough]
		public static bool operator !=(ConfigNode node1, ConfigNode node2)
		{
			return node1.XPath != node2.XPath;
		}

		/// <summary>ConfigNodes can be compared only using the paths (cannot check the XmlNode)</summary>
		[DebuggerStepThrough]
		public override int GetHashCode()
		{
			// A null XPath hashes to 0, which keeps the hash consistent with == for Empty.
			return this.XPath?.GetHashCode() ?? 0;
		}

		#endregion

		#region XmlNode Members...

		/// <summary>Retourne la liste de tous les sous-noeuds correspondant au path spécifié</summary>
		[DebuggerStepThrough]
		public XmlNodeList SelectNodes(string subPath)
		{
			Contract.NotNullOrEmpty(subPath);
			var node = this.Node;
			// When this node is missing, the query runs against the whole document on the combined
			// path, so the result is a list, not null. On Empty, CombinePath throws.
			return node is null ? Config.SelectNodes(this.CombinePath(subPath)) : node.SelectNodes(subPath)!;
		}

		/// <summary>Retourne le sous-noeud correspondant au path spécifié</summary>
		[DebuggerStepThrough]
		public XmlNode? SelectSingleNode(string subPath)
		{
			Contract.NotNull(subPath);

			var node = this.Node;
			if (node is null) return null;

			// An empty subPath returns this node itself.
			if (subPath.Length == 0) return node; // self

			if (subPath[0] == '@')
			{ // attribut
				// Attribute lookup casts to XmlElement, so this node must be an element.
				return ((XmlElement)node).GetAttributeNode(subPath.Substring(1));
			}
			if (KTL.IsImmediateChild(subPath))
			{ // enfant immediat
				// The indexer returns the first child element with that name, without evaluating
				// an XPath.
				return node[subPath];
			}
			// xpath ou noeud de tableau
			return node.SelectSingleNode(subPath);
		}

		/// <summary>Retourne le contenu d'un noeud</summary>
		/// <param name="subPath">Path vers le noeud</param>
		/// <param name="defaultValue">Valeur retournée si le noeud ne contient rien (noeud VIDE ou inexistant)</param>
		/// <returns>value as a simple string</returns>
		[DebuggerStepThrough]
		public string? GetString(string subPath, string? defaultValue)
		{
			return Config.GetStringCore(this.Node, subPath, defaultValue);
		}

		/// <summary>Returns the content of a node</summary>
		/// <param name="subPath">Path to this node</param>
		/// <returns>value as a simple string, or null if the node does not exist or is empty</returns>
		/// <remarks>To distinguish between an empty node, or a missing node, you have to use <see cref="NodeExists"/></remarks>
		public string? GetString(string subPath) => Config.GetStringCore(this.Node, subPath, default(string?));

		/// <summary>Returns the content of a node, or a inherited alternative path</summary>
		/// <param name="subPath">Path relative to this node</param>
		/// <param name="altPath">Path to an inherited value (typically in a parent node) that will be used only is subPath is empty</param>
		/// <param name="defaultValue">Value returned if both subPath and altPath are empty</param>
		/// <returns>The value of 'subPath' if it exists, otherwise the value of 'altPath', otherwise 'defaultValue'</returns>
		/// <example><code>node.GetString("vfs/verbs", "..", "get head")</code> return the "get head" if node "vfs/verbs" does not exist or is empty!</example>
		/// <example><code>node.GetString("vfs/@verbs", "..", "get head")</code> return the "get head" if attribute "verbs" in node "vfs" does not exist or is empty!</example>
		/// <exemple><code>&lt;vfs&gt;&lt;verbs&gt;head, get&lt;/verbs&gt;&lt;/vfs&gt;</code> will return "get head" when requesting the value of "vfs/xxx"</exemple>
		/// <exemple><code>&lt;vfs>&lt;verbs&gt;head, get&lt;/verbs&gt;&lt;/vfs&gt;</code> will return "head, get" for "vfs/verbs"</exemple>
		[DebuggerStepThrough]
		public string? GetString(string subPath, string altPath, string? defaultValue)
		{
			var result = Config.GetStringCore(this.Node, subPath, default(string?));
			// altPath is passed to Config as is. It is not combined with this node's XPath. It is
			// used only when subPath yields null.
			return result ?? Config.GetString(altPath, defaultValue);
		}

		/// <summary>Retourne une valeur encryptée dans un document xml et la décrypte</summary>
		[DebuggerStepThrough]
		public string? GetEncryptedString(IXmlSecureConfigReader security, string subPath)
		{
			return security.GetEncryptedString(this.SelectSingleNode(subPath), null, null);
		}

		/// <summary>Retourne une valeur encryptée dans un document xml et la décrypte</summary>
		[DebuggerStepThrough]
		public string? GetEncryptedString(IXmlSecureConfigReader security, string subPath, string? defaultValue)
		{
			return security.GetEncryptedString(this.SelectSingleNode(subPath), defaultValue, null);
		}

		/// <summary>
		/// The loop never exits early. It always walks the full length of expectedValue, so the
		/// time it takes does not depend on where the first differing character is. The inlining
		/// and optimization flags keep the JIT from reshaping the loop. A null decrypted value is
		/// compared as an empty string, so a missing node matches only an empty expectedValue.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
		public bool MatchEncryptedString(IXmlSecureConfigReader security, string subPath, string expectedValue)
		{
			var actualValue = security.GetEncryptedString(this.SelectSingleNode(subPath), null, null) ?? string.Empty;

			var res = expectedValue.Length == actualValue.Length;
			for (int i = 0; i < expectedValue.Length; i++)
			{
				if (i >= actualValue.Length || actualValue[i] != expectedValue[i])
				{
					res = false;
				}
			}
			return res;
		}

		/// <summary>Retourne une valeur valeur Int32 d'un élément XML</summary>
		[DebuggerStepThrough]
		public int GetInt(string subPath, int defaultValue)
		{
			return Config.GetIntCore(this.Node, subPath, defaultValue);
		}

		/// <summary>Retourne une valeur valeur Int32 d'un élément XML</summary>
		[DebuggerStepThrough]
		public int? GetInt(string subPath)
		{
			return Config.GetIntCore(this.Node, subPath);
		}

		/// <summary>Retourne une valeur valeur Int64 d'un élément XML</summary>
		[DebuggerStepThrough]
		public long GetLong(string subPath, long defaultValue)
		{
			return Config.GetLongCore(this.Node, subPath, defaultValue);
		}

		/// <summary>Retourne une valeur valeur Int64 d'un élément XML</summary>
		[DebuggerStepThrough]
		public long? GetLong(string subPath)
		{
			return Config.GetLongCore(this.Node, subPath);
		}

		/// <summary>Retourne une valeur de type 'taille' (64bits) pouvant contenir des unités (KB, MB, GB, TB, PB, EB)</summary>
		[DebuggerStepThrough]
		public long GetSize(string subPath, long defaultValue)
		{
			return Config.GetSizeCore(this.SelectSingleNode(subPath), defaultValue);
		}

		/// <summary>Retourne un tuple de valeur séparées par des virgules</summary>
		/// <exemple>GetCouple("foo", "1,2") == (1, 2)</exemple>
		[DebuggerStepThrough]
		public (long, long) GetCouple(string subPath, string defaultValue)
		{
			return Config.GetCouple(this.CombinePath(subPath), defaultValue);
		}

		/// <summary>Retourne une valeur Double (64 bits) d'une élément XML</summary>
		[DebuggerStepThrough]
		public double GetDouble(string subPath, double defaultValue)
		{
			return Config.GetDoubleCore(this.Node, subPath, defaultValue);
		}

		/// <summary>Retourne une valeur Double (64 bits) d'une élément XML</summary>
		[DebuggerStepThrough]
		public double? GetDouble(string subPath)
		{
			return Config.GetDoubleCore(this.Node, subPath);
		}

		/// <summary>Retourne une valeur Decimal d'une élément XML</summary>
		[DebuggerStepThrough]
		public decimal GetDecimal(string subPath, decimal defaultValue)
		{
			return Config.GetDecimalCore(this.Node, subPath, defaultValue);
		}

		/// <summary>Retourne une valeur booléenne d'un élément XML</summary>
		[DebuggerStepThrough]
		public bool GetBoolean(string subPath, bool defaultValue)
		{
			return Config.GetBooleanCore(this.Node, subPath, defaultValue);
		}

		/// <summary>Retourne une valeur booléenne d'un élément XML</summary>
		[DebuggerStepThrough]
		public bool? GetBoolean(string subPath)
		{
			return Config.GetBooleanCore(this.Node, subPath);
		}

		/// <summary>Retourne une valeur Date d'un élément XML</summary>
		[DebuggerStepThrough]
		public DateTime GetDate(string subPath, DateTime defaultValue)
		{
			return StringConverters.ParseDateTime(Config.GetStringCore(this.Node, subPath, null), defaultValue);
		}

		/// <summary>Retourne une valeur Date d'un élément XML</summary>
		[DebuggerStepThrough]
		public DateTime? GetDate(string subPath)
		{
			var str = Config.GetStringCore(this.Node, subPath, null);
			// A value of only whitespace is treated as missing and gives null, not a parse error.
			return string.IsNullOrWhiteSpace(str) ? default(DateTime?) : StringConverters.ParseDateTime(str);
		}

		/// <summary>Retourne une valeur durée/temps d'un élément XML</summary>
		/// <param name="subPath">Path relatif vers l'élément XML contenant la valeur</param>
		/// <param name="defaultValue">Valeur retournée si l'élément n'existe pas, ou est vide</param>
		/// <exemple><example>GetDuration("foo", TimeSpan.FromMinutes(30))</example> pourra retourner 30 minutes si &lt;foo&gt; contient "30m"</exemple>
		[DebuggerStepThrough]
		public TimeSpan GetDuration(string subPath, TimeSpan defaultValue)
		{
			var node = this.SelectSingleNode(subPath);
			return Config.GetDurationCore(node) ?? defaultValue;
		}

		/// <summary>Retourne une valeur durée/temps d'un élément XML</summary>
		/// <param name="subPath">Path relatif vers l'élément XML contenant la valeur</param>
		/// <exemple><example>GetDuration("foo")</example></exemple> retourne null si l'élément n'existe pas
		/// <exemple><example>GetDuration("foo")</example> retourne TimeSpan.FromMinutes(30) si &lt;foo&gt; contient "30m"</exemple>
		[DebuggerStepThrough]
		public TimeSpan? GetDuration(string subPath)
		{
			var node = this.SelectSingleNode(subPath);
			return Config.GetDurationCore(node);
		}

		/// <summary>Retourne une valeur Date d'un élément XML</summary>
		public Instant GetDate(string subPath, Instant defaultValue)
		{
			return StringConverters.ToInstant(Config.GetStringCore(this.Node, subPath, null), defaultValue);
		}

		/// <summary>Retourne une valeur enumerée d'un élément XML (en tant que string)</summary>
		[DebuggerStepThrough]
		public TEnum GetEnum<TEnum>(string subPath, TEnum defaultValue)
			where TEnum : struct, Enum
		{
			return StringConverters.ToEnum(Config.GetStringCore(this.Node, subPath, null), defaultValue);
		}

		[DebuggerStepThrough]
		public TEnum? GetEnum<TEnum>(string subPath)
			where TEnum : struct, Enum
		{
			return StringConverters.ToEnum<TEnum>(Config.GetStringCore(this.Node, subPath, null));
		}

		/// <summary>Return the node for which we are writing a setter... Only used by SetXXX() methods</summary>
		/// <remarks>Return a non-null node, that will be created if it didn't already exist'</remarks>
		[DebuggerStepThrough]
		private XmlNode GetOrCreateSelf()
		{
			// The created node is cached in this copy only. Copies made earlier will resolve it on
			// their next access.
			return this.Node ?? (this.m_node = Config.GetOrCreateNode(this.XPath!));
		}

		/// <summary>Définit le contenu d'un élément XML</summary>
		[DebuggerStepThrough]
		public void SetString(string subPath, string? value)
		{
			var parent = this.GetOrCreateSelf();
			// An empty subPath writes into this node itself. Otherwise a full XPath select is
			// used, without the '@' or immediate-child shortcuts.
			var node = !string.IsNullOrEmpty(subPath) ? parent.SelectSingleNode(subPath) : parent;
			if (node is null)
			{
				// A missing target is created already holding the value.
				_ = KTL.CreateNodeIfMissing(parent, subPath, value)!;
			}
			else if (value is null)
			{
				// A null value empties the node's content but keeps the node, so NodeExists stays
				// true while GetString returns null.
				node.InnerXml = string.Empty;
			}
			else
			{
				// InnerText replaces all child nodes and escapes markup, so the value is stored as
				// text, not parsed as XML.
				node.InnerText = value;
			}
		}

		/// <summary>Encrypts and set the content of a XML element</summary>
		[DebuggerStepThrough]
		public void SetEncryptedString(IXmlSecureConfigReader security, string subPath, string? value, ISecretAlgorithm? algo = null)
		{
			var parent = this.GetOrCreateSelf();
			var node = !string.IsNullOrEmpty(subPath) ? parent.SelectSingleNode(subPath) : parent;
			// The node is created empty first, so the secure reader always receives a non-null
			// node.
			node ??= KTL.CreateNodeIfMissing(parent, subPath, null)!;
			security.SetEncryptedString(node, value, algo);
		}

		/// <summary>Set an XmlNode as a Int32 value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetInt(string subPath, int value)
		{
			this.SetString(subPath, StringConverters.ToString(value));
		}

		/// <summary>Set an XmlNode as a Int32 value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetInt(string subPath, int? value)
		{
			// A null value clears the content via SetString instead of writing text.
			this.SetString(subPath, value is not null ? StringConverters.ToString(value.Value) : null);
		}

		/// <summary>Set an XmlNode as a Int64 value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetLong(string subPath, long value)
		{
			this.SetString(subPath, StringConverters.ToString(value));
		}

		/// <summary>Set an XmlNode as a Int64 value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetLong(string subPath, long? value)
		{
			this.SetString(subPath, value is not null ? StringConverters.ToString(value.Value) : null);
		}

		/// <summary>Set an XmlNode as a Boolean value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetBoolean(string subPath, bool value)
		{
			// Lower-case literals are written instead of bool.ToString, which would give "True" or
			// "False".
			this.SetString(subPath, value ? "true" : "false");
		}

		/// <summary>Set an XmlNode as a Boolean value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetBoolean(string subPath, bool? value)
		{
			this.SetString(subPath, value is null ? null : value.Value ? "true" : "false");
		}

		/// <summary>Set an XmlNode as a Double value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetDouble(string subPath, double value)
		{
			// The invariant culture keeps '.' as the decimal separator. For example, 1.5 is
			// written as "1.5" even under a culture that would write "1,5".
			this.SetString(subPath, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		/// <summary>Set an XmlNode as a Double value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetDouble(string subPath, double? value)
		{
			this.SetString(subPath, value is not null ? value.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
		}

		/// <summary>Set an XmlNode as a DateTime value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetDate(string subPath, DateTime value)
		{
			// DateTime.MinValue is treated as unset and clears the content. Reading it back with
			// the nullable GetDate gives null.
			this.SetString(subPath, value == DateTime.MinValue ? null : StringConverters.ToDateTimeString(value));
		}

		/// <summary>Set an XmlNode as a DateTime? value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetDate(string subPath, DateTime? value)
		{
			this.SetString(subPath, !value.HasValue || value.Value == DateTime.MinValue ? null : StringConverters.ToDateTimeString(value.Value));
		}

		/// <summary>Set an XmlNode as a Instant value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetDate(string subPath, Instant value)
		{
			// The default Instant is treated as unset and clears the content instead of being
			// written as a date.
			this.SetString(subPath, value == default(Instant) ? null : StringConverters.ToDateTimeString(value));
		}

		/// <summary>Set an XmlNode as a Instant? value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetDate(string subPath, Instant? value)
		{
			this.SetString(subPath, !value.HasValue || value.Value == default(Instant) ? null : StringConverters.ToDateTimeString(value.Value));
		}

		/// <summary>Set an XmlNode as a ZonedDateTime value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetDate(string subPath, ZonedDateTime value)
		{
			// The default ZonedDateTime is treated as unset, like the Instant overloads.
			this.SetString(subPath, value == default(ZonedDateTime) ? null : StringConverters.ToDateTimeString(value));
		}

		/// <summary>Set an XmlNode as a ZonedDateTime? value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetDate(string subPath, ZonedDateTime? value)
		{
			this.SetString(subPath, !value.HasValue || value.Value == default(ZonedDateTime) ? null : StringConverters.ToDateTimeString(value.Value));
		}

		/// <summary>Set an XmlNode as a enum value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetEnum<TEnum>(string subPath, TEnum value) where TEnum : struct, Enum
		{
			// Enum.ToString writes the member name. A flags combination is written as a comma
			// list, and an undefined value as its number.
			this.SetString(subPath, value.ToString());
		}

		/// <summary>Set an XmlNode as a enum open value</summary>
		[DebuggerStepThrough, MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetEnum<TEnum>(string subPath, TEnum? value) where TEnum : struct, Enum
		{
			this.SetString(subPath, value?.ToString());
		}

		/// <summary>Create a new Xml node as the first child of this node</summary>
		/// <param name="name">Name of the node to create</param>
		/// <returns>The node if success, otherwise null</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public XmlNode CreateNode(string name)
		{
			// The new node is created through Config on the path, not through the cached node. On
			// Empty, this throws first.
			var parentPath = this.XPath ?? throw FailCannotUseEmptyNode();
			return Config.CreateNode(parentPath, name);
		}

		/// <summary>Create a new Xml node as the child of an existing node</summary>
		/// <param name="subPath">Path of the parent node</param>
		/// <param name="name">Name of the node to create</param>
		/// <returns>The node if success, otherwise null</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public XmlNode CreateNode(string subPath, string name)
		{
			return Config.CreateNode(this.CombinePath(subPath), name);
		}

		/// <summary>Create any missing directory in a subpath</summary>
		public XmlNode GetOrCreateNode(string subPath)
		{
			var newNode = this.SelectSingleNode(subPath);
			if (newNode is null)
			{
				// Only the missing part below this node is created. This node itself must already
				// exist.
				var node = this.Node ?? throw new InvalidOperationException($"Cannot create child node '{subPath}' because parent node '{this.XPath}' does not exists");
				newNode = KTL.CreateNodeIfMissing(node, subPath, null)!;
			}
			return newNode;
		}

		public XmlNode GetOrCreateNode(string subPath, string name)
		{
			return this.SelectSingleNode(subPath + "/" + name) ?? this.CreateNode(subPath, name);
		}

		/// <summary>Create a ConfigNode by extending the current path</summary>
		public ConfigNode GetConfigNode(string subPath)
		{
			var node = this.SelectSingleNode(subPath);
			// The wrapped node may be null. The new wrapper re-queries its path on each access
			// until the node appears.
			return new ConfigNode(this.CombinePath(subPath), node);
		}

		/// <summary>
		/// The node is not checked against the combined path. It stays cached until it is detached.
		/// </summary>
		public ConfigNode WrapConfigNodeUnsafe(string subPath, XmlNode node)
		{
			return new ConfigNode(this.CombinePath(subPath), node);
		}

		public ConfigNode WrapSubConfigNodeUnsafe(string subPath, bool createIfMissing = false)
		{
			// With createIfMissing false, the returned wrapper can hold a null node.
			var node = createIfMissing ? this.GetOrCreateNode(subPath) : this.SelectSingleNode(subPath);
			return new ConfigNode(this.CombinePath(subPath), node);
		}

		/// <summary>Always create a ConfigNode by extending the current path</summary>
		public ConfigNode GetOrCreateConfigNode(string subPath)
		{
			string path = this.CombinePath(subPath);
			// Creation goes through Config on the full path, so missing ancestors are handled
			// there, not through this node's cache.
			XmlNode node = Config.GetOrCreateNode(path);
			return new ConfigNode(path, node);
		}

		/// <summary>Retire un noeud d'un sous-arbre</summary>
		public bool RemoveNode(string subPath)
		{
			return Config.RemoveNode(this.CombinePath(subPath));
		}

		/// <summary>Retire plusieurs noeuds d'un sous-arbre</summary>
		public int RemoveNodes(string subPath)
		{
			return Config.RemoveNodes(this.CombinePath(subPath));
		}

		public XmlNode? ClearContent(string subPath, bool createIfMissing = false)
		{
			// With createIfMissing false, a missing node returns null and nothing is changed.
			var node = createIfMissing ? this.GetOrCreateNode(subPath) : this.SelectSingleNode(subPath);
			if (node is not null)
			{
				// An element keeps its own tag but loses all children and attributes. The loops
				// always remove the first item, because removing while indexing forward would skip
				// entries in the live collections.
				if (node is XmlElement element)
				{
					while (element.FirstChild is { } child) element.RemoveChild(child);
					while (element.Attributes.Count > 0) element.RemoveAttributeNode(element.Attributes[0]);
				}
				else if (node is XmlAttribute attr)
				{
					// An attribute is removed from its element entirely. The detached attribute is
					// still returned.
					attr.OwnerElement?.RemoveAttributeNode(attr);
				}
			}
			return node;
		}

		/// <summary>Replace un noeud existant par un autre au sein du document de config</summary>
		/// <exception cref="System.InvalidOperationException">Si le noeud à remplacer n'existe pas</exception>
		public XmlNode ReplaceNode(string subPath, XmlNode node)
		{
			// The node being replaced must already exist under this node. There is no create
			// fallback.
			var previousVersion = this.SelectSingleNode(subPath) ?? throw new InvalidOperationException($"Did not find previous version of node to replace at '{subPath}'");
			return Config.ReplaceNode(previousVersion, node);
		}

		/// <summary>Ajoute un enfant a ce node</summary>
		public XmlNode AppendChild(XmlNode node)
		{
			// The child is added through Config using this node's path, not the cached node.
			return Config.AppendChild(this.XPath!, node);
		}

		/// <summary>Pré-pend un enfant a ce node</summary>
		public XmlNode PrependChild(XmlNode node)
		{
			return Config.PrependChild(this.XPath!, node);
		}

		/// <summary>Ajoute un enfant a un sous-noeud de ce node</summary>
		public XmlNode AppendChild(string subPath, XmlNode node)
		{
			return Config.AppendChild(this.CombinePath(subPath), node);
		}

		/// <summary>Create a new XPath suitable to <see cref="Config.SelectSingleNode(string)"/> by combining this node's path with another one</summary>
		public string CombinePath(string subPath)
		{
			// Every path-combining member throws here when called on Empty.
			var xpath = this.XPath ?? throw FailCannotUseEmptyNode();
			return Config.CombinePath(xpath, subPath);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailCannotUseEmptyNode()
			=> ThrowHelper.InvalidOperationException("Cannot use the Empty configuration node!");

		#endregion

	}

}
