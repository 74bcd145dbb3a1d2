/*
 * Holds a byte array being sent or received with its progress counters. Only Send data sets the
 * counts from the array, and Reset restores the state left by the parameterless constructor.
 */
namespace Renvolia.Ldap.Server
{
	public class DataHolder
	{
		public byte[] Data;

		public int TotalBytesCount;

		public DataHolderDirection Direction;

		public int RemainingBytesCount;

		public int Offset;

		public enum DataHolderDirection
		{
			/// <summary>
			/// for received data
			/// </summary>
			Receive,

			/// <summary>
			///  to send to client
			/// </summary>
			Send
		}

		public DataHolder()
			: this(null)
		{
		}

		public DataHolder(byte[] data, DataHolderDirection direction = DataHolderDirection.Receive)
		{
			Data = data;
			Direction = direction;
			Offset = 0;
			// new DataHolder(new byte[10], Send) starts with TotalBytesCount and
			// RemainingBytesCount at 10. A Receive holder starts both at 0 whatever data holds.
			TotalBytesCount = data == null ? 0 : direction == DataHolderDirection.Send ? data.Length : 0;
			RemainingBytesCount = direction == DataHolderDirection.Send ? TotalBytesCount : 0;
		}

		public void Reset()
		{
			Data = null;
			TotalBytesCount = 0;
			Offset = 0;
			RemainingBytesCount = 0;
			Direction = DataHolderDirection.Receive;
		}
	}
}
