/*
 * Wrap JSON returned by the Graph API in readonly structs whose properties read the wrapped
 * JsonObject or JsonArray on each access; nothing is parsed up front or cached. Every constructor
 * swaps a null argument for the empty object or array. A struct created with default(...) skips
 * its constructor and holds a null Json, which is why some getters use ?. and HasFailed also tests
 * for null. The list wrappers build a fresh item wrapper for each element on indexing or
 * enumeration. The response wrappers detect failure by the presence of an "error" member.
 */
namespace Renvolia.Authentication.AzureResponseModels
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Serialization.Json;

	/// <summary>Informations sur une erreur renvoyée par l'API Graph</summary>
	public readonly struct ErrorResult : IJsonPackable
	{

		private readonly JsonObject Json;

		public ErrorResult(JsonObject json)
		{
			// Substituting JsonObject.Empty lets the property getters below call Get on Json
			// without a null check.
			this.Json = json ?? JsonObject.Empty;
		}

		public JsonObject ToJson() => Json;

		public string Code => Json.Get<string>("code");
		public string Message => Json.Get<string>("message");

		/// <summary>Information supplémentaire sur l'erreur</summary>
		public InnerErrorResult? InnerError => Json.GetObject("innerError") is { } obj ? new InnerErrorResult(obj) : default(InnerErrorResult?);

		/// <summary>
		/// Returns the wrapped object itself, so packing an ErrorResult gives back exactly the JSON
		/// it was built from.
		/// </summary>
		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => Json;
	}

	/// <summary>Information complémentaire sur une erreur renvoyée par l'API Graph</summary>
	public readonly struct InnerErrorResult : IJsonPackable
	{
		private readonly JsonObject Json;

		public InnerErrorResult(JsonObject json)
		{
			// Same null substitution as ErrorResult, so reading Date or RequestId on an instance
			// built from null does not dereference null.
			this.Json = json ?? JsonObject.Empty;
		}

		public JsonObject ToJson() => Json;

		/// <summary>Date et heure de la requête</summary>
		public DateTime Date => Json.Get<DateTime>("date");
		/// <summary>Identifiant de la requête déclenchant l'erreur</summary>
		public string RequestId => Json.Get<string>("request-id");
		/// <summary>Identifiant de de la requête tel qu'il a été indiqué par le client</summary>
		[CanBeNull]
		public string ClientRequestId => Json.Get<string>("client-request-id");

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => Json;
	}

	///<summary>Modèle de récupération des informations d'un groupe dans l'API Graph</summary>
	[DebuggerDisplay("DisplayName={DisplayName}, Id={Id}")]
	public readonly struct GroupInfosResult : IJsonPackable
	{
		/// <summary>
		/// Holds one group entry, either a single group response or one element of a
		/// ListGroupsResult's "value" array.
		/// </summary>
		private readonly JsonObject Json;

		public GroupInfosResult(JsonObject json)
		{
			this.Json = json ?? JsonObject.Empty;
		}

		public JsonObject ToJson() => Json;

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => Json;

		public string Description => Json.Get<string>("description");
		public string DisplayName => Json.Get<string>("displayName");
		public string Id => Json.Get<string>("id");

		/// <summary>
		/// Json is null only for default(GroupInfosResult), because the constructor never stores
		/// null. For a constructed instance, failure means an "error" key is present:
		/// {"error":{"code":"x"}} gives true and {"id":"1"} gives false.
		/// </summary>
		public bool HasFailed() => Json == null || Json.Has("error");
		/// <summary>
		/// Yields an ErrorResult only when "error" holds an object; otherwise the nullable is
		/// empty.
		/// </summary>
		public ErrorResult? Error => Json.GetObject("error") is { } obj ? new ErrorResult(obj) : default(ErrorResult?);
	}

	///<summary>Modèle de récupération de la liste des groupes dans l'API Graph</summary>
	public readonly struct ListGroupsResult : IJsonPackable
	{
		private readonly JsonObject Json;

		public ListGroupsResult(JsonObject json)
		{
			// The group list itself sits under the "value" key of this object and is exposed
			// through Groups.
			this.Json = json ?? JsonObject.Empty;
		}

		public JsonObject ToJson() => Json;

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => Json;

		/// <summary>Informations des groupes</summary>
		public GroupsResult Groups => new GroupsResult(Json?.GetArray("value") ?? JsonArray.Empty);
		/// <summary>
		/// Same rule as GroupInfosResult.HasFailed: a null Json or an "error" key marks the
		/// response as failed.
		/// </summary>
		public bool HasFailed() => Json == null || Json.Has("error");
		public ErrorResult? Error => Json.GetObject("error") is { } obj ? new ErrorResult(obj) : default(ErrorResult?);
	}

	///<summary>Modèle de récupération de la liste des groupes dans l'API Graph</summary>
	public readonly struct GroupsResult : IReadOnlyList<GroupInfosResult>, IJsonPackable
	{
		private readonly JsonArray Json;

		public GroupsResult(JsonArray json)
		{
			this.Json = json ?? JsonArray.Empty;
		}

		public JsonArray ToJson() => Json;

		/// <summary>
		/// The ?. lets default(GroupsResult), whose Json is null, report 0 instead of throwing.
		/// </summary>
		public int Count => Json?.Count ?? 0;

		/// <summary>
		/// Builds a new GroupInfosResult around the element at index on each call, so two reads of
		/// the same index give separate wrappers over the same JsonObject.
		/// </summary>
		public GroupInfosResult this[int index] => new GroupInfosResult(Json.GetObject(index));

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => Json;

		public IEnumerator<GroupInfosResult> GetEnumerator()
		{
			// The foreach casts each array element to JsonObject, and wrappers are created lazily,
			// one per step of the enumeration.
			foreach (JsonObject obj in this.Json)
			{
				yield return new GroupInfosResult(obj);
			}
		}

		/// <summary>
		/// The non-generic enumerator simply forwards to the generic one, so both walk the array
		/// the same way.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// Groups the profile fields that UserInfosResult exposes, so callers can depend on this
	/// contract instead of the struct itself.
	/// </summary>
	public interface IUserInfosResult
	{
		/// <summary>Numéros de téléphones de l'utilisateur</summary>
		string[] BusinessPhones { get; }

		/// <summary>Nom d'utilisateur</summary>
		string DisplayName { get; }

		/// <summary>Prénom</summary>
		string GivenName { get; }

		/// <summary>Titre</summary>
		string JobTitle { get; }

		/// <summary>Adresse email principale</summary>
		string Mail { get; }

		/// <summary>Numéro de téléphone mobile</summary>
		string MobilePhone { get; }

		/// <summary>Langue de l'utilisateur</summary>
		string PreferredLanguage { get; }

		/// <summary>Nom</summary>
		string Surname { get; }
	}

	///<summary>Modèle de récupération des informations d'un utilisateur dans l'API Graph</summary>
	public readonly struct UserInfosResult : IUserInfosResult, IJsonPackable
	{
		private readonly JsonObject Json;

		/// <summary>
		/// These are the JSON member names the properties below read; changing one changes which
		/// key is looked up in the response.
		/// </summary>
		private const string BUSINESS_PHONES_PARAM = "businessPhones";
		private const string DISPLAY_NAME_PARAM = "displayName";
		private const string GIVEN_NAME_PARAM = "givenName";
		private const string JOB_TITLE_PARAM = "jobTitle";
		private const string MAIL_PARAM = "mail";
		private const string MOBILE_PHONE_PARAM = "mobilePhone";
		private const string PREFERRED_LANGUAGE_PARAM = "preferredLanguage";
		private const string SURNAME_PARAM = "surname";
		private const string USER_PRINCIPAL_NAME_PARAM = "userPrincipalName";
		private const string ID_PARAM = "id";
		private const string OTHER_MAILS_PARAM = "otherMails";

		/// <summary>
		/// Its presence in the object is what HasFailed and Error treat as a failed Graph response.
		/// </summary>
		private const string ERROR_PARAM = "error";

		public UserInfosResult(JsonObject json)
		{
			// Null becomes JsonObject.Empty, so on a constructed instance every property reads
			// from a real object even when the response was missing.
			this.Json = json ?? JsonObject.Empty;
		}

		public JsonObject ToJson() => Json;

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => Json;

		/// <summary>Numéros de téléphones de l'utilisateur</summary>
		public string[] BusinessPhones => Json.Get<string[]>(BUSINESS_PHONES_PARAM);

		/// <summary>Nom d'utilisateur</summary>
		[CanBeNull]
		public string DisplayName => Json?.Get<string>(DISPLAY_NAME_PARAM);

		/// <summary>Prénom</summary>
		[CanBeNull]
		public string GivenName => Json?.Get<string>(GIVEN_NAME_PARAM);

		/// <summary>Titre</summary>
		[CanBeNull]
		public string JobTitle => Json?.Get<string>(JOB_TITLE_PARAM);

		/// <summary>Adresse email principale</summary>
		[CanBeNull]
		public string Mail => Json?.Get<string>(MAIL_PARAM);

		/// <summary>Numéro de téléphone mobile</summary>
		[CanBeNull]
		public string MobilePhone => Json?.Get<string>(MOBILE_PHONE_PARAM);

		/// <summary>Langue de l'utilisateur</summary>
		[CanBeNull]
		public string PreferredLanguage => Json?.Get<string>(PREFERRED_LANGUAGE_PARAM);

		/// <summary>Nom</summary>
		[CanBeNull]
		public string Surname => Json?.Get<string>(SURNAME_PARAM);

		/// <summary>Identifiant principal</summary>
		[CanBeNull]
		public string UserPrincipalName => Json?.Get<string>(USER_PRINCIPAL_NAME_PARAM);

		/// <summary>Identifiant de l'utilisateur</summary>
		[CanBeNull]
		public string Id => Json?.Get<string>(ID_PARAM);

		/// <summary>Emails secondaires</summary>
		[CanBeNull]
		public string[] OtherMails => Json?.Get<string[]>(OTHER_MAILS_PARAM);

		/// <summary>
		/// Json is null only for default(UserInfosResult); otherwise only an "error" key marks the
		/// response as failed.
		/// </summary>
		public bool HasFailed() => Json == null || Json.Has(ERROR_PARAM);
		/// <summary>
		/// The ?. makes a default instance return an empty nullable here instead of dereferencing
		/// null.
		/// </summary>
		public ErrorResult? Error => Json?.GetObject(ERROR_PARAM) is { } obj ? new ErrorResult(obj) : default(ErrorResult?);
	}

	///<summary>Modèle de récupération d'une liste d'utilisateurs dans l'API Graph</summary>
	public readonly struct UsersResult : IReadOnlyList<UserInfosResult>, IJsonPackable
	{
		private readonly JsonArray Json;

		public UsersResult(JsonArray json)
		{
			// Null becomes JsonArray.Empty, so a missing list enumerates as zero users.
			this.Json = json ?? JsonArray.Empty;
		}

		public JsonArray ToJson() => Json;
		/// <summary>
		/// Reports 0 for default(UsersResult), whose Json is null.
		/// </summary>
		public int Count => Json?.Count ?? 0;

		/// <summary>
		/// Builds a new UserInfosResult around the element at index on every read.
		/// </summary>
		public UserInfosResult this[int index] => new UserInfosResult(Json.GetObject(index));

		JsonValue IJsonPackable.JsonPack(CrystalJsonSettings settings, ICrystalJsonTypeResolver resolver) => Json;

		public IEnumerator<UserInfosResult> GetEnumerator()
		{
			// Each element is cast to JsonObject by the foreach and wrapped lazily, one user per
			// step.
			foreach (JsonObject obj in this.Json)
			{
				yield return new UserInfosResult(obj);
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
