/*
 * Turns XML configuration nodes into scan destinations (mail or folder) and resolves each setting
 * as a value paired with an operator-edit flag. When a node is missing, the setting falls back to
 * a built-in default. ScanDestinationBase caches the label, type and filter it reads from its
 * node, and subclasses cache their mail or folder settings. Init clears all of these caches so
 * they are rebuilt lazily, and SetConfig rewrites the node, saves it, then calls Init. The
 * extension methods then copy a destination into a per-culture profile, translating strings that
 * begin with "$WML" through a language pack.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Renvolia.Configuration;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Globalization.Wml;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Watchdoc.Configuration;
using Renvolia.Watchdoc.HAL;
using NPOI.Util;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan
{
	/// <summary>
	/// Scan Destination
	/// </summary>
	public abstract class ScanDestinationBase : IScanDestination, IReplicableItem
	{
		/// <summary>
		/// Required identifier read from the node's id attribute; the constructor rejects a missing
		/// or empty value.
		/// </summary>
		protected readonly string m_id;
		/// <summary>
		/// Path to the live configuration node, which SetConfig selects again so it can overwrite
		/// the node's content.
		/// </summary>
		protected readonly string m_xpath;
		protected readonly ConfigNode m_config;
		/// <summary>
		/// Lazily filled caches; Init resets them to null so the next read takes values from the
		/// refreshed node.
		/// </summary>
		private string m_label;
		private DestinationType? m_type;
		private DestinationFilter m_filter;

		protected ScanDestinationBase(ScanDestinationsManager manager, string xpath)
		{
			// Throws ArgumentException if the id attribute is missing or empty, so every
			// constructed destination has a usable Id.
			Contract.NotNull(manager, nameof(manager));
			Contract.NotNull(xpath, nameof(xpath));

			this.Manager = manager;
			this.m_xpath = xpath;
			this.m_config = Config.GetConfigNode(this.m_xpath);
			this.m_id = KTL.GetAttribute(this.m_config.Node, "id", null);
			if (string.IsNullOrEmpty(this.Id))
				throw new ArgumentException("Missing @id attribute for ScanDestination node", "Node");
			KTL.CheckIsValidXmlId(this.Id, null);
		}

		protected ScanDestinationsManager Manager { get; }

		public string Id => m_id;

		/// <summary>
		/// Reads a label child element first, then a label attribute, and finally falls back to Id;
		/// the result is cached until Init.
		/// </summary>
		public string Label => m_label ?? (m_label = m_config.GetString("label", m_config.GetString("@label", Id)));

		/// <summary>
		/// Not cached; each read goes to the node again and yields 1 when no version is set.
		/// </summary>
		public int Version => m_config.GetInt("version", 1);

		/// <summary>
		/// Same lookup order as Label (element, then attribute); when neither is present the type
		/// defaults to MyMail.
		/// </summary>
		public DestinationType Type => m_type ?? (m_type = m_config.GetEnum("type", m_config.GetEnum("@type", DestinationType.MyMail))).Value;

		/// <summary>
		/// Returns null when filter/enabled is false or absent; that null is not cached, so each
		/// read checks the node again. Once a filter is built it is reused until Init.
		/// </summary>
		public DestinationFilter Filter
		{
			get
			{
				if (m_filter == null)
				{
					var enabled = this.ConfigNode.GetBoolean("filter/enabled", false);
					if (!enabled) return null;

					// Groups and Users stay null only when SelectNodes returns null; when it
					// returns an empty node list they become empty lists.
					List<(string Domain, string Name)> groups = null;
					var nl = this.ConfigNode.SelectNodes("filter/groups/group");
					if (nl != null)
					{
						groups = new List<(string Domain, string Name)>(nl.Count);
						foreach (var node in nl.AsNodes())
						{
							groups.Add((Domain: KTL.GetTag(node, "domain"), Name: KTL.GetTag(node, "name")));
						}
					}

					List<(string Domain, string Name)> users = null;
					nl = this.ConfigNode.SelectNodes("filter/users/user");
					if (nl != null)
					{
						users = new List<(string Domain, string Name)>(nl.Count);
						foreach (var node in nl.AsNodes())
						{
							users.Add((Domain: KTL.GetTag(node, "domain"), Name: KTL.GetTag(node, "name")));
						}
					}

					m_filter = new DestinationFilter
					{
						Accept = this.ConfigNode.GetBoolean("filter/accept-mode", true),
						Groups = groups,
						Users = users
					};
				}
				return m_filter;
			}
		}

		#region IReplicableItem...

		public string ItemType => "scan-destination";

		public string ItemGUID => m_config.GetString("@item-guid");

		public long ItemVersion => m_config.GetLong("@item-version", 0);

		public string ItemLocalId => this.Id;

		/// <summary>
		/// Local unless an is-global element is true.
		/// </summary>
		public bool ItemScopeIsLocal => !m_config.GetBoolean("is-global", false);

		public DateTime ItemLastModified => m_config.GetDate("@item-modified", DateTime.MinValue);

		public DateTime ItemLastModifiedUtc => m_config.GetDate("@item-modified-utc", DateTime.MinValue);

		public string ItemEtag => m_config.GetString("@item-etag");

		public string ItemOwner => m_config.GetString("@item-owner");

		/// <summary>
		/// Replicates the whole destination node, including its attributes, as an XML string.
		/// </summary>
		public string ItemGetData(out string format)
		{
			format = "xml";
			return this.ConfigNode.OuterXml;
		}

		public List<IReplicableItem> ItemGetDependencies() => null;

		#endregion

		#region ISpoolConfigObject..

		public ConfigNode ConfigNode => m_config;

		/// <summary>
		/// Clears the caches before subclasses clear theirs, so no getter keeps values from the old
		/// node.
		/// </summary>
		public void Init()
		{
			// reset local cache (will be evaluated at next request)
			this.m_label = null;
			this.m_type = null;
			this.m_filter = null;
			this.RefreshInternal();
		}

		protected abstract void RefreshInternal();

		public void Shutdown()
		{
			// NOP at the moment
		}

		public void SetConfig(string xml, long newVersion, string newOwner, DateTime lastModified, DateTime lastModifiedUtc, string etag)
		{
			Contract.NotNull(xml, nameof(xml));

			// Serialises concurrent SetConfig calls on this instance.
			lock (this)
			{
				var doc = new XmlDocument();
				doc.LoadXml(xml);

				// The incoming document must have a scan-destination root whose id matches this
				// destination; otherwise nothing is changed.
				if (doc.DocumentElement?.Name != "scan-destination")
					throw new ArgumentException($"The root node should be /scan-destination(={doc.DocumentElement?.Name})", nameof(xml));

				if (doc.DocumentElement.GetAttribute("id") != m_id) //check the id!
					throw new ArgumentException($"The xml document is not the one for ScanDestination '{m_id}' (={doc.DocumentElement.GetAttribute("id")})", nameof(xml));


				// release
				this.Shutdown();

				// backup in config
				XmlNode node = Config.SelectSingleNode(m_xpath);
				// Only the children are copied. Attributes on the incoming root other than id are
				// not applied, so an @label or @type given there does not reach the stored node.
				node.InnerXml = doc.DocumentElement.InnerXml;

				// update item-* attributes
				if (newVersion > 0) node.SetAttribute("item-version", newVersion);
				if (!string.IsNullOrEmpty(newOwner)) node.SetAttribute("item-owner", newOwner);
				if (lastModified != DateTime.MinValue) node.SetAttribute("item-modified", lastModified);
				if (lastModifiedUtc != DateTime.MinValue) node.SetAttribute("item-modified-utc", lastModifiedUtc);
				if (etag != null) node.SetAttribute("item-etag", etag);

				// save before init
				Config.Save();

				// update cache
				m_config.Update();

				// reactivate with new config
				this.Init();
			}
		}

		#endregion

		/// <summary>
		/// Resolves the child at xpath relative to node, then reads it as a default value.
		/// </summary>
		internal static DefaultValue ReadDefaultValueNode(XmlNode node, string xpath, DefaultValue defaultValueIfNotFound = null)
		{
			var systemNode = node.SelectSingleNode(xpath);
			return ReadDefaultValueNode(systemNode, defaultValueIfNotFound);
		}

		/// <summary>
		/// A missing node yields the caller's default, or a new editable Missing value when none is
		/// given. Once the node exists, the default is ignored entirely, including its CanEdit
		/// flag.
		/// </summary>
		internal static DefaultValue ReadDefaultValueNode(XmlNode node, DefaultValue defaultValueIfNotFound = null)
		{
			var dfltValue = defaultValueIfNotFound ?? DefaultValue.Missing;
			if (node == null) return dfltValue;

			// A missing value attribute is read as an empty string.
			var value = KTL.GetAttribute(node, "value", string.Empty);

			// Only the exact lowercase strings "true" and "false" become JSON booleans. For
			// example, "True" or "1" stays a JSON string.
			var valJson = value == "true" ? JsonValue.FromValue(true) : value == "false" ? JsonValue.FromValue(false) : JsonValue.FromValue(value);
			// can-edit defaults to false, so a node without it produces a read-only value.
			return new DefaultValue(valJson, KTL.GetAttributeBool(node, "can-edit", false));
		}
	}

	/// <summary>
	/// Destination that writes scans to a folder; its folder settings are built on first access and
	/// discarded by Init.
	/// </summary>
	public sealed class FolderScanDestination : ScanDestinationBase
	{
		private ScanToFolder<DefaultValue> m_folder;

		public FolderScanDestination(ScanDestinationsManager manager, string xpath) : base(manager, xpath)
		{
		}

		public ScanToFolder<DefaultValue> Folder
		{
			get
			{
#pragma warning disable 612
				if (m_folder == null)
				{
					var dflt = ConfigBuilders.ScanDestinations.DefaultFolder();
					m_folder = new ScanToFolder<DefaultValue>
					{
						WriterComponent		= ReadDefaultValueNode(ConfigNode.Node, "folder/writer", dflt.WriterComponent),
						Target				= ReadDefaultValueNode(ConfigNode.Node, "folder/target", dflt.Target),
						FileName			= ReadDefaultValueNode(ConfigNode.Node, "folder/file-name", dflt.FileName),
						Subfolder			= ReadDefaultValueNode(ConfigNode.Node, "folder/sub-folder", dflt.Subfolder),
						CreateTargetIfNotExists	= ReadDefaultValueNode(ConfigNode.Node, "folder/create-target", dflt.CreateTargetIfNotExists),
						CreateSubfolderIfNotExists	= ReadDefaultValueNode(ConfigNode.Node, "folder/create-subfolder", dflt.CreateSubfolderIfNotExists),
						FilesMaxSize		= ReadDefaultValueNode(ConfigNode.Node, "folder/files-max-size", dflt.FilesMaxSize)
					};
				}
#pragma warning restore 612
				return m_folder;
			}
		}

		protected override void RefreshInternal()
		{
			m_folder = null;
		}
	}

	public sealed class MailScanDestination : ScanDestinationBase
	{
		private ScanToMail<DefaultValue, DefaultValueList> m_mail;

		public MailScanDestination(ScanDestinationsManager manager, string xpath) : base(manager, xpath)
		{
		}

		public ScanToMail<DefaultValue, DefaultValueList> Mail
		{
			get
			{
				if (m_mail == null)
				{
#pragma warning disable 612
					// MyMail destinations take the MyMail defaults, and every other type uses the
					// general mail defaults.
					var dflt = this.Type == DestinationType.MyMail ? ConfigBuilders.ScanDestinations.DefaultMyMail() : ConfigBuilders.ScanDestinations.DefaultMail();

					m_mail = new ScanToMail<DefaultValue, DefaultValueList>
					{
						AddMeInCopy			= ReadDefaultValueNode(this.ConfigNode.Node, "mail/add-me-in-copy", dflt.AddMeInCopy),
						FromMe				= ReadDefaultValueNode(this.ConfigNode.Node, "mail/from-me", dflt.FromMe),
						MailObject			= ReadDefaultValueNode(this.ConfigNode.Node, "mail/mail-object", dflt.MailObject),
						BodyMessage			= ReadDefaultValueNode(this.ConfigNode.Node, "mail/mail-body-message", dflt.BodyMessage),
						FileName			= ReadDefaultValueNode(this.ConfigNode.Node, "mail/file-name", dflt.FileName),
						FilesMaxSize		= ReadDefaultValueNode(this.ConfigNode.Node, "mail/files-max-size", dflt.FilesMaxSize),
					};

					// A copy-mails element that exists but has no children produces an empty list,
					// not the defaults. The element's can-edit governs the list, and each child's
					// own can-edit governs its value.
					var copyMailsNode = this.ConfigNode.Node.SelectSingleNode("mail/copy-mails");
					if (copyMailsNode != null)
					{
						var canEdit = KTL.GetAttributeBool(copyMailsNode, "can-edit", false);
						var nodeList = copyMailsNode.ChildNodes;
						var copyMails = new List<DefaultValue>();
						if (nodeList.Count > 0)
						{
							foreach (XmlNode node in nodeList)
							{
								copyMails.Add(ReadDefaultValueNode(node));
							}
						}
						m_mail.CopyMails = new DefaultValueList(copyMails, canEdit);
					}
					else
					{
						// With no copy-mails element, the default list instance is used directly.
						m_mail.CopyMails = dflt.CopyMails;
					}

					// Read the same way as copy-mails: present means configured list, absent means
					// the default list.
					var toMailsNode = this.ConfigNode.Node.SelectSingleNode("mail/to-mails");
					if (toMailsNode != null)
					{
						var canEdit = KTL.GetAttributeBool(toMailsNode, "can-edit", false);
						var nodeList = toMailsNode.ChildNodes;
						var toMails = new List<DefaultValue>();
						if (nodeList.Count > 0)
						{
							foreach (XmlNode node in nodeList)
							{
								toMails.Add(ReadDefaultValueNode(node));
							}
						}
						m_mail.ToMails = new DefaultValueList(toMails, canEdit);
					}
					else
					{
						m_mail.ToMails = dflt.ToMails;
					}
#pragma warning restore 612
				}
				return m_mail;
			}
		}

		protected override void RefreshInternal()
		{
			m_mail = null;
		}
	}

	/// <summary>
	/// Restricts a destination to certain directory groups or user accounts.
	/// </summary>
	public sealed class DestinationFilter
	{
		public bool Accept { get; set; }

		/// <summary>List of groups: (Domain, GroupName)</summary>
		public List<(string Domain, string Name)> Groups { get; set; }

		/// <summary>List of users: (Domain, AccountName)</summary>
		public List<(string Domain, string Name)> Users { get; set; }

		/// <summary>
		/// Matches reads only Groups and Users, returning true at the first hit. A null token
		/// fails. When Groups is non-empty, an anonymous token returns false before Users is
		/// checked. When both lists are null or empty, the result is false.
		/// </summary>
		public bool Matches(WatchdocContext context, Renvolia.Authentication.Token token)
		{
			if (token == null)
				return false;

			if (this.Groups != null && this.Groups.Count > 0)
			{
				if (token.IsAnonymous)
				{
					return false;
				}
				foreach (var (Domain, Name) in this.Groups)
				{
					string member = Name;
					string directory = Domain;
					// An empty domain falls back to the default directory. For example, with a
					// default directory of CORP, the group (Domain "", Name "Scanners") is checked
					// as "CORP\Scanners".
					if (string.IsNullOrEmpty(directory))
						directory = context.Authentication.DefaultDirectory;

					string fqdn = directory + "\\" + member;
					if (context.Authentication.IsMemberOf(token, fqdn, Renvolia.Authentication.LoginOptions.None)) return true;
				}
			}

			if (this.Users != null && this.Users.Count > 0)
			{
				if (token.IsAnonymous)
				{
					return false;
				}
				foreach (var (Domain, Name) in this.Users)
				{
					string member = Name;
					string directory = Domain;

					if (string.IsNullOrEmpty(directory))
						directory = context.Authentication.DefaultDirectory;

					string fqdn = directory + "\\" + member;

					// Users are compared by account identity rather than by membership.
					if (context.Authentication.IsSameAccount(token, fqdn)) return true;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Pairs a list of default values with a single flag telling whether the operator may edit the
	/// list as a whole.
	/// </summary>
	public sealed class DefaultValueList
	{
		/// <summary>Default Value</summary>
		public List<DefaultValue> Values { get; set; }

		/// <summary>Operator can modify the value</summary>
		public bool CanEdit { get; set; }

		public DefaultValueList(List<DefaultValue> values, bool canEdit)
		{
			Values = values;
			CanEdit = canEdit;
		}

		public DefaultValueList() { }
	}

	/// <summary>
	/// A setting's default together with whether the operator may change it.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("Value={Value}, CanEdit={CanEdit}")]
	public sealed class DefaultValue : IEquatable<DefaultValue>
	{
		public DefaultValue(JsonValue value, bool canEdit)
		{
			Value = value;
			CanEdit = canEdit;
		}

		public DefaultValue() { }

		/// <summary>Default Value</summary>
		public JsonValue Value { get; set; }

		/// <summary>Operator can modify the value</summary>
		public bool CanEdit { get; set; }

		public override string ToString()
		{
			return !CanEdit ? $"readonly({Value:P})" : $"editable({Value:P})";
		}

		/// <summary>
		/// Two instances are equal when their CanEdit flags match and their values are equal under
		/// object.Equals, which also treats two null values as equal.
		/// </summary>
		public bool Equals(DefaultValue other)
		{
			if (other == null)
				return false;
			if (ReferenceEquals(this, other))
				return true;
			return CanEdit == other.CanEdit && Equals(Value, other.Value);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;
			return Equals(obj as DefaultValue);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Combines the value hash (0 for null) and the flag, multiplying by 397 to spread
				// the bits; unchecked lets the multiplication wrap on overflow.
				return ((Value != null ? Value.GetHashCode() : 0) * 397) ^ CanEdit.GetHashCode();
			}
		}

		/// <summary>
		/// Each access builds a new editable instance, so callers that mutate it do not affect one
		/// another.
		/// </summary>
		public static DefaultValue Missing => new DefaultValue(Renvolia.Serialization.Json.JsonNull.Missing, true);
	}

	public static class DefaultValueExtensions
	{
		/// <summary>
		/// Only JsonString values starting with "$WML" are replaced by a new translated instance.
		/// Every other value is returned as the same instance.
		/// </summary>
		public static DefaultValue AsTranslatedDefaultValue(this DefaultValue dfltValue, WmlLanguagePack wmlPack)
		{
			if (dfltValue.Value is JsonString && ((JsonString)dfltValue.Value).StartsWith("$WML"))
			{
				return new DefaultValue
				{
					CanEdit = dfltValue.CanEdit,
					Value = wmlPack.Translate(((JsonString) dfltValue.Value).ToString())
				};
			}
			return dfltValue;
		}
	}

	public sealed class ScanToMail<TValue, TList>
	{
		/// <summary>From me</summary>
		public TValue FromMe { get; set; }

		/// <summary>To mails</summary>
		public TList ToMails { get; set; }

		/// <summary>Add myself in copy</summary>
		public TValue AddMeInCopy { get; set; }

		/// <summary>Copy mails</summary>
		public TList CopyMails { get; set; }

		/// <summary>Mail object</summary>
		public TValue MailObject { get; set; }

		/// <summary>Mail message</summary>
		public TValue BodyMessage { get; set; }

		/// <summary>Attachement file name</summary>
		public TValue FileName { get; set; }

		/// <summary>Max file size per mail</summary>
		public TValue FilesMaxSize { get; set; }
	}

	public sealed class ScanToFolder<T>
	{
		/// <summary>Writer component</summary>
		public T WriterComponent { get; set; }

		/// <summary>Path to destination folder</summary>
		public T Target { get; set; }

		/// <summary>Sub-folder in destination folder</summary>
		public T Subfolder { get; set; }

		/// <summary>File name</summary>
		public T FileName { get; set; }

		/// <summary>Create destination folder if it does not exist</summary>
		public T CreateTargetIfNotExists { get; set; }

		/// <summary>Create sub-folder in destination folder if it does not exist</summary>
		public T CreateSubfolderIfNotExists { get; set; }

		/// <summary>Max file size per folder</summary>
		public T FilesMaxSize { get; set; }
	}

	/// <summary>
	/// Fields shared by profile destinations: the destination id, its label and the selected type.
	/// </summary>
	public class ScanProfileDestinationBase
	{
		public string Id { get; set; }
		public string Label { get; set; }
		public DestinationType SelectedDestinationType { get; set; }
	}

	public sealed class ScanProfileDestination : ScanProfileDestinationBase
	{
		public ScanToMail<DefaultValue, DefaultValueList> Mail { get; set; }
		public ScanToFolder<DefaultValue> Folder { get; set; }
		public DestinationFilter Filter { get; set; }

		/// <summary>
		/// Builds a new profile carrying the same Id, Label and type. Mail, Folder and Filter go
		/// through their Copy methods, which are called on each of them without a null check.
		/// </summary>
		public ScanProfileDestination Copy()
		{
			return new ScanProfileDestination
			{
				Id = Id,
				Label = Label,
				SelectedDestinationType = SelectedDestinationType,
				Mail = Mail.Copy(),
				Folder = Folder.Copy(),
				Filter = Filter.Copy()
			};
		}
	}

	/// <summary>
	/// Holds the chosen plain JSON values, with no per-setting edit flags.
	/// </summary>
	public sealed class SelectedScanProfileDestination : ScanProfileDestinationBase
	{
		public ScanToMail<JsonValue, List<JsonValue>> Mail { get; set; }
		public ScanToFolder<JsonValue> Folder { get; set; }
	}

	public static class ScanDestinationExtensions
	{
		/// <summary>
		/// Labels are always passed through the language pack. Filter is shared by reference and
		/// may be null. Mail or Folder is filled according to the concrete destination class, and
		/// both stay null for other implementations.
		/// </summary>
		public static ScanProfileDestination ToScanProfileDestination(this IScanDestination destination, string culture)
		{
			var wmlPack = WmlMessages.CurrentApplication.GetLanguagePack(culture);
			var profile = new ScanProfileDestination
			{
				Id = destination.Id,
				Label = wmlPack.Translate(destination.Label),
				Filter = destination.Filter,
				SelectedDestinationType = destination.Type
			};

			if (destination is MailScanDestination mailDestination)
			{
				profile.Mail = TranslatedIfNeeded(mailDestination.Mail, wmlPack);
			}

			if (destination is FolderScanDestination folderDestination)
			{
				profile.Folder = TranslatedIfNeeded(folderDestination.Folder, wmlPack);
			}

			return profile;
		}

		/// <summary>
		/// Always returns a new container, but only BodyMessage, FileName and MailObject go through
		/// translation. The other members, including both mail lists, are the source's instances.
		/// </summary>
		public static ScanToMail<DefaultValue, DefaultValueList> TranslatedIfNeeded(this ScanToMail<DefaultValue, DefaultValueList> scanToMail, WmlLanguagePack wmlPack)
		{
			return new ScanToMail<DefaultValue, DefaultValueList>
			{
				AddMeInCopy 	= scanToMail.AddMeInCopy,
				BodyMessage 	= scanToMail.BodyMessage.AsTranslatedDefaultValue(wmlPack),
				FileName 		= scanToMail.FileName.AsTranslatedDefaultValue(wmlPack),
				FilesMaxSize 	= scanToMail.FilesMaxSize,
				FromMe 			= scanToMail.FromMe,
				MailObject 		= scanToMail.MailObject.AsTranslatedDefaultValue(wmlPack),
				CopyMails 		= scanToMail.CopyMails,
				ToMails 		= scanToMail.ToMails
			};
		}

		/// <summary>
		/// Only FileName is translated; every other setting is passed through as the source's
		/// instance.
		/// </summary>
		public static ScanToFolder<DefaultValue> TranslatedIfNeeded(this ScanToFolder<DefaultValue> scanToFolder, WmlLanguagePack wmlPack)
		{
			return new ScanToFolder<DefaultValue>
			{
				CreateSubfolderIfNotExists 	= scanToFolder.CreateSubfolderIfNotExists,
				CreateTargetIfNotExists 	= scanToFolder.CreateTargetIfNotExists,
				FileName 					= scanToFolder.FileName.AsTranslatedDefaultValue(wmlPack),
				FilesMaxSize 				= scanToFolder.FilesMaxSize,
				Subfolder 					= scanToFolder.Subfolder,
				Target 						= scanToFolder.Target,
				WriterComponent 			= scanToFolder.WriterComponent
			};
		}
	}
}
