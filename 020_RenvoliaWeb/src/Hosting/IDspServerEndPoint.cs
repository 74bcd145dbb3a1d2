namespace Renvolia.Web.Hosting
{
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading.Tasks;
	using Renvolia.Threading;

	/// <summary>End point on which a <see cref="DspWebServer"/> receives its client connections (published as sockets to its observers)</summary>
	public interface IDspServerEndPoint : IObservable<Socket>
	{
		DspEndPointRoles Roles { get; }

		/// <summary>Local address to which the end point is bound</summary>
		IPAddress Address { get; }

		/// <summary>Port on which the end point is listening</summary>
		int ListeningPort { get; }

		/// <summary>Port seen by the clients</summary>
		int PublicPort { get; }

		/// <summary>True if the clients connect with SSL</summary>
		bool Secure { get; }

		bool Opened { get; }

		IPEndPoint GetLocalAddress();

		/// <summary>Starts accepting connections</summary>
		void Open();

		/// <summary>Stops accepting connections</summary>
		void Close();

		/// <summary>Returns the stream of a client connection (after the SSL handshake, if the end point is secure)</summary>
		Task<Stream> GetConnectionStreamAsync(Socket socket, TimeoutTokenSource timeoutSource);

		void CloseConnectionStream(Socket socket, Stream stream, bool aborted);

		X509Certificate2 SslCertificate { get; }

		string SslCertId { get; }

		void LoadSslCertificate(string certId, string p12Path, string password);

		void LoadSslCertificate(string certId, Stream p12, string password);

		void UseSslCertificate(string certId, X509Certificate2 certificate);

		/// <summary>Certificate sent by the client, or null</summary>
		X509Certificate GetClientSslCertificate(Stream clientStream);
	}

}
