/*
 * Compiles a route path such as "/users/{id:int}/posts" and the action method's parameters into a
 * RouteDefinition, then uses it three ways. IsMatch tests a request URI. BindArguments turns the
 * URI and the query string into an argument array. BindUrl goes the other way and formats a URL
 * from values. Parse builds a regex with one capture group per path placeholder, a format template
 * with numbered slots, and a RouteValueDefinition for each argument; method parameters not named
 * in the path are read from the query string, except a single object parameter, which receives the
 * request body.
 */
namespace Renvolia.Web.Mvc
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using System.Text.RegularExpressions;
	using Renvolia.Collections;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization;
	using Renvolia.Tools;
	using Renvolia.Web.Hosting;
	using Renvolia.Web.Mvc.Binders;

	[DebuggerDisplay("Name={this.Name}, Path={this.Path}, Rx={this.Regex}")]
	public sealed class RouteDefinition
	{

		/// <summary>
		/// Splits a plain query value like "1,2,3" when an array argument is not sent as repeated
		/// "name[]" keys.
		/// </summary>
		private static readonly char[] ValuesListSeparator = ",".ToCharArray();

		/// <summary>
		/// Ready-made slot tokens for the first eight path parameters, so ReplacePathParameter does
		/// not build a string for them.
		/// </summary>
		private static readonly string[] s_paramIndexMask = new[] { "{0}", "{1}", "{2}", "{3}", "{4}", "{5}", "{6}", "{7}" };

		private RouteDefinition(string name)
		{
			Name = name;
		}

		/// <summary>
		/// Throws InvalidOperationException for a missing '}', an unknown type id, a type id on a
		/// placeholder that names a method parameter, multi-dimension or jagged arrays, and any
		/// type with no default binder.
		/// </summary>
		public static RouteDefinition Parse(string routeName, string routePath, string[] fileExtensions, MvcRouteOptions options, ParameterInfo[] parameters)
		{
			Contract.NotNull(routeName, nameof(routeName));
			Contract.NotNull(routePath, nameof(routePath));

			var route = new RouteDefinition(routeName)
			{
				Path = routePath,
				Options = options
			};
			// The character at index 2 is a cheap pre-filter in IsMatch. '\0' turns it off when a
			// placeholder starts at or before it, since any character could appear.
			route.FirstChar = routePath.Length > 2 ? routePath[2] : '/';
			int firstBrace = routePath.IndexOf('{');
			if (firstBrace >= 0 && firstBrace <= 2) route.FirstChar = '\0';

			var arguments = new List<RouteValueDefinition>();
			List<string> pathParams = null;
			string template;
			string pattern = "^";

			int start = routePath.IndexOf('{');
			if (start < 0)
			{
				// static route, without any parameter in the path
				route.PathParamsCount = 0;
				// For a static route the whole path serves as the template and as FirstSegment,
				// which IsMatch compares against the URI.
				template = routePath;
				route.FirstSegment = routePath;
				route.Regex = null;
			}
			else
			{
				int offset = 0;
				template = null;
				pathParams = new List<string>();

				// Example for "/users/{id:int}/posts" without MatchArgumentsByType: the
				// placeholder spans indexes 7 to 14, "id" gets type int, FirstSegment becomes
				// "/users/", and after the loop the pattern is "^/users/([-\w~!$+|.,=%]+)/posts$"
				// and the template "/users/{0}/posts".
				while (start >= 0)
				{
					int end = routePath.IndexOf('}', start + 1);
					if (end < 0) throw new InvalidOperationException("Missing '}' in template");

					string name = routePath.Substring(start + 1, end - start - 1);
					string typeId = null;
					int sep = name.IndexOf(':');
					if (sep >= 0)
					{
						typeId = name.Substring(sep + 1);
						name = name.Substring(0, sep);
					}

					// Names match ignoring case; a placeholder with no matching parameter is still
					// parsed and bound but gets no MethodPosition, and its type comes from the
					// ":type" suffix, or string when there is none.
					var match = parameters.FirstOrDefault(prm => string.Equals(prm.Name, name, StringComparison.OrdinalIgnoreCase));

					RouteValueDefinition def;
					if (match == null)
					{
						var type = GetTypeFromId(typeId ?? "string");
						if (type == null) throw new InvalidOperationException("Invalid param type '" + (typeId ?? "string") + "' in Path '" + routePath + "' of Route '" + routeName + "'");

						def = new RouteValueDefinition
						{
							Index = arguments.Count,
							Name = name,
							Type = type,
							MethodPosition = null,
							PathPosition = pathParams.Count,
							DefaultValue = TypeHelper.GetDefaultValue(type)
						};
					}
					else
					{
						// A placeholder tied to a method parameter takes the parameter's declared
						// type, so a suffix there would conflict with it.
						if (typeId != null) throw new InvalidOperationException("You cannot specify a type for an argument that is passed to the method call");

						def = new RouteValueDefinition
						{
							Index = arguments.Count,
							Name = match.Name,
							Type = match.ParameterType,
							MethodPosition = match.Position,
							PathPosition = pathParams.Count,
							DefaultValue = TypeHelper.GetDefaultValue(match)
						};
					}

					var binder = MvcDefaultBinders.GetBinderForType(def.Type);
					if (binder == null)
					{
						throw ThrowHelper.InvalidOperationException("No binder found for argument '{0}' of type '{1}' in Route '{2}'", new object[] { name, TypeHelper.GetFriendlyName(def.Type), routeName });
					}
					// Path binders ignore the context and convert only the decoded string.
					def.Binder = (_, value) => binder(value);

					if (route.FirstSegment == null)
					{
						route.FirstSegment = routePath.Substring(0, start);
					}

					string literal = routePath.Substring(offset, start - offset);
					pattern += literal + GetTypeDefaultMask(def.Type, options);
					// Index and PathPosition are equal here because both lists grow together, so
					// slot {n} in the template is found again through PathPosition in BindUrl.
					template += literal + "{" + arguments.Count.ToString() + "}";

					arguments.Add(def);
					pathParams.Add(name);

					offset = end + 1;
					start = routePath.IndexOf('{', offset);
				}

				template += routePath.Substring(offset);
				pattern += routePath.Substring(offset) + "$";
				route.PathParamsCount = pathParams.Count;
				// The pattern is anchored at both ends, so the whole URI must match, and each
				// placeholder adds exactly one capture group, which ExtractArgumentsTokens relies
				// on.
				route.Regex = new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
			}

			// Only a method with exactly one parameter, declared as object, takes this path; its
			// binder ignores the string value and reads the request body through the controller.
			if (parameters.Length == 1 && parameters[0].ParameterType == typeof(object))
			{
				// the whole body of the request is bound to a single dynamic argument
				var bodyParam = parameters[0];
				arguments.Add(new RouteValueDefinition
				{
					Index = arguments.Count,
					Name = bodyParam.Name,
					Type = bodyParam.ParameterType,
					MethodPosition = bodyParam.Position,
					PathPosition = null,
					Binder = (ctx, _) => ctx.Controller.BindPostBodyAsDynamic(null),
					CustomBinding = true,
					DefaultValue = TypeHelper.GetDefaultValue(bodyParam)
				});
			}
			else
			{
				foreach (var parameter in parameters)
				{
					if (pathParams != null && pathParams.Contains(parameter.Name, StringComparer.OrdinalIgnoreCase))
					{ // already bound from the path
						continue;
					}

					var type = parameter.ParameterType;
					Type elemType = null;
					// Arrays are bound element by element, so only one-dimension arrays are
					// accepted, and for an int[] the binder is looked up for int.
					if (type.IsArray)
					{
						if (type.GetArrayRank() > 1)
						{
							throw ThrowHelper.InvalidOperationException("Unsupported multi-dimension array type '{0}' for parameter '{1}' of Route '{2}'", new object[] { TypeHelper.GetFriendlyName(type), parameter.Name, routeName });
						}
						elemType = type.GetElementType();
						if (elemType.IsArray)
						{
							throw ThrowHelper.InvalidOperationException("Unsupported jagged array type '{0}' for parameter '{1}' of Route '{2}'", new object[] { TypeHelper.GetFriendlyName(type), parameter.Name, routeName });
						}
					}

					var binder = MvcDefaultBinders.GetBinderForType(elemType ?? type);
					if (binder == null)
					{
						throw ThrowHelper.InvalidOperationException("No binder found for argument '{0}' of type '{1}' in Route '{2}'", new object[] { parameter.Name, TypeHelper.GetFriendlyName(type), routeName });
					}

					var def = new RouteValueDefinition
					{
						Index = arguments.Count,
						Name = parameter.Name,
						Type = type,
						ElementType = elemType,
						MethodPosition = parameter.Position,
						PathPosition = null,
						Binder = (_, s) => binder(s),
						DefaultValue = TypeHelper.GetDefaultValue(parameter)
					};

					if (elemType != null)
					{
						if (elemType == typeof(string))
						{
							// String arrays are returned as received.
							def.ArrayBinder = (_, values) => values;
						}
						else
						{
							// Other element types get a typed array filled by the element binder,
							// e.g. ["1","2"] for int[] gives {1, 2}; one failing element aborts
							// the whole array.
							def.ArrayBinder = (_, values) =>
							{
								var array = Array.CreateInstance(elemType, values.Length);
								for (int i = 0; i < values.Length; i++)
								{
									array.SetValue(binder(values[i]), i);
								}
								return array;
							};
						}
					}

					arguments.Add(def);
				}
			}

			// Lookup by name ignoring case, used by GetDefinition and BindUrl; if two arguments
			// share a name, the later one wins.
			var map = new Dictionary<string, RouteValueDefinition>(arguments.Count, StringComparer.OrdinalIgnoreCase);
			foreach (var arg in arguments)
			{
				map[arg.Name] = arg;
			}

			route.Arguments = arguments.ToArray();
			route.Map = map;
			route.FileExtensions = fileExtensions;
			route.Template = template;
			return route;
		}

		public string Name { get; }

		public string Path { get; private set; }

		public MvcRouteOptions Options { get; private set; }

		public string Template { get; private set; }

		public string[] FileExtensions { get; private set; }

		public RouteValueDefinition[] Arguments { get; private set; }

		internal IDictionary<string, RouteValueDefinition> Map { get; private set; }

		internal char FirstChar { get; private set; }

		internal string FirstSegment { get; private set; }

		internal Regex Regex { get; private set; }

		internal int PathParamsCount { get; private set; }

		public RouteValueDefinition GetDefinition(string name)
		{
			return Map.GetValueOrDefault(name, null);
		}

		/// <summary>
		/// The cheapest checks come first: the character pre-filter, then the file extension, then
		/// the string or regex comparison. The result tells static and parameterized misses apart.
		/// </summary>
		public MvcRouteMatch IsMatch(string uri)
		{
			if (string.IsNullOrEmpty(uri)) return MvcRouteMatch.EmptyUri;

			char first = uri.Length > 2 ? uri[2] : '/';
			if (FirstChar != '\0' && FirstChar != first)
			{
				return Regex != null ? MvcRouteMatch.ParameterizedUriNoMatch : MvcRouteMatch.StaticUriNoMatch;
			}

			// A URI without an extension passes unchanged. One with an extension must equal a
			// listed one exactly (ordinal) or meet "*"; a listed match has as many characters cut
			// off before the path test, while "*" leaves the URI as it is.
			if (FileExtensions != null)
			{
				string uriExtension = DspWebRequest.GetUriFileExtension(uri);
				if (!string.IsNullOrEmpty(uriExtension))
				{
					bool found = false;
					string trimmed = uri;
					foreach (var ext in FileExtensions)
					{
						if (ext == "*" || string.Compare(uriExtension, ext, StringComparison.Ordinal) == 0)
						{
							found = true;
							if (ext != "*")
							{
								trimmed = uri.Substring(0, uri.Length - ext.Length);
							}
							break;
						}
					}
					if (!found) return MvcRouteMatch.FileExtensionNoMatch;
					uri = trimmed;
				}
			}

			if (Regex == null)
			{
				// For a static route FirstSegment holds the whole path, so this is an exact,
				// case-sensitive comparison.
				return FirstSegment == uri ? MvcRouteMatch.Accepted : MvcRouteMatch.StaticUriNoMatch;
			}

			return Regex.IsMatch(uri) ? MvcRouteMatch.Accepted : MvcRouteMatch.ParameterizedUriNoMatch;
		}

		/// <summary>
		/// Fills context.Arguments with one value per entry of Arguments, placed at its Index. Path
		/// tokens come from the route regex, so the URI is expected to be one this route matched.
		/// </summary>
		public void BindArguments(MvcControllerContext context)
		{
			Contract.NotNull(context, nameof(context));

			string uri = context.VirtualUri;
			// Here the first listed extension the URI ends with is stripped, compared ignoring
			// case.
			if (FileExtensions != null)
			{
				foreach (var ext in FileExtensions)
				{
					if (uri.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
					{
						uri = uri.Substring(0, uri.Length - ext.Length);
						break;
					}
				}
			}

			var tokens = ExtractArgumentsTokens(uri);
			var args = new object[Arguments.Length];
			WebQueryString query = null;

			foreach (var arg in Arguments)
			{
				if (arg.CustomBinding)
				{
					args[arg.Index] = arg.Binder(context, null);
				}
				else if (arg.ArrayBinder != null)
				{
					// The request parameters are fetched at most once, and only if some argument
					// needs them.
					query = query ?? context.Request.Params;

					// Repeated "tags[]=a&tags[]=b" keys take precedence over a single "tags=a,b",
					// which is split on commas; if neither is present, the default value is used.
					var values = query.GetValues(arg.Name + "[]");
					if (values == null)
					{
						var list = query.Get(arg.Name);
						if (list != null) values = list.Split(ValuesListSeparator);
					}

					if (values != null)
					{
						try
						{
							args[arg.Index] = arg.ArrayBinder(context, values);
						}
						catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
						{
							throw new ArgumentException("Invalid values for argument '" + arg.Name + "'", e);
						}
					}
					else
					{
						args[arg.Index] = arg.DefaultValue;
					}
				}
				else
				{
					string value;
					if (arg.PathPosition.HasValue)
					{
						// Path tokens are URL-decoded before binding; query values are used as the
						// request parameters return them.
						value = UrlEncoding.Decode(tokens[arg.PathPosition.Value], null);
					}
					else
					{
						query = query ?? context.Request.Params;
						value = query.Get(arg.Name);
					}

					if (value != null)
					{
						// Binder failures, except those IsFatalError reports as fatal, are
						// rethrown as ArgumentException naming the argument, with the original as
						// inner exception.
						try
						{
							args[arg.Index] = arg.Binder(context, value);
						}
						catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
						{
							throw new ArgumentException("Invalid value for argument '" + arg.Name + "'", e);
						}
					}
					else
					{
						// An absent value takes the argument's default value rather than failing.
						args[arg.Index] = arg.DefaultValue;
					}
				}
			}

			context.Arguments = args;
		}

		/// <summary>
		/// The properties of the object become a dictionary keyed ignoring case, so new { Id = 42 }
		/// fills the "id" slot.
		/// </summary>
		public string BindUrl(object values, string extension = null)
		{
			IDictionary<string, object> dict = values != null ? PropertiesIndexer.ToDictionary(values, StringComparer.OrdinalIgnoreCase) : null;
			return BindUrl(dict, extension);
		}

		/// <summary>
		/// Example with template "/users/{0}/posts" and values { id = 42, page = 2 }: id fills slot
		/// 0, giving "/users/42/posts", and page, unknown to the route, goes to the query string,
		/// which PackQuery attaches after the path.
		/// </summary>
		public string BindUrl(IDictionary<string, object> values, string extension = null)
		{
			string url = Template;
			StringBuilder query = null;

			foreach (var arg in Arguments)
			{
				object value;
				if (arg.PathPosition.HasValue)
				{
					if (values == null || !values.TryGetValue(arg.Name, out value))
					{
						// A path value can be left out only when the argument has a non-null
						// default value.
						if (arg.DefaultValue == null) throw new InvalidOperationException("Missing required parameter '" + arg.Name + "' to format the URL to Route '" + Name + "'");
						value = arg.DefaultValue;
					}
					url = ReplacePathParameter(url, arg.PathPosition.Value, value);
				}
				else if (values != null && values.TryGetValue(arg.Name, out value))
				{
					// Query-bound arguments are added only when a value is given.
					UrlUtility.AddQueryStringParameter(ref query, arg.Name, value);
				}
			}

			// Values that name no argument of the route are still kept, as extra query parameters.
			if (values != null)
			{
				foreach (var kv in values)
				{
					if (!Map.ContainsKey(kv.Key))
					{
						UrlUtility.AddQueryStringParameter(ref query, kv.Key, kv.Value);
					}
				}
			}

			// The extension goes after the filled path and before the query string.
			if (!string.IsNullOrEmpty(extension))
			{
				url += extension;
			}

			return UrlUtility.PackQuery(url, query?.ToString());
		}

		/// <summary>
		/// Only these lower-case ids are accepted in a ":type" suffix; any other returns null,
		/// which Parse reports as an error.
		/// </summary>
		private static Type GetTypeFromId(string typeId)
		{
			switch (typeId)
			{
				case "string": return typeof(string);
				case "int": return typeof(int);
				case "long": return typeof(long);
				case "bool": return typeof(bool);
				case "float": return typeof(float);
				case "double": return typeof(double);
				case "guid": return typeof(Guid);
				default: return null;
			}
		}

		private static string GetTypeDefaultMask(Type type, MvcRouteOptions options)
		{
			// With MatchArgumentsByType, int and long placeholders match digits only, so
			// "/users/abc" does not match at all instead of failing later in binding. All other
			// values match a run of word characters and a few punctuation signs that excludes '/',
			// so a value never spans segments.
			if ((options & MvcRouteOptions.MatchArgumentsByType) != 0)
			{
				if (type == typeof(int) || type == typeof(long)) return "(\\d+)";
			}
			return "([-\\w~!$+|.,=%]+)";
		}

		private static string ReplacePathParameter(string template, int index, object value)
		{
			// Indexes past seven build their token on the fly.
			string token = index >= 0 && index < s_paramIndexMask.Length ? s_paramIndexMask[index] : "{" + index.ToString() + "}";
			// Every occurrence of the token is replaced with the value encoded for a URL path.
			return template.Replace(token, UrlEncoding.EncodePathObject(value, null));
		}

		/// <summary>
		/// Returns null for routes without path parameters; otherwise it returns the capture groups
		/// in order, so tokens[i] belongs to the argument whose PathPosition is i.
		/// </summary>
		private string[] ExtractArgumentsTokens(string uri)
		{
			if (Regex == null || PathParamsCount == 0) return null;

			var match = Regex.Match(uri);
			// Group 0 is the whole match, so a matching URI yields exactly PathParamsCount + 1
			// groups.
			if (match.Groups.Count != PathParamsCount + 1)
			{
				throw new InvalidOperationException(string.Format("Parameters count ({0}) mismatch between '{1}' and '{2}' for Route '{3}'", match.Groups.Count, Path, uri, Name));
			}

			var tokens = new string[PathParamsCount];
			for (int i = 0; i < tokens.Length; i++)
			{
				tokens[i] = match.Groups[i + 1].Value;
			}
			return tokens;
		}

	}
}
