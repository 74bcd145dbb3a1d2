/*
 * Prebuilt DefaultValue instances, each pairing a JSON value with a flag that is false under
 * ReadOnly and true under Editable. The fields are shared static instances, while Text builds a
 * new one on every call. Null exists only as editable, and Zero only as read-only.
 */
using Renvolia.Serialization.Json;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan
{
	public static class DefaultValues
	{

		public static class ReadOnly
		{
			public static DefaultValue Text(string value) { return new DefaultValue(JsonString.Return(value), false); }

			public static readonly DefaultValue False = new DefaultValue(JsonBoolean.False, false);
			public static readonly DefaultValue True = new DefaultValue(JsonBoolean.True, false);
			public static readonly DefaultValue Zero = new DefaultValue(JsonNumber.Zero, false);
		}

		public static class Editable
		{
			public static DefaultValue Text(string value) { return new DefaultValue(JsonString.Return(value), true); }

			public static readonly DefaultValue False = new DefaultValue(JsonBoolean.False, true);
			public static readonly DefaultValue True = new DefaultValue(JsonBoolean.True, true);
			public static readonly DefaultValue Null = new DefaultValue(JsonNull.Null, true);

		}

	}
}
