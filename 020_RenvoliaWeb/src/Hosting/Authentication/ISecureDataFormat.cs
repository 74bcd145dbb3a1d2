namespace Renvolia.Web.Hosting.Authentication
{

	/// <summary>Turns data into protected text, and back</summary>
	public interface ISecureDataFormat<TData>
	{
		string Protect(TData data);

		/// <summary>Returns the data, or null if the text was not protected by this format, or was tampered with</summary>
		TData Unprotect(string protectedText);
	}

}
