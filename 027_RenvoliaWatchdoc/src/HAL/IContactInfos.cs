namespace Renvolia.Watchdoc.HAL
{
	/// <summary>Manages contact infos of a service or tool</summary>
	public interface IContactInfos
	{
		/// <summary>Returns the e-mail address of the administrator</summary>
		string AdminEmail { get; } 

		/// <summary>Returns the name of the administrator</summary>
		string AdminName { get; }

		/// <summary>Returns the phone number of the administrator</summary>
		string AdminPhone { get; }

		/// <summary>Returns a message set by the administrator</summary>
		string Message { get; }

		/// <summary>Returns the e-mail address of the product manager</summary>
		string ManagerEmail { get; }

		/// <summary>Returns the e-mail address for supplies inquiries</summary>
		string SuppliesEmail { get; }

		/// <summary>Returns the e-mail address for technical support assistance</summary>
		string SupportEmail { get; }

		/// <summary>Returns the e-mail address for quota management</summary>
		string QuotaEmail { get; }

		/// <summary>Returns the e-mail address related to a specific category</summary>
		/// <param name="category">Category of contact ("supplies", "support", "*", ...)</param>
		/// <returns>If the category is unknown, will return <see cref="AdminEmail"/>.</returns>
			string GetByCategory(string category);
	}
}
