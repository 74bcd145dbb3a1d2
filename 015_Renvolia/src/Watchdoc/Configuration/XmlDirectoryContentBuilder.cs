namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Xml;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Tools;
	using PureAttribute = System.Diagnostics.Contracts.PureAttribute;

	/// <summary>Representation in memory of a directory to import</summary>
	[DebuggerDisplay("Id={Id}, Users={MapUsers.Count}")]
	public class XmlDirectoryContentBuilder
	{

		/// <summary>Underlying XML document</summary>
		public XmlDocument Xml { get; }

		/// <summary>Node '/directory/groups'</summary>
		private XmlNode NodeGroups { get; }

		/// <summary>Node '/directory/users'</summary>
		private XmlNode NodeUsers { get; }

		/// <summary>Map of all the groups in this directory</summary>
		private Dictionary<string, GroupBuilder> MapGroups { get; } = new Dictionary<string, GroupBuilder>(StringComparer.Ordinal);

		/// <summary>Map of all the users in this directory</summary>
		private Dictionary<string, UserBuilder> MapUsers { get; } = new Dictionary<string, UserBuilder>(StringComparer.Ordinal);

		/// <summary>
		/// Creates an empty directory with the skeleton
		/// '&lt;directory&gt;&lt;groups/&gt;&lt;users/&gt;&lt;/directory&gt;', so both maps start
		/// empty. A null id is rejected.
		/// </summary>
		public XmlDirectoryContentBuilder(string id, string name)
		{
			Contract.NotNull(id, nameof(id));

			// The name falls back before the id is upper-cased, so it keeps the caller's casing:
			// id "corp" with no name gives id "CORP" and name "corp".
			name = name ?? id;
			id = id.ToUpperInvariant();

			this.Xml = new XmlDocument();

			// create the basic skeleton
			this.Xml.LoadXml(@"<directory>
	<groups/>
	<users/>
</directory>");
			KTL.SetAttribute(this.Xml.DocumentElement, "id", id);
			KTL.SetAttribute(this.Xml.DocumentElement, "name", name);

			// immediate access if to the 2 subfolders
			this.NodeGroups = this.Xml.SelectSingleNode("/directory/groups");
			// Both nodes are cached once and every add or remove goes through them. The maps and
			// the XML stay in step only while nothing else edits Xml directly.
			this.NodeUsers = this.Xml.SelectSingleNode("/directory/users");
		}

		/// <summary>
		/// Wraps the given document by reference, so later changes edit the caller's XmlDocument in
		/// place. A missing 'groups' or 'users' element is created.
		/// </summary>
		public XmlDirectoryContentBuilder(XmlDocument xml)
		{
			Contract.NotNull(xml, nameof(xml));
			Contract.NotNull(xml.DocumentElement, nameof(xml), "XML must not be empty");

			// The name comparison is case-sensitive, so a root named 'Directory' is rejected.
			if (xml.DocumentElement.Name != "directory")
			{
				throw new InvalidOperationException("Root element of XML must be 'directory'.");
			}

			this.Xml = xml;

			// '/directory/groups'
			var nodeGroups = this.Xml.DocumentElement.CreateNodeIfMissing("groups");
			this.NodeGroups = nodeGroups;
			foreach (XmlNode node in nodeGroups.SelectNodes("group"))
			{
				var id = node.GetAttribute("id");
				// A node with no id, or an empty one, stays in the XML but is not indexed, so
				// lookups and removals never see it.
				if (!string.IsNullOrEmpty(id))
				{
					// Dictionary.Add throws ArgumentException when two group nodes share an id, so
					// a document with duplicate ids cannot be loaded.
					this.MapGroups.Add(id.ToLowerInvariant(), new GroupBuilder(node));
				}
			}

			// '/directory/users'
			var nodeUsers = this.Xml.DocumentElement.CreateNodeIfMissing("users");
			this.NodeUsers = nodeUsers;
			foreach (XmlNode node in nodeUsers.SelectNodes("user"))
			{
				var id = node.GetAttribute("id");
				if (!string.IsNullOrEmpty(id))
				{
					this.MapUsers.Add(id.ToLowerInvariant(), new UserBuilder(node));
				}
			}

		}

		public static XmlDirectoryContentBuilder CreateNew(string id, string name)
		{
			return new XmlDirectoryContentBuilder(id, name);
		}

		/// <summary>
		/// Parse and file errors from XmlDocument.Load propagate to the caller unchanged.
		/// </summary>
		public static XmlDirectoryContentBuilder LoadFrom(string path)
		{
			var xml = new XmlDocument();
			xml.Load(path);

			return new XmlDirectoryContentBuilder(xml);
		}

		#region Directory...

		/// <summary>Unique identifier for this directory</summary>
		public string Id => KTL.GetAttribute(this.Xml.DocumentElement, "id", null);

		/// <summary>Friendly display name for this directory (optional)</summary>
		public string Name => KTL.GetAttribute(this.Xml.DocumentElement, "name", null);

		#endregion

		#region Groups...

		/// <summary>Return all the groups in this directory, ordered alphabetically</summary>
		/// <returns>List of groups ordered by their unique id</returns>
		public List<KeyValuePair<string, GroupBuilder>> GetGroups()
		{
			// The ordinal sort gives an order that does not depend on culture. The result is a new
			// list, so the directory can be changed while it is being iterated.
			return this.MapGroups
				.OrderBy(x => x.Key, StringComparer.Ordinal)
				.ToList();
		}

		/// <summary>Return the specified group</summary>
		/// <param name="id">Unique group id</param>
		/// <returns>The group if found, or NULL</returns>
		public GroupBuilder GetGroup(string id)
		{
			// Looks up the lower-cased id, the form AddGroup stores. A null id throws
			// NullReferenceException.
			return this.MapGroups.TryGetValue(id.ToLowerInvariant(), out var group) ? group : null;
		}

		/// <summary>Try to return the specified group</summary>
		/// <param name="id">Unique group id</param>
		/// <param name="group">If the method succeeds, will contain the group</param>
		/// <returns>True if the group was found; otherwise, false</returns>
		public bool TryGetGroup(string id, out GroupBuilder group)
		{
			return this.MapGroups.TryGetValue(id.ToLowerInvariant(), out group);
		}

		/// <summary>Add a new group to the directory</summary>
		/// <param name="id">Unique group id (only characters in ['a'..'z'], ['0'..'9'], '_', '@' and '-', min length is 2 characters)</param>
		/// <param name="name">Display name of the group</param>
		/// <param name="description">Optional description of the group</param>
		/// <returns>Builder used to track changes to the group</returns>
		public GroupBuilder AddGroup(string id, string name, string description)
		{
			// Lower-cased before validation and the duplicate check, so "Sales" and "sales" are
			// the same group.
			id = id.ToLowerInvariant();

			// might throw an exception if invalid
			KTL.CheckIsValidXmlId(id);

			// Checked before any node is created, so a rejected duplicate leaves the XML
			// untouched.
			if (this.MapGroups.ContainsKey(id))
			{
				throw new InvalidOperationException("There is already a group '" + id + "' in this directory.");
			}

			// add new node
			var node = this.NodeGroups.AddNode("group");
			node.SetAttribute("id", id);
			var group = new GroupBuilder(node);
			this.MapGroups[id] = group;

			// Name is always assigned, even when null. Description is written only when one is
			// given.
			group.Name = name;
			if (description != null) group.Description = description;

			return group;
		}

		/// <summary>Remove a group from the directory</summary>
		/// <param name="id">Unique group id</param>
		/// <returns>True if the group was removed, False if the group did not exist</returns>
		public bool RemoveGroup(string id)
		{
			id = id.ToLowerInvariant();

			if (!this.MapGroups.TryGetValue(id, out var group))
			{ // GROUP NOT FOUND
				return false;
			}

			// REMOVE GROUP
			this.NodeGroups.RemoveChild(group.Node);
			this.MapGroups.Remove(id);
			// NOT: remove from the users !

			return true;
		}

		/// <summary>
		/// Thin view over a 'group' element. Every property reads and writes the node directly, so
		/// changes show at once in Xml, GetContent and SaveTo.
		/// </summary>
		public sealed class GroupBuilder
		{
			internal XmlNode Node { get; }

			internal GroupBuilder(XmlNode node)
			{
				this.Node = node;
			}

			public override string ToString()
			{
				return this.Node.GetAttribute("id", "???");
			}

			/// <summary>Unique group id</summary>
			public string Id => this.Node.GetAttribute("id");

			/// <summary>Display name of the group</summary>
			public string Name
			{
				[Pure]
				get => this.Node.GetTag("name");
				set => this.Node.CreateNodeIfMissing("name", value);
			}

			/// <summary>Display name of the group, in a Fluent API style</summary>
			public GroupBuilder WithName(string name)
			{
				this.Name = name;
				return this;
			}

			/// <summary>Group description (optional)</summary>
			public string Description
			{
				[Pure]
				get => this.Node.GetTag("description");
				set => this.Node.CreateNodeIfMissing("description", value);
			}

			/// <summary>Group description, in a Fluent API style</summary>
			public GroupBuilder WithDescription(string name)
			{
				this.Description = name;
				return this;
			}

		}

		#endregion

		#region Users...

		/// <summary>Return all the users in this directory, ordered alphabetically</summary>
		/// <returns>List of users ordered by their unique account name</returns>
		public List<KeyValuePair<string, UserBuilder>> GetUsers()
		{
			return this.MapUsers
				.OrderBy(x => x.Key, StringComparer.Ordinal)
				.ToList();
		}

		/// <summary>Get the user witht the specified account name</summary>
		/// <param name="accountName">Unique account name (login identifier)</param>
		/// <returns>The user with the specified account name if found; otherwise, null.</returns>
		public UserBuilder GetUser(
			string accountName)
		{
			// Lower-cased to match the keys AddUser stores. A null name throws
			// NullReferenceException.
			accountName = accountName.ToLowerInvariant();
			return this.MapUsers.TryGetValue(accountName, out var user) ? user : null;
		}

		/// <summary>Try to get the user witht the specified account name</summary>
		/// <param name="accountName">Unique account name (login identifier)</param>
		/// <param name="user">User with the specified account name, or null if not found</param>
		/// <returns>True if the user was found; otherwise, false</returns>
		public bool TryGetUser(
			string accountName,
			out UserBuilder user)
		{
			accountName = accountName.ToLowerInvariant();
			return this.MapUsers.TryGetValue(accountName, out user);
		}

		/// <summary>Add a user to the directory</summary>
		/// <param name="accountName">Unique account name (login identifier)</param>
		/// <param name="displayName">Full display name of the user</param>
		/// <param name="mailAddress">Optional mail address</param>
		/// <param name="groups">Optional initial list of group ids</param>
		/// <returns>Builder used to track changes to the user</returns>
		public UserBuilder AddUser(
			string accountName,
			string? displayName = null,
			string? mailAddress = null,
			IEnumerable<string>? groups = null)
		{
			// Lower-cased before validation and the duplicate check, so "JDoe" and "jdoe" name the
			// same account.
			accountName = accountName.ToLowerInvariant();

			// might throw an exception if invalid
			KTL.CheckIsValidXmlId(accountName);

			if (this.MapUsers.ContainsKey(accountName))
			{
				throw new InvalidOperationException("There is already a user with account name '" + accountName + "' in this directory.");
			}

			// add new node
			var node = this.NodeUsers.AppendChild(this.Xml.CreateElement("user"));
			node.SetAttribute("id", accountName);
			var user = new UserBuilder(node);
			// Registered before the optional values are applied. If one of them throws, for
			// example a null entry in groups, the user stays in the directory with only the fields
			// set so far.
			this.MapUsers[accountName] = user;

			if (displayName != null) user.DisplayName = displayName;
			if (mailAddress != null) user.MailAddress = mailAddress;
			if (groups != null) user.MemberOf(groups);

			return user;
		}

		/// <summary>Delete a user of the directory</summary>
		/// <param name="accountName">Unique account name (login identifier)</param>
		/// <returns>True if the user was removed, or false if the user did not exist</returns>
		public bool RemoveUser(
			string accountName)
		{
			accountName = accountName.ToLowerInvariant();

			if (!this.MapUsers.TryGetValue(accountName, out var user))
			{
				return false;
			}

			this.NodeUsers.RemoveChild(user.Node);
			this.MapUsers.Remove(accountName);
			return true;
		}

		/// <summary>Description of a user in a directory</summary>
		[DebuggerDisplay("Id={Id}, DisplayName={DisplayName}")]
		public sealed class UserBuilder
		{
			internal XmlNode Node { get; }

			internal UserBuilder(XmlNode node)
			{
				this.Node = node;
			}

			public override string ToString()
			{
				return this.Node.GetAttribute("id", "???");
			}

			/// <summary>Unique account name (login identifier)</summary>
			public string Id => this.Node.GetAttribute("id");

			/// <summary>Full display name of the user</summary>
			public string DisplayName
			{
				[Pure] get => this.Node.GetTag("fullName");
				set => this.Node.CreateNodeIfMissing("fullName", value);
			}

			/// <summary>Full display name of the user, in a Fluent API style</summary>
			public UserBuilder WithDisplayName(string displayName)
			{
				this.DisplayName = displayName;
				return this;
			}

			/// <summary>Nickname (optional)</summary>
			public string NickName
			{
				[Pure] get => this.Node.GetTag("pseudo");
				set => this.Node.CreateNodeIfMissing("pseudo", value);
			}

			/// <summary>Nickname, in a Fluent API style (optional)</summary>
			public UserBuilder WithNickName(string nickName)
			{
				this.NickName = nickName;
				return this;
			}

			/// <summary>Given Name (ldap: 'givenName')</summary>
			public string GivenName
			{
				[Pure] get => this.Node.GetTag("givenName");
				set => this.Node.CreateNodeIfMissing("givenName", value);
			}

			/// <summary>Given Name, in a Fluent API style (ldap: 'givenName')</summary>
			public UserBuilder WithGivenName(string givenName)
			{
				this.GivenName = givenName;
				return this;
			}

			/// <summary>Family name (ldap: 'sn')</summary>
			public string FamilyName
			{
				[Pure] get => this.Node.GetTag("familyName");
				set => this.Node.CreateNodeIfMissing("familyName", value);
			}

			/// <summary>Family name, in a Fluent API style (ldap: 'sn')</summary>
			public UserBuilder WithFamilyName(string familyName)
			{
				this.FamilyName = familyName;
				return this;
			}

			/// <summary>Primary mail address (optional, can be empty or null, default: null)</summary>
			public string? MailAddress
			{
				[Pure] get => this.Node.GetTag("email");
				set => this.Node.CreateNodeIfMissing("email", value);
			}

			/// <summary>Primary mail address, in a Fluent API style</summary>
			public UserBuilder WithMailAddress(string mailAddress)
			{
				this.MailAddress = mailAddress;
				return this;
			}

			/// <summary>Account Password (optional, can be empty or null, default: null)</summary>
			public string Password
			{
				[Pure] get => this.Node.GetTag("password");
				set => this.Node.CreateNodeIfMissing("password", value);
			}

			/// <summary>Account Password, in a Fluent API style</summary>
			public UserBuilder WithPassword(string password)
			{
				this.Password = password;
				return this;
			}

			/// <summary>Access Card (optional, can be empty or null, default: null)</summary>
			public string Code
			{
				[Pure] get => this.Node.GetTag("code");
				set => this.Node.CreateNodeIfMissing("code", value);
			}

			/// <summary>Access Card (optional, can be empty or null, default: null), in a Fluent API style</summary>
			public UserBuilder WithCode(string code)
			{
				this.Code = code;
				return this;
			}

			/// <summary>Master PUK (optional, can be empty or null, default: null)</summary>
			public string PukCode
			{
				[Pure] get => this.Node.GetTag("puk");
				set => this.Node.CreateNodeIfMissing("puk", value);
			}

			/// <summary>Master PUK (optional, can be empty or null, default: null), in a Fluent API style</summary>
			public UserBuilder WithPuk(string pukCode)
			{
				this.PukCode = pukCode;
				return this;
			}

			/// <summary>PIN Code (optional, can be empty or null, default: null)</summary>
			public string PinCode
			{
				[Pure] get => this.Node.GetTag("pin");
				set => this.Node.CreateNodeIfMissing("pin", value);
			}

			/// <summary>PIN Code (optional, can be empty or null, default: null), in a Fluent API style</summary>
			public UserBuilder WithPin(string pinCode)
			{
				this.PinCode = pinCode;
				return this;
			}

			/// <summary>Home Folder url (optional, can be empty or null, default: null)</summary>
			public string HomeFolder
			{
				[Pure] get => this.Node.GetTag("homeFolder");
				set => this.Node.CreateNodeIfMissing("homeFolder", value);
			}

			/// <summary>Home Folder url (optional, can be empty or null, default: null), in a Fluent API style</summary>
			public UserBuilder WithHomeFolder(string homeFolder)
			{
				this.HomeFolder = homeFolder;
				return this;
			}

			/// <summary>Ajoute l'utilisateur au groupe spécifié, s'il n'en fait pas déjà partie</summary>
			/// <param name="group">Id du groupe</param>
			/// <exception cref="ArgumentNullException"></exception>
			/// <exception cref="ArgumentException"></exception>
			public UserBuilder MemberOf(string group)
			{
				// Null or empty ids are rejected. The id is lower-cased to match group keys but
				// not checked against the directory's groups, so a membership can name a group
				// that does not exist.
				Contract.NotNullOrEmpty(group);

				var nodeGroups = this.Node.CreateNodeIfMissing("groups");
				nodeGroups.AddNode("group", group.ToLowerInvariant());
				return this;
			}

			/// <summary>Ajoute l'utilisateur à une liste de groupes</summary>
			/// <exception cref="ArgumentNullException"></exception>
			/// <exception cref="ArgumentException"></exception>
			public UserBuilder MemberOf(params string[] groups)
			{
				// The cast selects the IEnumerable overload. Without it the call binds to this
				// params overload again and recurses.
				return MemberOf((IEnumerable<string>) groups);
			}

			/// <summary>Ajoute l'utilisateur à une liste de groupes</summary>
			/// <exception cref="ArgumentNullException"></exception>
			/// <exception cref="ArgumentException"></exception>
			public UserBuilder MemberOf(IEnumerable<string> groups)
			{
				// Only the sequence itself is checked. A null item throws NullReferenceException
				// on ToLowerInvariant, after the items before it have already been added.
				Contract.NotNull(groups);

				var nodeGroups = this.Node.CreateNodeIfMissing("groups");
				foreach (var group in groups)
				{
					nodeGroups.AddNode("group", group.ToLowerInvariant());
				}
				return this;
			}

			public string[] GetGroups()
			{
				var nodes = this.Node.SelectNodes("groups/group");
				// A user with no 'groups' element gets an empty array. Otherwise ids are returned
				// in document order.
				if (nodes.Count == 0) return [ ];
				var res = new string[nodes.Count];
				for (int i = 0; i < res.Length; i++) res[i] = nodes[i].InnerText;
				return res;
			}

		}

		#endregion

		/// <summary>Save the XML directory to disk</summary>
		/// <param name="path">Output File path</param>
		public void SaveTo(string path)
		{
			// Creates or overwrites the file as indented UTF-8. Encoding.UTF8 makes the writer
			// emit a byte-order mark.
			using (var writer = new XmlTextWriter(path, Encoding.UTF8))
			{
				writer.Formatting = Formatting.Indented;
				this.Xml.Save(writer);
			}
		}

		/// <summary>Return the content of the XML directory</summary>
		/// <returns></returns>
		public string GetContent()
		{
			// Gives the same indented form as SaveTo, but built in memory; nothing is written to
			// disk.
			var sb = new StringBuilder();
			using (var sw = new StringWriter(sb))
			using (var writer = new XmlTextWriter(sw))
			{
				writer.Formatting = Formatting.Indented;
				this.Xml.Save(writer);
			}

			return sb.ToString();
		}

	}

}
