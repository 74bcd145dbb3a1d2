/*
 * Checks the argument-checking and throw-helper API: which exception type each check raises, which
 * parameter name it carries and where its bounds fall. Several tests go through real callers (a
 * stream wrapper, mail settings, BigArray) to confirm that each passes its own parameter name on.
 * Assertion failures raise ContractException, whose UserMessage and Message carry different texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvolia.Collections;
using Renvolia.Crypto;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO;
using Renvolia.Networking;
using Xunit;

namespace Renvolia.Tests.Diagnostics
{
	public class ContractTests
	{

		[Fact]
		public void Null_Checks_Throw_ArgumentNullException_With_The_Callers_Parameter_Name()
		{
			// The names asserted are the callers' own constructor or factory parameters, not the
			// check's parameters.
			Assert.Equal("parentStream", Assert.Throws<ArgumentNullException>(() => new ActOnDisposeStream(null, _ => { })).ParamName);
			Assert.Equal("smtpServer", Assert.Throws<ArgumentNullException>(() => MailSettings.Create(null)).ParamName);

			// Without a name, the text of the argument stands for it; the extension form takes the name given.
			string serverId = null;
			Assert.Equal("serverId", Assert.Throws<ArgumentNullException>(() => Contract.NotNull(serverId)).ParamName);
			Assert.Equal("tableName", Assert.Throws<ArgumentNullException>(() => serverId.NotNull("tableName")).ParamName);
			// ValueNotNull reports the fixed name "value" and returns its argument when that is
			// not null.
			Assert.Equal("value", Assert.Throws<ArgumentNullException>(() => Contract.ValueNotNull<string>(null)).ParamName);
			Assert.Equal("x", Contract.ValueNotNull("x"));
		}

		[Fact]
		public void Empty_Or_Blank_Values_Throw_ArgumentException()
		{
			// An empty string is rejected with plain ArgumentException, while null above gave
			// ArgumentNullException.
			Assert.Equal("smtpServer", Assert.Throws<ArgumentException>(() => MailSettings.Create("")).ParamName);
			Assert.Throws<ArgumentException>(() => Contract.NotNullOrEmpty(new int[0], "items"));
			Assert.Throws<ArgumentException>(() => Contract.NotNullOrEmpty(new List<int>(), "items"));
			// Slice.Empty and Slice.Nil differ: an empty slice fails as ArgumentException, a nil
			// one as ArgumentNullException.
			Assert.Throws<ArgumentException>(() => Contract.NotNullOrEmpty(Slice.Empty, "compressed"));
			Assert.Throws<ArgumentNullException>(() => Contract.NotNullOrEmpty(Slice.Nil, "compressed"));
			// Whitespace-only text fails, while whitespace around real text passes below.
			Assert.Throws<ArgumentException>(() => Contract.NotNullOrWhiteSpace(" \t", "id"));
			Assert.Throws<ArgumentNullException>(() => Contract.NotNullOrWhiteSpace(null, "id"));
			Contract.NotNullOrWhiteSpace(" a ", "id");
		}

		[Fact]
		public void Range_Checks_Throw_ArgumentOutOfRangeException_Past_Their_Bound()
		{
			// GreaterThan is strict, so 0 against 0 fails, and the given text leads the exception
			// message.
			var ex = Assert.Throws<ArgumentOutOfRangeException>(() => Contract.GreaterThan(0, 0, "port", "Port must be greater than zero"));
			Assert.Equal("port", ex.ParamName);
			Assert.StartsWith("Port must be greater than zero", ex.Message);

			Assert.Throws<ArgumentOutOfRangeException>(() => Contract.Positive(-1, "count"));
			Assert.Throws<ArgumentOutOfRangeException>(() => Contract.Positive(TimeSpan.FromTicks(-1), "delay"));
			// LessThan is strict too: 5 is not below 5.
			Assert.Throws<ArgumentOutOfRangeException>(() => Contract.LessThan(5, 5, "begin"));
			// Between is inclusive at both ends: 11 fails while 0 and 10 pass below.
			Assert.Throws<ArgumentOutOfRangeException>(() => Contract.Between(11, 0, 10, "level"));
			// NotEqualTo raises the base ArgumentException, not a range exception.
			Assert.Throws<ArgumentException>(() => Contract.NotEqualTo(Guid.Empty, Guid.Empty, "id"));

			// Zero is positive enough (an empty count or offset), and equal values pass the inclusive checks.
			Contract.Positive(0, "count");
			Contract.LessOrEqual(5, 5, "size");
			Contract.GreaterOrEqual(1, 1, "workers");
			Contract.Between(10, 0, 10, "level");
			Contract.Between(0, 0, 10, "level");
		}

		[Fact]
		public void Buffer_Checks_Name_The_Argument_At_Fault()
		{
			var array = new BigArray<int>(10);
			array[2] = 42;

			// Copying 3 items at index 2 into a 4-slot array would need 5 slots, and the blame
			// goes to the destination.
			Assert.Equal("destination", Assert.Throws<ArgumentException>(() => array.CopyTo(new int[4], 2, 3)).ParamName);
			Assert.Equal("destination", Assert.Throws<ArgumentNullException>(() => array.CopyTo(null, 0, 1)).ParamName);
			Assert.Equal("index", Assert.Throws<ArgumentOutOfRangeException>(() => array.CopyTo(new int[4], -1, 1)).ParamName);
			Assert.Equal("count", Assert.Throws<ArgumentOutOfRangeException>(() => array.CopyTo(new int[4], 0, -1)).ParamName);

			var copy = new int[4];
			// With index 0 and count 4, the 42 set at position 2 ends up at copy[2].
			array.CopyTo(copy, 0, 4);
			Assert.Equal(42, copy[2]);
		}

		[Fact]
		public void Assertions_Throw_ContractException_With_The_Callers_Message()
		{
			// Assert keeps the caller's text in UserMessage, while Fail's text is the exception's
			// Message.
			Assert.Equal("Property FirstName is mandatory.", Assert.Throws<ContractException>(() => Contract.Assert(false, "Property FirstName is mandatory.")).UserMessage);
			Assert.Equal("Property TotalQuantity cannot exceed 99.", Assert.Throws<ContractException>(() => Contract.Fail("Property TotalQuantity cannot exceed 99.")).Message);

			// Without a message, the failed condition is told.
			int level = -1;
			var ex = Assert.Throws<ContractException>(() => Contract.Requires(level >= 0));
			// UserMessage stays null here; the condition text appears only in Message.
			Assert.Null(ex.UserMessage);
			Assert.Contains("level >= 0", ex.Message);
			Assert.Throws<ContractException>(() => Contract.Ensures(level >= 0));
			// A true condition passes without throwing.
			Contract.Assert(level < 0);
		}

		[Fact]
		public void Failure_Helpers_Return_The_Exception_For_The_Caller_To_Throw()
		{
			// These return the exception instead of throwing it; ObjectDisposedException takes the
			// object and names its type.
			Assert.Equal("createdAt", Assert.IsType<ArgumentException>(Contract.FailArgumentForbidden("createdAt", default(DateTime))).ParamName);
			Assert.Equal("secretBytes", Assert.IsType<ArgumentNullException>(Contract.FailArgumentNull("secretBytes")).ParamName);
			Assert.Equal(nameof(MemoryStream), Assert.IsType<ObjectDisposedException>(Contract.ObjectDisposedException(new MemoryStream())).ObjectName);

			// ThrowHelper takes the parameter name first, and formats a message that has arguments.
			var arg = ThrowHelper.ArgumentException("id", "The required Filter 'X' was not found.");
			Assert.Equal("id", arg.ParamName);
			Assert.StartsWith("The required Filter 'X' was not found.", arg.Message);
			// Format arguments are applied; with none, the braces stay as written.
			Assert.Equal("Invalid state Closed", ThrowHelper.InvalidOperationException("Invalid state {0}", "Closed").Message);
			Assert.Equal("No {0} here", ThrowHelper.InvalidOperationException("No {0} here").Message);
			// ThrowObjectDisposedException throws rather than returns, and formats its message
			// from the arguments.
			Assert.StartsWith("Data store A already disposed", Assert.Throws<ObjectDisposedException>(() => ThrowHelper.ThrowObjectDisposedException(this, "Data store {0} already disposed", "A")).Message);
		}

		[Fact]
		public void A_Disposed_Stream_Throws_ObjectDisposedException_Naming_Its_Type()
		{
			// A 4-byte window starting at offset 2 of an 8-byte stream, so a read of 8 returns
			// only 4.
			var stream = new PartialRealOnlyStream(new MemoryStream(new byte[8]), 2, 4);
			Assert.Equal(4, stream.Read(new byte[8], 0, 8));
			stream.Dispose();
			// After Dispose, the reported object name is the stream type's name.
			Assert.Equal(nameof(PartialRealOnlyStream), Assert.Throws<ObjectDisposedException>(() => stream.Read(new byte[8], 0, 8)).ObjectName);
		}

		[Fact]
		public void A_Stream_Slice_Seeks_Back_From_Its_End_With_A_Negative_Offset()
		{
			var stream = new PartialRealOnlyStream(new MemoryStream(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7 }), 2, 4);
			// One back from the end of the 4-byte window is position 3, which maps to byte 5 of
			// the underlying stream (2 + 3).
			Assert.Equal(3, stream.Seek(-1, SeekOrigin.End));
			Assert.Equal(5, stream.ReadByte());
			Assert.Equal(4, stream.Seek(0, SeekOrigin.End));
			// Positions past the window's end are refused with ArgumentException.
			Assert.Throws<ArgumentException>(() => stream.Seek(1, SeekOrigin.End));
		}

	}
}
