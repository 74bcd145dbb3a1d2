/*
 * Writes a header and two rows with CsvStreamWriter into memory and compares the exact text, then
 * reads that text back with CsvReader using the same settings to check that quoting survives the
 * round trip.
 */
using System;
using System.IO;
using Renvolia.Serialization.Csv;
using Xunit;

namespace Renvolia.Tests.Serialization
{
	public class CsvTests
	{
		[Fact]
		public void Lines_Written_With_Quotes_And_Separators_Are_Read_Back()
		{
			var text = new StringWriter();
			using (var csv = new CsvStreamWriter(CsvTarget.Standard, text, false))
			{
				csv.SetHeaders(new[] { "Id", "Name" });
				csv.Start();
				csv.Add(12);
				csv.Add("say \"hi\"; bye");
				csv.Add(new DateTime(2024, 5, 6, 7, 8, 9));
				csv.Commit();
				csv.Add(true);
				csv.AddNull();
				csv.Commit();
			}
			// Fields holding a quote or the separator are quoted, with inner quotes doubled; true
			// is written as 1 and a null as an empty field. The Replace makes the check
			// independent of the platform's newline.
			Assert.Equal("\"Id\";\"Name\"\r\n12;\"say \"\"hi\"\"; bye\";2024-05-06 07:08:09\r\n1;\r\n", text.ToString().Replace(Environment.NewLine, "\r\n"));

			using (var reader = new CsvReader(CsvTarget.Standard, new StringReader(text.ToString())))
			{
				// The header line comes back as an ordinary record.
				Assert.True(reader.ReadNext());
				Assert.Equal(new[] { "Id", "Name" }, reader.GetFields());
				Assert.True(reader.ReadNext());
				Assert.Equal(3, reader.FieldsCount);
				Assert.Equal("say \"hi\"; bye", reader[1]);
				Assert.True(reader.ReadNext());
				Assert.Equal(new[] { "1", "" }, reader.GetFields());
				Assert.True(reader.IsEof);
				Assert.False(reader.ReadNext());
			}
		}
	}
}
