namespace Renvolia.Web.Hosting
{
	using System;

	public sealed class DspRequestCookieCollection : HttpHeaderCollection
	{
		public DspRequestCookieCollection()
			: base(null, true)
		{
		}

		/// <summary>
		/// Empty or whitespace-only headers are ignored. Tokens are split on ';' and trimmed.
		/// </summary>
		internal void Parse(string cookieHeader)
		{
			if (string.IsNullOrWhiteSpace(cookieHeader))
			{ // ignore empty string
				return;
			}

			//note: Cookies are separated by ';'
			// should look like this: "key1=value1; key2=value2; key3=value3"
			var cookies = cookieHeader.Split(';');
			for (int i = 0; i < cookies.Length; i++)
			{
				// each token is "key=value"
				var tok = cookies[i];
				int pos = tok.IndexOf('=');
				string key, value;
				// A value is everything after the first '=', so "a=b=c" gives "b=c". A token such
				// as "=b" or "c" becomes a key with an empty value.
				if (pos > 0)
				{ // has both key and value
					key = tok.Substring(0, pos).Trim();
					value = tok.Substring(pos + 1).Trim();
				}
				else
				{ // only a value?
					key = tok.Trim();
					value = String.Empty;
				}

				// note: the collection may only have one value for each item, so if there are more than one, the only last one will be kept!
				// The rest is quietly lost
				SetUnsafe(key, HttpHeader.UnquoteValue(value), true);
			}

		}

	}

}
