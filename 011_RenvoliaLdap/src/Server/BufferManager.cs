/*
 * Hands out fixed-size slices of one byte array to SocketAsyncEventArgs. Initialize must run
 * before SetBuffer. SetBuffer reuses offsets returned by FreeBuffer before it carves new slices.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace Renvolia.Ldap.Server
{
	public class BufferManager
	{
		int _totalBytes;

		byte[] _buffer;

		Stack<int> _freeIndexPool;

		int _currentIndex;

		int _bufferSize;

		/// <summary>
		/// Static, so every BufferManager instance takes this same lock.
		/// </summary>
		static object _lockObject = new object();

		public BufferManager(int totalBytes, int bufferSize)
		{
			_currentIndex = 0;
			_totalBytes = totalBytes;
			_bufferSize = bufferSize;
			_freeIndexPool = new Stack<int>();
		}

		public void Initialize()
		{
			lock (_lockObject)
			{
				_buffer = new byte[_totalBytes];
			}
		}

		// Returns false if all the buffer is already used
		public bool SetBuffer(SocketAsyncEventArgs eventArgs)
		{
			lock (_lockObject)
			{
				if (_freeIndexPool.Count > 0)
				{
					eventArgs.SetBuffer(_buffer, _freeIndexPool.Pop(), _bufferSize);
				}
				else
				{
					// With totalBytes 1000 and bufferSize 300, slices go to offsets 0, 300 and
					// 600. At _currentIndex 900 the test 700 < 900 holds, so no slice is given.
					if ((_totalBytes - _bufferSize) < _currentIndex)
					{
						return false;
					}
					eventArgs.SetBuffer(_buffer, _currentIndex, _bufferSize);
					_currentIndex += _bufferSize;
				}
			}
			return true;
		}

		public void FreeBuffer(SocketAsyncEventArgs eventArgs)
		{
			lock (_lockObject)
			{
				_freeIndexPool.Push(eventArgs.Offset);
				eventArgs.SetBuffer(null, 0, 0);
			}
		}
	}
}
