namespace Renvolia.Web.Hosting.Authentication
{
	using System.Collections;
	using System.Collections.Generic;
	using NodaTime;
	using Renvolia.Serialization.Json;

	/// <summary>Properties of an authentication session, kept in the ticket with the identity</summary>
	public class AuthenticationProperties : IEnumerable<KeyValuePair<string, JsonValue>>
	{
		private const string IssuedUtcKey = ".issued";
		private const string ExpiresUtcKey = ".expires";
		private const string IsPersistentKey = ".persistent";

		public AuthenticationProperties()
			: this(null)
		{ }

		public AuthenticationProperties(JsonObject items)
		{
			// the shared empty object is read-only, so a new one is used instead
			this.Items = items == null || ReferenceEquals(items, JsonObject.Empty) ? new JsonObject() : items;
		}

		/// <summary>Values of the properties</summary>
		public JsonObject Items { get; }

		/// <summary>Time at which the ticket was issued, if known</summary>
		public Instant? IssuedUtc
		{
			get => this.Items.Get<Instant?>(IssuedUtcKey, default(Instant?));
			set => Set(IssuedUtcKey, value);
		}

		/// <summary>Time after which the ticket is no longer accepted, if any</summary>
		public Instant? ExpiresUtc
		{
			get => this.Items.Get<Instant?>(ExpiresUtcKey, default(Instant?));
			set => Set(ExpiresUtcKey, value);
		}

		/// <summary>True if the session outlives the browser's session</summary>
		public bool IsPersistent
		{
			get => this.Items.Get<bool>(IsPersistentKey, false);
			set => this.Items[IsPersistentKey] = value;
		}

		/// <summary>Adds a property (so that the properties can be given as a collection initializer)</summary>
		public void Add(string key, string value) => this.Items.Add(key, value);

		public IEnumerator<KeyValuePair<string, JsonValue>> GetEnumerator() => this.Items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		private void Set(string key, Instant? value)
		{
			if (value == null) this.Items.Remove(key); else this.Items[key] = value.Value;
		}
	}

}
