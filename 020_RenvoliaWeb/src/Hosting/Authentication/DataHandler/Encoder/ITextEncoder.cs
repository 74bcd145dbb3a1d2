namespace Renvolia.Web.Hosting.Authentication.DataHandler.Encoder
{

	/// <summary>Turns binary data into text that can travel in a URL or a header, and back</summary>
	public interface ITextEncoder
	{
		string Encode(Slice data);

		Slice Decode(string text);
	}

}
