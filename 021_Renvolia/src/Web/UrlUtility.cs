using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Renvolia.Web
{
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;

	[PublicAPI]
	public static class UrlUtility
	{

		#region Combine...

		/// <summary>Concatène deux chemins relatifs</summary>
		/// <remarks>(ex: Combine("foo/bar", "baz/qux") => "foo/bar/baz/qux")</remarks>
		public static string Combine(string parent, string child)
		{
			// An empty parent returns child unchanged, even if child is null.
			if (String.IsNullOrEmpty(parent)) return child;
			if (String.IsNullOrEmpty(child)) return parent;
			char carEnfant0 = child[0];
			// A child starting with '~' is app-root relative and replaces the parent entirely.
			if (carEnfant0 == '~') return child;
			// Keeps exactly one slash at the joint: "a/" + "/b" gives "a/b", and "a" + "b" gives
			// "a/b". Only one leading slash of child is trimmed.
			if (parent[parent.Length - 1] == '/')
			{
				return parent + (child[0] == '/' ? child.Substring(1) : child);
			}
			else
			{
				if (child[0] == '/') return parent + child;
				return parent + "/" + child;
			}
		}

		/// <summary>Concatène deux chemins relatifs</summary>
		/// <remarks>(ex: Combine("foo/bar", "baz/qux", "123") => "foo/bar/baz/qux/123")</remarks>
		public static string Combine(string path1, string path2, string path3)
		{
			return Combine(Combine(path1, path2), path3);
		}

		/// <summary>Concatène une séquence de chemins relatifs</summary>
		/// <remarks>(ex: Combine("foo/bar", new [] { "baz", "qux/123" }) => "foo/bar/baz/qux/123")</remarks>
		public static string Combine(string path1, string[] childPaths)
		{
			// Each step follows the two-path rules, so a '~' item discards everything before it.
			string str = path1;
			foreach (string item in childPaths)
			{
				str = UrlUtility.Combine(str, item);
			}
			return str;
		}

		/// <summary>Ajoute un slash à la fin du chemin (si besoin)</summary>
		/// <example>twotwo/gentopia[.one/}/va33#daswa3w.da?id=4 => twotwo/gentopia[.one/}/va33#daswa3w.da?id=4/</example>
		public static string EnsureFinalSlash(string path)
		{
			if (String.IsNullOrEmpty(path))
			{
				// Null or empty gives "/".
				return "/";
			}

			if (path[path.Length - 1] != '/')
			{
				return path + '/';
			}

			return path;
		}


		/// <summary>S'assure que le path commence par un seul slash final (relatif au serveur Web)</summary>
		public static string EnsureInitialSlash(string path)
		{
			if (String.IsNullOrWhiteSpace(path))
			{
				// Whitespace-only input also gives "/". Paths starting with '~' are left
				// untouched.
				return "/";
			}
			if (path[0] != '/' && path[0] != '~')
			{
				return '/' + path;
			}

			return path;
		}

		/// <summary>Retire le slash du début du chemin (si besoin)</summary>
		public static string RemoveInitialSlash(string path)
		{
			// Only one slash is removed: "//a" gives "/a".
			if (!String.IsNullOrEmpty(path) && path[0] == '/') return path.Substring(1);
			return path;
		}

		#endregion

		#region FormatUrl...

		private static Regex s_paramParserRegex;

		private static Regex GetParamParserRegex()
		{
			var regex = s_paramParserRegex;
			// Built lazily without a lock; concurrent first calls may each build an instance, and
			// either one works the same.
			if (regex == null) s_paramParserRegex = regex = new Regex(@"\{(\d+)\}", RegexOptions.CultureInvariant | RegexOptions.Compiled);
			return regex;
		}

		private static string ReplaceParams(string format, string[] parts, Func<string, Encoding, string> encoder, Encoding encoding)
		{
			if (String.IsNullOrEmpty(format) || format.IndexOf('{') < 0) return format;
			return GetParamParserRegex().Replace(format, (m) =>
			{
				int index = StringConverters.ToInt32(m.Groups[1].Value, -1);
				// A marker beyond the parts, e.g. {3} with three parts, throws rather than being
				// left in place.
				if (index < 0 || index >= parts.Length)
				{
					throw new InvalidOperationException("Invalid token '" + m.Value + "' found in URL template '" + format + "'");
				}
				return encoder(parts[index], encoding);
			});
		}

		private static string ReplaceParams(string format, object[] parts, Func<object, Encoding, string> encoder, Encoding encoding)
		{
			if (String.IsNullOrEmpty(format) || format.IndexOf('{') < 0) return format;
			return GetParamParserRegex().Replace(format, (m) =>
			{
				int index = StringConverters.ToInt32(m.Groups[1].Value, -1);
				if (index < 0 || index >= parts.Length)
				{
					throw new InvalidOperationException("Invalid token '" + m.Value + "' found in URL template '" + format + "'");
				}
				return encoder(parts[index], null);
			});
		}

		public static string FormatUrl(string uri, params string[] pathParts)
		{
			Encoding pathEncoding = Encoding.UTF8;

			string path, query;

			// Split at the first '?'. Path values are escaped with EncodePath and query values
			// with EncodeData, since the escaping rules differ between the two parts.
			path = UrlUtility.UnpackQuery(uri, out query);
			path = ReplaceParams(UrlEncoding.EncodeUri(path, null), pathParts, UrlEncoding.EncodePath, pathEncoding);
			query = ReplaceParams(query, pathParts, UrlEncoding.EncodeData, pathEncoding);

			return PackQuery(path, query);
		}

		public static string FormatUrl(string uri, params object[] pathParts)
		{
			Encoding pathEncoding = Encoding.UTF8;

			string path, query;

			path = UrlUtility.UnpackQuery(uri, out query);
			path = ReplaceParams(UrlEncoding.EncodeUri(path, null), pathParts, UrlEncoding.EncodePathObject, pathEncoding);
			query = ReplaceParams(query, pathParts, UrlEncoding.EncodeDataObject, pathEncoding);

			return PackQuery(path, query);
		}

		public static string FormatQuery(string format, params object[] args)
		{
			if (format == null) return null;
			// With no args the format is returned as is, markers included.
			if (args == null || args.Length == 0) return format;
			var p = new object[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				p[i] = UrlEncoding.EncodeDataObject(args[i], null);
			}
			// String.Format rules apply: literal braces must be doubled, and an index past args
			// throws FormatException.
			return String.Format(format, p);
		}

		public static string PackQuery(string uri, string queryString)
		{
			// A null or empty query returns uri unchanged, even if uri is null.
			if (String.IsNullOrEmpty(queryString)) return uri;
			char fq0 = queryString[0];
			// A leading '?' or '&' on the query is normalised: "a" + "&x=1" gives "a?x=1", and
			// "a?b=2" + "?x=1" gives "a?b=2&x=1".
			if (uri.IndexOf('?') < 0)
			{
				if (fq0 == '?')
				{
					return uri + queryString;
				}
				else if (fq0 == '&')
				{
					return uri + '?' + queryString.Substring(1);
				}
				else
				{
					return uri + '?' + queryString;
				}
			}
			else
			{
				if (fq0 == '?')
				{
					return uri + '&' + queryString.Substring(1);
				}
				else if (fq0 == '&')
				{
					return uri + queryString;
				}
				else
				{
					return uri + '&' + queryString;
				}
			}
		}

		public static string UnpackQuery(string uri, out string queryString)
		{
			Contract.NotNull(uri, nameof(uri));

			string path;
			// Only the first '?' splits: "a?b?c" gives path "a" and query "b?c". The returned
			// query never starts with '?'.
			int queryPos = uri.IndexOf('?');
			if (queryPos < 0)
			{
				path = uri;
				queryString = String.Empty;
			}
			else
			{
				path = uri.Substring(0, queryPos);
				queryString = uri.Substring(queryPos + 1);
			}
			return path;
		}

		#region FormatPath...

		/// <summary>Remplace "{0}" dans 'format' par 'arg0' encodé en UTF-8 (et URL escaped)</summary>
		public static string FormatPath(string format, string arg0)
		{
			// Without '{', String.Format is skipped, so stray '}' chars raise no error here.
			if (String.IsNullOrEmpty(format) || format.IndexOf('{') < 0) return format;
			return String.Format(format, UrlEncoding.EncodePath(arg0, null));
		}

		/// <summary>Remplace "{0}" et "{1}" dans 'format' par 'arg0' et 'arg1' encodés de la même manière que pour FormatPath1</summary>
		public static string FormatPath(string format, string arg0, string arg1)
		{
			if (String.IsNullOrEmpty(format) || format.IndexOf('{') < 0) return format;
			return String.Format(format, UrlEncoding.EncodePath(arg0, null), UrlEncoding.EncodePath(arg1, null));
		}

		/// <summary>Remplace "{0}", "{1}" et "{2}" dans 'format' par 'arg0' 'arg1' et 'arg2' encodés de la même manière que pour FormatPath1</summary>
		public static string FormatPath(string format, string arg0, string arg1, string arg2)
		{
			if (String.IsNullOrEmpty(format) || format.IndexOf('{') < 0) return format;
			return String.Format(format, UrlEncoding.EncodePath(arg0, null), UrlEncoding.EncodePath(arg1, null), UrlEncoding.EncodePath(arg2, null));
		}

		#endregion

		#region FormatQuery...

		/// <summary>Remplace "{0}" dans 'format' par 'arg0' encodé en UTF-8 (et URL escaped)</summary>
		public static string FormatQuery(string format, string arg0)
		{
			if (String.IsNullOrEmpty(format) || format.IndexOf('{') < 0) return format;
			return String.Format(format, UrlEncoding.EncodeData(arg0, null));
		}

		/// <summary>Remplace "{0}" et "{1}" dans 'format' par 'arg0' et 'arg1' encodés de la même manière que pour FormatQuery1</summary>
		public static string FormatQuery(string format, string arg0, string arg1)
		{
			if (String.IsNullOrEmpty(format) || format.IndexOf('{') < 0) return format;
			return String.Format(format, UrlEncoding.EncodeData(arg0, null), UrlEncoding.EncodeData(arg1, null));
		}

		/// <summary>Remplace "{0}", "{1}" et "{2}" dans 'format' par 'arg0' 'arg1' et 'arg2' encodés de la même manière que pour FormatQuery1</summary>
		public static string FormatQuery(string format, string arg0, string arg1, string arg2)
		{
			if (String.IsNullOrEmpty(format) || format.IndexOf('{') < 0) return format;
			return String.Format(format, UrlEncoding.EncodeData(arg0, null), UrlEncoding.EncodeData(arg1, null), UrlEncoding.EncodeData(arg2, null));
		}

		public static string FormatQuery(string format, params string[] args)
		{
			// Unlike the object overload, a null format is passed to String.Format when args are
			// given.
			if (args == null || args.Length == 0) return format;
			var p = new object[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				p[i] = UrlEncoding.EncodeData(args[i], null);
			}
			return String.Format(format, p);
		}

		#endregion

		#region FormatUrl...

		/// <summary>Remplace "{0}" dans le path et/ou la querystring de 'uri' par 'arg0'</summary>
		public static string FormatUrl(string uri, string arg0)
		{
			string qs, path;
			path = UrlUtility.UnpackQuery(uri, out qs);
			return UrlUtility.PackQuery(
				UrlUtility.FormatPath(path, arg0),
				UrlUtility.FormatQuery(qs, arg0)
			);
		}

		/// <summary>Remplace "{0}" et "{1}" dans le path et/ou la querystring de 'uri' par 'arg0' et 'arg1'</summary>
		public static string FormatUrl(string uri, string arg0, string arg1)
		{
			string qs, path;
			path = UrlUtility.UnpackQuery(uri, out qs);
			return UrlUtility.PackQuery(
				UrlUtility.FormatPath(path, arg0, arg1),
				UrlUtility.FormatQuery(qs, arg0, arg1)
			);
		}

		/// <summary>
		/// Builds a complete URI by replacing interpolation markers in its path and query parts,
		/// with the corresponding appropriately escaped argument values.
		/// </summary>
		/// <returns>
		/// URI string with markers replaced with appropriately escaped values.
		/// </returns>
		public static string Format(FormattableString uri)
		{
			Contract.NotNull(uri, nameof(uri));

			// The format's markers are {0}, {1}...; markers with alignment or format specifiers do
			// not match the parser regex and stay in the output.
			return FormatUrl(uri.Format, uri.GetArguments());
		}

		#endregion

		#endregion

		#region Query-String Construction...

		/// <summary>Ajoute une valeur encodée à un query-string</summary>
		/// <param name="qs">StringBuilder du query-string. Peut être null</param>
		/// <param name="name">Nom du paramètre à ajouter</param>
		/// <param name="value">Valeur du paramètre à 'encoder' puis ajouter à la fin de 'qs'</param>
		/// <remarks>Le StringBuilder sera créé si il est null.</remarks>
		public static void AddQueryStringParameter(ref StringBuilder qs, string name, object value)
		{
			(qs ?? (qs = new StringBuilder()))
				.Append('&')
				.Append(name)
				.Append('=')
				.Append(UrlEncoding.EncodeDataObject(value, null));
		}

		/// <summary>Assemble une URL à partir d'un chemin et d'un objet contenant les paramètres du query-string</summary>
		/// <param name="path">Chemin que l'on veut utiliser dans l'URL</param>
		/// <param name="queryStringParameters">Paramètres à ajouter au query-string de l'URL. Peut être null</param>
		/// <returns>URL assemblée</returns>
		public static string GenerateUrl(string path, object queryStringParameters)
		{
			return UrlUtility.PackQuery(path, UrlUtility.FormatQueryString(queryStringParameters));
		}

		/// <summary>Assemble une URL à partir d'un chemin et d'un objet contenant les paramètres du query-string</summary>
		/// <param name="baseUri">Chemin contenant la racine de l'URL que l'on veut utiliser dans l'URL</param>
		/// <param name="relativeUri">Chemin relatif que l'on veut concatener à url</param>
		/// <param name="queryStringParameters">Paramètres à ajouter au query-string de l'URL. Peut être null</param>
		/// <returns>URL assemblée</returns>
		public static string GenerateUrl(string baseUri, string relativeUri, object queryStringParameters)
		{
			return UrlUtility.GenerateUrl(UrlUtility.Combine(baseUri, relativeUri), queryStringParameters);
		}

		/// <summary>Formatte un valeurs sous forme de query-string</summary>
		/// <param name="values">Paramètres à encoder sous la forme "X1=Y1&amp;X2=Y2..."</param>
		/// <returns>Retourne la chaine de caractères correspondante</returns>
		public static string FormatQueryString(object values)
		{
			return UrlUtility.FormatQueryString(PropertiesIndexer.GetValues(values));
		}

		/// <summary>Formatte un valeurs sous forme de query-string</summary>
		/// <param name="values">Paramètres à encoder sous la forme "X1=Y1&amp;X2=Y2..."</param>
		/// <returns>Retourne la chaine de caractères correspondante</returns>
		public static string FormatQueryString(IEnumerable<KeyValuePair<string, object>> values)
		{
			StringBuilder qs = null;
			if (values != null)
			{
				foreach (var value in values)
				{
					// Every parameter is prefixed with '&', so the result starts with '&', and
					// PackQuery turns that into '?'. Names are appended without encoding.
					UrlUtility.AddQueryStringParameter(ref qs, value.Key, value.Value);
				}
			}
			// Null when there are no values, so GenerateUrl then returns the path unchanged.
			return qs == null ? null : qs.ToString();
		}

		#endregion

		/// <summary>Transforme une URI template en URI concrete en fonction de la configuration</summary>
		/// <param name="href">Valeur de l'attribut href</param>
		/// <param name="isDebug">Vrai si la configuration est "debug", false si "retail"</param>
		/// <returns>URI concrete : Retire des segments d'URI soit { .. } ou [ .. ] en fonction de la configuration</returns>
		public static string TranslateUriTemplate(string href, bool isDebug)
		{
			Contract.NotNull(href, nameof(href));
			int start, end;

			// "{...}" : Le contenue est retiré en mode retail
			start = href.IndexOf('{');
			// Only the first {...} and the first [...] are handled. For example,
			// "app{.debug}[.min].js" gives "app.debug.js" in debug and "app.min.js" in retail.
			if (start >= 0)
			{
				end = href.IndexOf('}', start + 1);
				if (end < 0) throw new FormatException("Missing '}' in specified HREF template");
				if (isDebug)
				{ // On retire les '{' et '}' mais pas le contenu
					href = href.Substring(0, start) + href.Substring(start + 1, end - start - 1) + href.Substring(end + 1);
				}
				else
				{ // On retire tout le contenu
					href = href.Remove(start, end - start + 1);
				}
			}

			// "[...]" : Le contenue est retiré en mode debug
			start = href.IndexOf('[');
			if (start >= 0)
			{
				end = href.IndexOf(']', start + 1);
				if (end < 0) throw new FormatException("Missing ']' in specified HREF template");
				if (isDebug)
				{ // On retire tout le contenu
					href = href.Remove(start, end - start + 1);
				}
				else
				{ // On retire les '[' et ']' mais pas le contenu
					href = href.Substring(0, start) + href.Substring(start + 1, end - start - 1) + href.Substring(end + 1);
				}
			}
			return href;
		}

		/// <summary>Retourne la partie host d'une URI, dans un état acceptable par .NET (support d'IDN)</summary>
		/// <param name="uri">URI dont on veut le nom de machine cible</param>
		/// <returns>Nom de machine cible (pour host/domain name)</returns>
		public static string GetDnsHostName(string uri)
		{
			Contract.NotNullOrEmpty(uri, nameof(uri));
			// Throws for relative or malformed URIs; DnsSafeHost strips IPv6 brackets.
			return new Uri(uri).DnsSafeHost;
		}

	}

}
