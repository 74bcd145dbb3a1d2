using System.IO;
using Renvolia.IO;
using Renvolia.Watchdoc.PDL.HP.PCLXL.Parse;
using Xunit;

namespace Renvolia.Tests.PDL
{
	/// <summary>The byte classes and attribute lists of a PCL XL stream, that the analysis and the spool edition read</summary>
	public class PCLXLStreamTests
	{
		[Fact]
		public void The_Attributes_Before_An_Operator_Are_Read_Into_The_Stack()
		{
			// uint16 2 PageCopies, ubyte 1 DuplexPageMode, uint16_xy (600,300) UnitsPerMeasure, BeginPage
			var bytes = new byte[] { 0xC1, 0x02, 0x00, 0xF8, 0x31, 0xC0, 0x01, 0xF8, 0x35, 0xD1, 0x58, 0x02, 0x2C, 0x01, 0xF8, 0x89, 0x43 };
			var stream = new BufferedBinaryStream(new MemoryStream(bytes));
			var stack = new PCLXLStack(stream);
			PCLXLValue value = null;
			int b;
			while ((b = stream.ReadByte()) != -1)
			{
				switch (PCLXLParser.HP_tagValueMap[b])
				{
					case PCLXLParser.EventType.Value: value = stack.ReadValue(b, stream); break;
					case PCLXLParser.EventType.Attribute: stack[stream.ReadByte()] = value; break;
					case (int)PCLXLTag.OperatorTag: Assert.Equal("BeginPage", PCLXLParser.HP_OpValueMap[b]); break;
					default: Assert.Fail("unexpected byte " + b); break;
				}
			}

			Assert.Equal(3, stack.Count);
			Assert.Equal(2, stack[PCLXLAttribute.PageCopies].x);
			Assert.Equal(1, stack.GetValue(PCLXLAttribute.DuplexPageMode).x);
			var xy = stack.GetValue(0x89);
			Assert.True(xy.IsXY);
			Assert.Equal(600, xy.x);
			Assert.Equal(300, xy.y);
		}

		[Fact]
		public void Each_Byte_Has_The_Class_Of_The_Specification()
		{
			Assert.Equal((int)PCLXLTag.NothingTag, PCLXLParser.HP_tagValueMap[0x20]);
			Assert.Equal((int)PCLXLTag.TagPrefix, PCLXLParser.HP_tagValueMap[0x1B]);
			Assert.Equal((int)PCLXLTag.StreamBindingIDAndTypeByte, PCLXLParser.HP_tagValueMap[')']);
			Assert.Equal((int)PCLXLTag.DataValue, PCLXLParser.HP_tagValueMap[0xE5]);
			Assert.Equal((int)PCLXLTag.EmbeddedData4Byte, PCLXLParser.HP_tagValueMap[0xFA]);
			Assert.Equal((int)PCLXLTag.EmbeddedData1Byte, PCLXLParser.HP_tagValueMap[0xFB]);
			// reserved data types and tags belong to no class
			Assert.Equal(-1, PCLXLParser.HP_tagValueMap[0xC6]);
			Assert.Equal(-1, PCLXLParser.HP_tagValueMap[0xF0]);
			// an operator code that no operator uses is still an operator, logged by its code
			Assert.Equal((int)PCLXLTag.OperatorTag, PCLXLParser.HP_tagValueMap[0x45]);
			Assert.Equal("0x45", PCLXLParser.HP_OpValueMap[0x45]);
		}
	}
}
