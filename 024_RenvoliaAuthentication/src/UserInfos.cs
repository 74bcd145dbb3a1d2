/*
 * Plain data structs for directory results: UserInfo copies user fields to and from a Token,
 * GroupInfo holds a group's id, name and description.
 */
using System;

namespace Renvolia.Authentication
{

	/// <summary>
	/// As a struct it is copied on assignment, so ReadFrom must be called on the variable itself
	/// for its writes to stay.
	/// </summary>
	public struct UserInfo
	{
		public string InternalUserId;
		public string Account;
		public string Domain;
		public string User;
		public string FullName;
		public string NickName;
		public string Email;
		public string PukCode;
		public string PinCode;
		public string PrintPassword;
		public bool IsAdmin;
		public bool IsGroup;
		public string Culture;
		public string HomeFolder;
		public string DynCode;
		public string DynGroup;
		public bool FromCache;
		public DateTime DateCache;
		public bool IsDisabled;
		public bool IsExpired;

		/// <summary>
		/// Copies each field from the token; DateCache takes the issue time, and a null Name throws
		/// when User is lower-cased.
		/// </summary>
		public void ReadFrom(Token token)
		{
			InternalUserId = token.InternalUserId;
			Account = token.Account;
			Domain = token.Domain;
			User = token.Name.ToLowerInvariant();
			FullName = token.FullName;
			NickName = token.NickName;
			Email = token.EMail;
			PukCode = token.PukCode;
			PinCode = token.PinCode;
			PrintPassword = token.PrintPassword;
			IsAdmin = token.IsAdmin;
			IsGroup = token.IsGroup;
			Culture = token.Culture;
			HomeFolder = token.HomeFolder;
			DynCode = token.Code;
			DynGroup = token.DynGroup;
			FromCache = token.FromCache;
			DateCache = token.Issued;
			IsDisabled = token.AccountDisabled;
			IsExpired = token.AccountExpired;
		}

		/// <summary>
		/// Not a full round trip with ReadFrom: PrintPassword and DateCache are not written back,
		/// and Culture only reaches the token through Token.Create.
		/// </summary>
		public Token GetToken()
		{
			var token = Token.Create(Culture);
			token.InternalUserId = InternalUserId;
			token.Name = User;
			token.Domain = Domain;
			token.Account = Account;
			token.FullName = FullName;
			token.NickName = NickName;
			token.EMail = Email;
			token.PukCode = PukCode;
			token.PinCode = PinCode;
			token.IsAdmin = IsAdmin;
			token.IsGroup = IsGroup;
			token.FromCache = FromCache;
			token.HomeFolder = HomeFolder;
			token.Code = DynCode;
			token.DynGroup = DynGroup;
			token.AccountDisabled = IsDisabled;
			token.AccountExpired = IsExpired;
			return token;
		}
	}


	public struct GroupInfo
	{
		public string Id;
		public string Name;
		public string Description;

		public GroupInfo(string id, string name, string description)
		{
			this.Id = id;
			this.Name = name;
			this.Description = description;
		}
	}

}
