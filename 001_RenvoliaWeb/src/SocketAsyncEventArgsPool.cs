/*
 * Keeps reusable SocketAsyncEventArgs on a stack. Push and Pop lock the stack itself so several
 * threads can share it, Pop on an empty pool throws from Stack.Pop, and Push rejects null.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Renvolia.Web
{
	using Renvolia.Diagnostics.Contracts;

	[Obsolete]
	public class SocketAsyncEventArgsPool
	{
		int _nextTokenId;
		Stack<SocketAsyncEventArgs> m_pool = null;

		public SocketAsyncEventArgsPool(int capacity)
		{
			m_pool = new Stack<SocketAsyncEventArgs>(capacity);
		}

		public int Count { get { return m_pool.Count; } }

		public void Push(SocketAsyncEventArgs item)
		{
			if (item == null) { throw new InvalidOperationException("item cannot be null."); }
			// We can have mulitiple threads so we have to lock the stuff up.
			lock (m_pool)
			{
				m_pool.Push(item);
			}
		}
		public SocketAsyncEventArgs Pop()
		{
			lock (m_pool)
			{
				return m_pool.Pop();
			}
		}

	}
}
