/*
 * Covers the JSON layer from text to objects and back: parsing into a DOM and writing it in the
 * default, compact and indented layouts, syntax errors, typed getters with their required and null
 * rules, class binding under declared member names, and settings for enums, dates and names. It
 * also covers file and pooled-buffer I/O, items tagged with a class id when declared under an
 * interface, and types with their own static serialize and deserialize hooks.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using AgentAndBackendCommons.Shared.Enums;
using Renvolia.Serialization.Json;
using Renvolia.Watchdoc.Abstractions.PrintApi.V10;
using Xunit;

namespace Renvolia.Tests.Serialization
{
	public class CrystalJsonTests
	{
		[Fact]
		public void Parses_And_Writes_A_Document_Back()
		{
			const string text = "{ \"name\": \"a \\\"b\\\"\\n\\u00e9\", \"n\": [1, -2.5, 3e2], \"ok\": true, \"none\": null, \"sub\": { \"empty\": [] } }";
			var obj = CrystalJson.ParseObject(text);

			Assert.Equal("a \"b\"\né", obj.Get<string>("name"));
			Assert.Equal(-2.5, obj["n"][1].ToDouble());
			// 3e2 reads as the integer 300.
			Assert.Equal(300, obj["n"].AsArray().Get<int>(2));
			// The default layout spaces out brackets and separators, keeps 3e2 as written, and
			// writes é as is while the quote and newline stay escaped.
			Assert.Equal("{ \"name\": \"a \\\"b\\\"\\né\", \"n\": [ 1, -2.5, 3e2 ], \"ok\": true, \"none\": null, \"sub\": { \"empty\": [] } }", obj.ToJson());
			Assert.Equal("{\"name\":\"a \\\"b\\\"\\né\",\"n\":[1,-2.5,3e2],\"ok\":true,\"none\":null,\"sub\":{\"empty\":[]}}", obj.ToJson(CrystalJsonSettings.JsonCompact));
			// An indented round trip parses back to a value equal to the original.
			Assert.Equal(obj, CrystalJson.Parse(obj.ToJson(CrystalJsonSettings.JsonIndented)));
			// WithoutNullMembers drops "none": null but keeps the empty array.
			Assert.Equal("{\"name\":\"a \\\"b\\\"\\né\",\"n\":[1,-2.5,3e2],\"ok\":true,\"sub\":{\"empty\":[]}}", obj.ToJson(CrystalJsonSettings.JsonCompact.WithoutNullMembers()));
		}

		[Fact]
		public void Malformed_Documents_Raise_The_Parser_Error()
		{
			var error = Assert.Throws<JsonSyntaxException>(() => CrystalJson.Parse("{\n  \"a\": [1, 2,]\n}"));
			Assert.Contains("line 2", error.Message);
			// Trailing text after the document, a repeated key and an unclosed string are also
			// syntax errors.
			Assert.Throws<JsonSyntaxException>(() => CrystalJson.Parse("{\"a\": 1} x"));
			Assert.Throws<JsonSyntaxException>(() => CrystalJson.Parse("{\"a\": 1, \"a\": 2}"));
			Assert.Throws<JsonSyntaxException>(() => CrystalJson.Parse("\"unterminated"));
			// lax settings read trailing commas, and comments are always skipped
			Assert.Equal(2, CrystalJson.Parse("/* c */ [1, 2,] // end", CrystalJsonSettings.JsonCompatibleLax).AsArray().Count);
			// Empty input gives null from ParseObject rather than an error.
			Assert.Null(CrystalJson.ParseObject(""));
		}

		[Fact]
		public void Typed_Getters_Handle_Missing_Null_And_Mistyped_Fields()
		{
			var obj = CrystalJson.ParseObject("{ \"count\": \"12\", \"when\": \"2024-05-06T07:08:09Z\", \"kind\": \"Tuesday\", \"null\": null, \"flag\": 1 }");

			// Getters convert between JSON kinds: the string "12" becomes an int, an ISO string a
			// UTC DateTime, a name an enum value, and 1 gives true.
			Assert.Equal(12, obj.Get<int>("count"));
			Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), obj.Get<DateTime>("when"));
			Assert.Equal(DayOfWeek.Tuesday, obj.Get<DayOfWeek>("kind"));
			Assert.True(obj.Get<bool>("flag"));
			// A missing field gives the type's default unless a default is passed.
			Assert.Equal(0, obj.Get<int>("missing"));
			Assert.Null(obj.Get<int?>("null"));
			Assert.Equal(7, obj.Get<int>("missing", 7));
			Assert.Null(obj.Get<string>("missing", false));
			Assert.True(obj["missing"].IsNullOrMissing());
			// With required set, the exception message quotes the missing field's name.
			Assert.Contains("'missing'", Assert.Throws<JsonBindingException>(() => obj.Get<string>("missing", true)).Message);
			// required also refuses an explicit null.
			Assert.Throws<JsonBindingException>(() => obj.Get<string>("null", required: true));
			// the forms that callers name otherwise, over the same rule
			Assert.Equal("12", obj.Get<string>("count", isMandatory: true));
			Assert.Throws<JsonBindingException>(() => obj.Get<string>("missing", isMandatory: true));
			Assert.Null(obj.Get<string>("null", allowNull: true));
			Assert.Throws<JsonBindingException>(() => obj.Get<string>("null", allowNull: false));
			Assert.Throws<JsonBindingException>(() => obj.Get<string>("missing", checkNotNull: true));
			// nonEmpty also rejects an empty string.
			Assert.Throws<JsonBindingException>(() => CrystalJson.ParseObject("{ \"id\": \"\" }").Get<string>("id", nonEmpty: true));
			Assert.Throws<JsonBindingException>(() => obj.GetObject("missing", isMandatory: true));
			// ensureCreated false returns null for a missing object, while true creates it, so a
			// later plain GetObject returns that same instance.
			Assert.Null(obj.GetObject("missing", ensureCreated: false));
			Assert.Same(obj.GetObject("sub", ensureCreated: true), obj.GetObject("sub"));
			Assert.Throws<JsonBindingException>(() => obj["null"].AsObject(checkNotNull: true));
			// A date string cannot become an int, and a string cannot be viewed as an object.
			Assert.Throws<JsonBindingException>(() => obj.Get<int>("when"));
			Assert.Throws<JsonBindingException>(() => obj["count"].AsObject());
			// true converts to the number 1.0, but an object has no integer value.
			Assert.Equal(1.0, CrystalJson.Parse("true").ToDouble());
			Assert.Throws<JsonBindingException>(() => CrystalJson.Parse("{}").ToInt32());
		}

		[Fact]
		public void Classes_Are_Written_And_Bound_Under_Their_JsonProperty_Names()
		{
			var infos = new AuthInfos
			{
				Device = new[] { "badge" },
				LoginModeConfig = new LoginModeConfiguration { Azure = new List<LoginModeAzureConfiguration> { new LoginModeAzureConfiguration { Identifier = "az", TenantId = "t1" } } },
			};

			// Members are written under their declared JSON names, so Identifier appears as "id",
			// and null members such as Sso are left out.
			var json = CrystalJson.Serialize(infos, CrystalJsonSettings.JsonCompact.WithoutNullMembers());
			Assert.Equal("{\"device\":[\"badge\"],\"loginModeConfig\":{\"azure\":[{\"id\":\"az\",\"tenantId\":\"t1\"}]}}", json);

			var back = CrystalJson.Deserialize<AuthInfos>(json);
			Assert.Equal(new[] { "badge" }, back.Device);
			Assert.Null(back.Sso);
			Assert.Equal("t1", back.LoginModeConfig.Azure[0].TenantId);
			// FromObject builds the same tree without going through text.
			Assert.Equal("az", JsonObject.FromObject(infos)["loginModeConfig"]["azure"][0]["id"].ToString());
		}

		[Fact]
		public void Settings_Change_Enums_Dates_And_Names()
		{
			var value = new Dictionary<string, object> { ["Day"] = DayOfWeek.Friday, ["At"] = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc) };

			// By default enums are written as numbers, and UTC dates in round-trip form with seven
			// fraction digits and Z.
			Assert.Equal("{\"Day\":5,\"At\":\"2020-01-02T03:04:05.0000000Z\"}", CrystalJson.Serialize(value, CrystalJsonSettings.JsonCompact));
			Assert.Equal("{\"Day\":\"Friday\",\"At\":\"2020-01-02T03:04:05.0000000Z\"}", CrystalJson.Serialize(value, CrystalJsonSettings.JsonCompact.WithEnumAsStrings()));
			// The JavaScript settings write unquoted member names and single-quoted strings;
			// whitespace is stripped before comparing because the indented layout is not under
			// test.
			Assert.Equal("{day:'Friday'}", CrystalJson.Serialize(new { Day = DayOfWeek.Friday }, CrystalJsonSettings.JavaScriptIndented.WithEnumAsStrings().CamelCased()).Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", ""));
			// WithoutCaseOnFields makes field lookup ignore case, so "id" finds "ID".
			Assert.Equal("1", CrystalJson.ParseObject("{\"ID\": 1}", CrystalJsonSettings.Json.WithoutCaseOnFields()).Get<string>("id"));
		}

		[Fact]
		public void Values_Go_To_Files_Streams_And_Buffers_And_Back()
		{
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
			try
			{
				// The file goes to a unique temporary path and is deleted in finally even when an
				// assertion fails.
				CrystalJson.SaveTo(path, new Dictionary<string, int[]> { ["a"] = new[] { 1, 2 } }, CrystalJsonSettings.JsonIndented);
				Assert.Equal(new[] { 1, 2 }, CrystalJson.LoadFrom<Dictionary<string, int[]>>(path)["a"]);
				Assert.Equal(2, CrystalJson.ParseObjectFrom(path).GetArray("a").Count);
				File.WriteAllText(path, "");
				// An empty file gives null; with the third argument set to true, the call throws
				// instead.
				Assert.Null(CrystalJson.ParseObjectFrom(path));
				Assert.Throws<JsonBindingException>(() => CrystalJson.ParseObjectFrom(path, null, true));
			}
			finally
			{
				File.Delete(path);
			}

			var pool = ArrayPool<byte>.Shared;
			// The buffer is rented from the pool passed in, which is why it goes back to that pool
			// at the end.
			var buffer = CrystalJson.ToBuffer(new[] { "é" }, CrystalJsonSettings.JsonCompact, null, pool);
			Assert.Equal("[\"é\"]", buffer.ToStringUtf8());
			Assert.True(CrystalJson.MaybeJsonDocument(buffer));
			// The buffer's UTF-8 bytes parse directly, without first becoming a string.
			Assert.Equal("é", CrystalJson.Parse(buffer).AsArray().Get<string>(0));
			pool.Return(buffer.Array);
		}

		public interface IShape { }

		public sealed class Circle : IShape { public double Radius; }

		/// <summary>
		/// ClassId gives Square a short tag, while Circle has no attribute and is tagged with its
		/// full type name.
		/// </summary>
		[JsonType(BaseType = typeof(IShape), ClassId = "square")]
		public sealed class Square : IShape { public double Side { get; set; } }

		[Fact]
		public void Items_Declared_Under_An_Interface_Carry_Their_Class_Id()
		{
			var shapes = new List<IShape> { new Circle { Radius = 1.5 }, new Square { Side = 2 } };

			var json = CrystalJson.Serialize(shapes, CrystalJsonSettings.JsonCompact);
			// Each item under the interface carries a _class member ahead of its own fields.
			Assert.Equal("[{\"_class\":\"" + typeof(Circle).FullName + "\",\"Radius\":1.5},{\"_class\":\"square\",\"Side\":2}]", json);

			var back = CrystalJson.Deserialize<List<IShape>>(json);
			Assert.Equal(1.5, Assert.IsType<Circle>(back[0]).Radius);
			Assert.Equal(2, Assert.IsType<Square>(back[1]).Side);
			// Binding to the interface fails with no _class member and with an unknown tag.
			Assert.Throws<JsonBindingException>(() => CrystalJson.Deserialize<IShape>("{\"Radius\":1}"));
			Assert.Throws<JsonBindingException>(() => CrystalJson.Deserialize<IShape>("{\"_class\":\"nothing\"}"));
		}

		[Fact]
		public void Pack_And_Bind_Hooks_Of_A_Type_Are_Used()
		{
			var status = (PrtSubUnitStatusTc) 5;

			// The value is written as the number 5, and the text "five" is refused when reading it
			// back.
			Assert.Equal("5", JsonValue.FromValue(status).ToJson());
			// Serialize with no settings uses the spaced default layout seen earlier.
			Assert.Equal("{ \"s\": 5 }", CrystalJson.Serialize(new Dictionary<string, PrtSubUnitStatusTc> { ["s"] = status }));
			Assert.Equal(5, (int) CrystalJson.Deserialize<PrtSubUnitStatusTc>("5"));
			Assert.Throws<JsonBindingException>(() => CrystalJson.Deserialize<PrtSubUnitStatusTc>("\"five\""));

			// a type's own static JsonSerialize writes it, as its JsonDeserialize reads it: the sync list that a slave sends its master, with its time to live in seconds
			var list = new Renvolia.Watchdoc.Servers.SyncOperationList("SRVB", "g-1") { TTL = TimeSpan.FromHours(1) };
			string json = CrystalJson.Serialize(list);
			// 3600 is one hour in seconds, and the null Serial is written rather than left out.
			Assert.Equal("{ \"Server\": \"SRVB\", \"Id\": \"g-1\", \"Serial\": null, \"TTL\": 3600, \"Items\": [] }", json);
			Assert.Equal(TimeSpan.FromHours(1), CrystalJson.Deserialize<Renvolia.Watchdoc.Servers.SyncOperationList>(json).TTL);
		}
	}
}
