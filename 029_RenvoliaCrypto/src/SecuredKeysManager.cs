/*
 * Loads or creates a tree of secret keys kept under the "secured-keys" configuration node. Init
 * walks the hierarchy depth-first. An existing key is read from its config node and unprotected
 * with the supplied IDataProtector. A missing key is generated, random for the root and
 * Rfc2898-derived from the root for sub-keys, then protected, written back to config and cached
 * with a new etag. Sub-keys are visited after their parent, so the root is cached before a derived
 * key needs it. GetKey and GetKeyByEtag then serve the cached keys by identifier or by etag.
 */
namespace Renvolia.Crypto
{
	using System;
	using System.Collections.Generic;
	using System.Security;
	using System.Security.Cryptography;
	using Renvolia.Configuration;
	using Renvolia.Diagnostics;
	using Renvolia.Memory;
	using Renvolia.Serialization;
	using Renvolia.Serialization.Xml;
	using Renvolia.Tools;

	public sealed class SecuredKeysManager
	{
		private ConfigNode m_securityNode { get; }

		private IDataProtector m_dataProtector { get; set; }

		/// <summary>
		/// Cache of plain key bytes with their etag, keyed by hierarchy identifier; only InitKey
		/// fills it, and each Init empties it first.
		/// </summary>
		private Dictionary<string, (Uuid128 etag, Slice key)> m_keys { get; }

		private List<SecuredKeyHierarchy> m_keysHierarchy { get; }

		/// <summary>
		/// True only when every key in the hierarchy was loaded or created during the last Init.
		/// </summary>
		public bool IsReady { get; private set; } = false;

		/// <summary>Length of the derived key generated from the <see cref="SecuredKeys.ROOT"/> key to encrypt a file.</summary>
		public int MasterKeyLength = 32;

		/// <summary>Amount of iteration during the Rfc2898 derivation process.</summary>
		public int DerivedKeyIterations = 512;

		private static readonly SiouxSink Sioux = new SiouxSink("SKM", "SecuredKeysManager");

		public SecuredKeysManager(IXmlConfigProvider configProvider)
		{
			m_securityNode = configProvider.GetConfigNode("secured-keys", true);
			m_keys = new Dictionary<string, (Uuid128 etag, Slice key)>();
			// Root must be the outer node because sub-key generation reads the cached root. The
			// root branch in InitKey is chosen by matching SecuredKeys.ROOT, so this literal has
			// to equal that constant.
			m_keysHierarchy = new List<SecuredKeyHierarchy>
			{
				new SecuredKeyHierarchy("root")
					.WithSubKey(SecuredKeys.FILE)
			};
		}

		public void Init(IDataProtector dataProtector)
		{
			m_dataProtector = dataProtector;
			m_keys.Clear();

			var ready = true;
			foreach (var keyHierarchy in m_keysHierarchy)
			{
				// &= still evaluates InitKey on every pass, so one failed key does not stop the
				// remaining ones from being loaded or created.
				ready &= this.InitKey(keyHierarchy);
			}
			this.IsReady = ready;
		}

		private bool InitKey(SecuredKeyHierarchy key)
		{
			bool ready = false;
			// get security config
			var node = m_securityNode.GetConfigNode("key[@id=" + XPathEncoder.EncodeLiteral(key.Identifier) + "]");

			// An existing node is decoded from Base64 and unprotected; when the node is absent, a
			// new key is generated and persisted instead.
			if (node.Exists)
			{
				try
				{
					//load from this node
					var etag = Uuid128.Parse(node.GetString("@etag", string.Empty));

					var protectedKey = node.InnerXml;
					var writer = new SliceWriter();
					// If unprotecting yields zero bytes, the key stays uncached and ready stays
					// false, with nothing logged.
					if (m_dataProtector.Unprotect(ref writer, Slice.FromBase64(protectedKey)) > 0)
					{
						m_keys.Add(key.Identifier, (etag, writer.ToSlice()));
						ready = true;
					}
				}
				catch (Exception e)
				{
					Sioux.Error($"Unable to load Secured Key '{key.Identifier}' from config : {e.Message}", e);
				}
			}
			else
			{
				// generate key
				try
				{
					var writer = new SliceWriter();
					var k = default(byte[]);

					var etag = Uuid128.NewUuid();

					// Root gets MasterKeyLength random non-zero bytes, for example 32. Other keys
					// use PBKDF2 over the root key bytes with salt "{id}_{etag}", so each new etag
					// gives a different derived key.
					if (key.Identifier == SecuredKeys.ROOT)
					{
						var rng = new RNGCryptoServiceProvider();
						k = new byte[this.MasterKeyLength];
						rng.GetNonZeroBytes(k);
					}
					else
					{
						//build a derived key from the root file password, unique per file.
						using (var info = new Rfc2898DeriveBytes(this.GetKey(SecuredKeys.ROOT).key.GetBytes(), Slice.FromStringUtf8($"{key.Identifier}_{etag}").Array, this.DerivedKeyIterations))
						{
							// The derived length also comes from MasterKeyLength. These settings
							// only affect newly generated keys, because existing keys are read
							// back from config.
							k = info.GetBytes(this.MasterKeyLength);
						}
					}

					// protect the master key
					m_dataProtector.Protect(ref writer, k.AsSlice());

					// The new key is stored protected, as Base64 text in a key element with id and
					// etag attributes, which the load branch reads back on a later Init.
					var xml_file = m_securityNode.CreateNode("key");
						xml_file.SetAttribute("id", key.Identifier);
						xml_file.SetAttribute("etag", etag.ToString());
						xml_file.InnerText = writer.ToSlice().ToBase64() ?? string.Empty;

					m_keys.Add(key.Identifier, (etag, k.AsSlice()));
					ready = true;

					//save config
					Config.SaveLater();
				}
				catch (Exception e)
				{
					Sioux.Error($"Unable to create the {key.Identifier} secured key : {e.Message}", e);
				}
			}

			// Sub-keys are initialized after their parent has been cached, and their results are
			// combined into this key's readiness.
			if (key.SubKeys.Count > 0)
			{
				foreach (var subkey in key.SubKeys)
				{
					ready &= this.InitKey(subkey);
				}
			}
			return ready;
		}

		/// <summary>
		/// Get the key for the specified identifier
		/// </summary>
		/// <param name="identifier"></param>
		/// <returns></returns>
		public (Uuid128 etag, Slice key) GetKey(string identifier)
		{
			// Throws SecurityException for any identifier not cached by the last Init, including a
			// key whose load failed.
			if (m_keys.ContainsKey(identifier))
			{ return m_keys[identifier]; }

			throw new SecurityException($"Key {identifier} couldn't be found");
		}

		/// <summary>
		/// Find the key associated to the eTag
		/// </summary>
		/// <param name="etag"></param>
		/// <returns></returns>
		public Slice GetKeyByEtag(Uuid128 etag)
		{
			// Linear scan over the cached keys; it returns the first key whose etag matches.
			foreach (var key in m_keys.Values)
			{
				if (key.etag == etag)
				{ return key.key; }
			}

			throw new SecurityException($"Key with etag {etag} couldn't be found");
		}
	}

	public class SecuredKeyHierarchy
	{
		public string Identifier { get; set; }
		public List<SecuredKeyHierarchy> SubKeys { get; set; }

		public SecuredKeyHierarchy() { this.SubKeys = new List<SecuredKeyHierarchy>(); }

		public SecuredKeyHierarchy(string id) : this()
		{
			this.Identifier = id;
		}
	}

	public static class SecuredKeyHierarchyExtension
	{
		/// <summary>
		/// Returns the same instance so calls can be chained; the added sub-key starts with no
		/// children of its own.
		/// </summary>
		public static SecuredKeyHierarchy WithSubKey(this SecuredKeyHierarchy hierarchy, string identifier)
		{
			hierarchy.SubKeys.Add(new SecuredKeyHierarchy(identifier));
			return hierarchy;
		}
	}
}
