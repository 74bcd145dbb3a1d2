namespace Renvolia.Web.Hosting
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Net.Sockets;
	using System.Net;
	using System.Collections.Generic;
	using Renvolia.Web.Client;
	using Renvolia.Reactive.Disposables;
	using Renvolia.Threading;
	using JetBrains.Annotations;

	/// <summary>Proxy Server End Point that uses client connections made to the server itself</summary>
	[PublicAPI, DebuggerDisplay("Count={m_clients.Count}")]
	public class DspReversedHostEndPoint : IDspServerEndPoint, IObservable<Socket>, IDisposable
	{
		/// <summary>Dictionary of alive clients that have re-connected to this endpoint (as host)</summary>
		private Dictionary<Socket, DspWebClient> m_clients = new Dictionary<Socket, DspWebClient>();

		/// <summary>
		/// At most one observer at a time; see Subscribe.
		/// </summary>
		private IObserver<Socket> m_observer;

		/// <summary>Always <see cref="DspEndPointRoles.ReverseHost"/></summary>
		public DspEndPointRoles Roles { get { return DspEndPointRoles.ReverseHost; } }

		/// <summary>Always <see cref="IPAddress.None"/></summary>
		public IPAddress Address => IPAddress.None;

		/// <summary>Always 0 because the host is not listening for incoming connections</summary>
		public int ListeningPort => 0;

		/// <summary>Always 0 because the host is not listening for incoming connections</summary>
		public int PublicPort => 0;

		/// <summary>Always <see langword="false"/>, because it is not possible to establish SSL/TLS connections from the client when behind a reverse proxy</summary>
		public bool Secure => false;


		/// <summary>Always null, because the host is not listening for incoming connections</summary>
		public IPEndPoint GetLocalAddress()
		{
			return null;
		}

		/// <summary>Always null</summary>
		System.Security.Cryptography.X509Certificates.X509Certificate2 IDspServerEndPoint.SslCertificate { get { return null; } }

		/// <summary>Always null</summary>
		string IDspServerEndPoint.SslCertId { get { return null; } }

		/// <summary>Always throws an exception</summary>
		void IDspServerEndPoint.LoadSslCertificate(string certId, string p12Path, string password)
		{
			throw new NotSupportedException();
		}

		/// <summary>Always throws an exception</summary>
		void IDspServerEndPoint.LoadSslCertificate(string certId, Stream p12, string password)
		{
			throw new NotSupportedException();
		}

		/// <summary>Always throws an exception</summary>
		void IDspServerEndPoint.UseSslCertificate(string certId, System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
		{
			throw new NotSupportedException();
		}

		/// <summary>Always throws an exception</summary>
		System.Security.Cryptography.X509Certificates.X509Certificate IDspServerEndPoint.GetClientSslCertificate(Stream clientStream)
		{
			throw new NotSupportedException();
		}

		/// <inheritdoc />
		public bool Opened => m_clients != null;

		/// <summary>Initialize the pool of clients</summary>
		public void Open()
		{
			if (m_clients == null)
			{
				m_clients = new Dictionary<Socket, DspWebClient>();
			}
		}

		/// <summary>Clear the pool of clients</summary>
		public void Close()
		{
			Dispose(true);
		}

		/// <inheritdoc />
		public IDisposable Subscribe(IObserver<Socket> observer)
		{
			// Subscribing the same observer again is allowed. A different observer is refused
			// until the current subscription is disposed.
			if (m_observer != null && !object.ReferenceEquals(observer, m_observer)) throw new InvalidOperationException("Endpoints only support one Observer at a time!");
			m_observer = observer;
			return Renvolia.Reactive.Disposables.Disposable.Create(() =>
			{
				// A subscription that has already been replaced cannot clear a newer observer.
				if (object.ReferenceEquals(m_observer, observer)) m_observer = null;
			});
		}

		/// <summary>Register a client that just connected to the server</summary>
		internal void AdoptReversedClient(DspWebClient client)
		{
			var socket = client.Connection.Socket;
			// Requires the endpoint to be open. Add throws if this socket is already registered.
			m_clients.Add(socket, client);
			// The client is registered before the observer is notified, so
			// GetConnectionStreamAsync can find the socket from inside OnNext.
			m_observer?.OnNext(socket);
		}

		/// <summary>Return the associated stream for a specific client</summary>
		public Task<Stream> GetConnectionStreamAsync(Socket socket, TimeoutTokenSource timeoutSource)
		{
			timeoutSource.Timeout.ThrowIfCanceled();

			if (!m_clients.TryGetValue(socket, out var cnx))
				return Task.FromException<Stream>(new ArgumentException("This socket was not handled by this endpoint or as already been closed", nameof(socket)));

			if (!cnx.Connected)
				return Task.FromException<Stream>(new InvalidOperationException("The client has already been disconnected"));

			// Returns the existing connection stream with no TLS wrapping; Secure is always false
			// here.
			return Task.FromResult<Stream>(cnx.Connection.Stream);
		}

		/// <summary>Cleanup a client that has disconnected</summary>
		public void CloseConnectionStream(Socket socket, Stream stream, bool aborted)
		{
			// Unknown or already removed sockets are ignored, so closing the same socket twice
			// does nothing.
			if (!m_clients.TryGetValue(socket, out var cnx)) return;
			// Should we disconnect ?
			if (cnx.Connected) cnx.Disconnect();
			m_clients.Remove(socket);
		}

		/// <inheritdoc />
		public void Dispose()
		{
			this.Close();
			GC.SuppressFinalize(this);
		}

		/// <inheritdoc />
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The observer is completed only on explicit disposal. Because m_observer is
				// cleared below, calling Close a second time completes nothing.
				m_observer?.OnCompleted(); // nothing more will happen !
			}
			m_observer = null;
			m_clients = null;
		}

	}

}
