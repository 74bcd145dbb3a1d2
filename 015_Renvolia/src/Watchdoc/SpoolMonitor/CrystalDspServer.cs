/*
 * Provides admin-only management of the certificates used by the DSP web server. It can list
 * stored certificates together with default values for a new certificate request, pick the
 * certificate for the HTTPS endpoint, delete, create self-signed ones, export a certificate or a
 * CSR, complete a CSR with the CA's reply, and import PKCS#12 or PEM material. Each public method
 * first passes the session to CheckSecurityIsAdmin, then works on 'certificate' nodes under
 * Context.ConfigCertificates, and rethrows any exception through CrystalAWD.ReportError. A stored
 * node keeps a base64 PKCS#12 blob as inner text and that blob's password in its 'key' attribute,
 * which ReadCertificateFromNode and ReadPrivateKeyFromNode use to open it again. Methods that
 * change certificates or settings end with Config.SaveLater.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Renvolia;
using Renvolia.Authentication;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.IO.Compression;
using Renvolia.Memory;
using Renvolia.Networking;
using Renvolia.Security.Certificates;
using Renvolia.Security.Certificates.X509;
using Renvolia.Serialization.Json;
using Renvolia.Tools;
using Renvolia.Tools.Crystal;
using Renvolia.Tools.Security;
using Renvolia.Web.Hosting;
using Renvolia.Web.Soap;
using Renvolia.Watchdoc.SpoolMonitor.Crystal;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	/// <summary>
	/// Keeps no per-call state; apart from the CrystalAWD instance and its context, the logger and
	/// XML writer it uses are static and shared.
	/// </summary>
	public class CrystalDspServer
	{
		public CrystalAWD Crystal { get; }

		public WatchdocContext Context { get; }

		public CrystalDspServer(CrystalAWD crystal)
		{
			this.Crystal = crystal;
			// The context is cached once here, so later calls use the environment the crystal
			// instance had at construction.
			Context = crystal.Context;
		}

		/// <summary>
		/// Builds one XML response holding the server info, the stored certificates except the
		/// internal 'tools' and 'printApi' ones, the certificate id of the HTTPS endpoint, and
		/// default values a client can send back to CreateCertificate.
		/// </summary>
		public string GetInfo(string session_id)
		{
			try
			{
				// A failed admin check throws, and the catch below reports it the same way as any
				// other failure.
				Token token = Crystal.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info(String.Format("CrystalDspServer.GetInfo() by {0}", token));
				}

				// All output goes into this one builder, and OpenResponse and CloseResponse
				// bracket every write below.
				StringBuilder sb = s_builder.OpenResponse(null);

				Crystal.OutputServerInfo(sb, false);

				s_builder.Write(sb, "<awd:certificates>", 0);

				XmlNodeList certs = Context.ConfigCertificates.SelectNodes("certificate");

				foreach (XmlNode cert in certs)
				{
					string certId = cert.GetAttribute("id");
					if (certId is "tools" or "printApi")
						continue; // skip internal certificates

					// A node with no content is logged and skipped, so it does not abort the whole
					// listing; a node with malformed content still throws.
					if (string.IsNullOrEmpty(cert.InnerText))
					{
						if (Sioux.IsWarning)
						{
							Sioux.Warning("Ignoring certificate[" + certId + "], content is empty...");
						}
						continue;
					}

					var certificate = ReadCertificateFromNode(cert);
					OutputCertificate(certificate, sb, certId, cert.GetAttribute("name"));
				}

				s_builder.Write(sb, "</awd:certificates>", 0);

				s_builder.Write(sb, "<awd:dspserver>", 0);
				// Only the first secure endpoint is reported; with no secure endpoint the value
				// written is null.
				s_builder.WriteTextNode(sb, "certificateId", Context.HttpServer.EndPoints.FirstOrDefault(ep => ep.Secure)?.SslCertId, 0);
				s_builder.Write(sb, "</awd:dspserver>", 0);

				// certificate request infos

				string serverName = Context.ConfigDsp.GetString("web/server-name", Context.ServerDns);

				List<string> altNames = Context.ConfigDsp.GetString("web/ssl-certificate-alt-names", string.Empty)
					.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
					.ToList();

				// When no alt names are configured, the defaults are the local id (or the NetBIOS
				// name) followed by the addresses resolved for the server name.
				if (altNames.Count == 0)
				{
					altNames.Add(Context.ConfigServer.GetString("local/@id", HardwareInfo.GetComputerNameNetBIOS()));  // DNS name without FQDN prefix

					// If the name cannot be resolved, Dns.GetHostAddresses throws and the whole
					// GetInfo call fails through the catch.
					var local_ips = Dns.GetHostAddresses(serverName ?? HardwareInfo.GetComputerNameDnsFullyQualified());
					var has_ipv4 = local_ips.Any(ip => ip.AddressFamily == AddressFamily.InterNetwork);
					if (has_ipv4)
					{ // if we are IPv4 connected, reject the IPv6 adresses (which appear sooner in the list)
						// The filter runs only when at least one IPv4 address exists; on an
						// IPv6-only host the list is kept as is, including loopback and link-local
						// entries.
						local_ips = local_ips.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork
							&& !IPAddress.IsLoopback(ip) && !ip.IsLinkLocal()
						).ToArray();
					}
					altNames.AddRange(local_ips.Select(ip => ip.ToString()));
				}

				s_builder.Write(sb, "<certificate-info>", 0);
				s_builder.WriteTextNode(sb, "primary-hostname", serverName, 0);
				// The names are joined with ';', one of the separators CreateCertificate splits
				// on, so this value can be posted back unchanged.
				s_builder.WriteTextNode(sb, "alt-names", String.Join(";", altNames), 0);
				// These three values equal the fallbacks CreateCertificate uses when the matching
				// tag is missing.
				s_builder.WriteTextNode(sb, "sig-algo", "SHA256", 0);
				s_builder.WriteTextNode(sb, "key-size", 2048, 0);
				s_builder.WriteTextNode(sb, "is-ca", false, 0);
				s_builder.Write(sb, "</certificate-info>", 0);


				string xml = s_builder.CloseResponse(sb);

				return xml;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDomain.GetInfo", e);
			}
		}

		/// <summary>
		/// Checks only that the id exists, stores it as web/ssl-certificate, and asks the context
		/// to start the web server; the certificate itself is not opened here.
		/// </summary>
		public void UseCertificateForDspServer(string sessionId, string certificateId)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info(String.Format("CrystalDspServer.UseCertificateForDspServer() by {0}", token));
				}

				// The existence check runs before the setting is written, so an unknown id never
				// becomes the configured certificate.
				var certNode = Context.ConfigCertificates.SelectSingleNode("certificate[@id='" + certificateId + "']");
				if (certNode == null)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Unable to set " + certificateId + " as HttpServer's certificate, certificate node not found");
					}

					throw new InvalidOperationException("CertificateNode[" + certificateId + "] not found!");
				}

				// Order: write the setting, call SaveLater, then StartDspWebServerIfPossible,
				// which runs after the new id is in the configuration.
				Context.ConfigDsp.SetString("web/ssl-certificate", certificateId);
				Config.SaveLater();
				Context.StartDspWebServerIfPossible();

			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDomain.UseCertificateForDspServer", e);
			}
		}

		/// <summary>
		/// Refuses any id that a secure endpoint currently uses; any other id, including one that
		/// does not exist, is passed to RemoveNode.
		/// </summary>
		public void DeleteCertificate(string sessionId, string certificateId)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				if (Sioux.IsInfo)
				{
					Sioux.Info(String.Format("CrystalDspServer.DeleteCertificate() by {0}", token));
				}

				// cannot deletefrom the configuration file any certificate in use by the http server
				var certs = Context.HttpServer.EndPoints
					.Where(ep => ep.Secure)
					.Select(ep => ep.SslCertId)
					.ToHashSet();

				// The set uses the default case-sensitive comparison, so an id that differs only
				// in letter case is not treated as in use.
				if (certs.Contains(certificateId))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("cannot delete certificate[" + certificateId + "] it is used by the HttpServer");
					}

					throw new InvalidOperationException("Certificate[" + certificateId + "] is currently used by httpServer");
				}

				Context.ConfigCertificates.RemoveNode("certificate[@id='" + certificateId + "']");
				Config.SaveLater();
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDomain.DeleteCertificate", e);
			}
		}

		/// <summary>
		/// Reads a certificate-info document of the shape GetInfo emits, generates a self-signed
		/// PKCS#12 protected by a random password, and stores it as a new certificate node.
		/// </summary>
		public void CreateCertificate(string sessionId, string xml)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo)
				{
					Sioux.Info(String.Format("CrystalDspServer.CreateCertificate() by {0}", token));
				}

				XmlDocument doc = new XmlDocument();
				// Clearing the resolver stops LoadXml from fetching external DTDs or entities
				// referenced by the posted document.
				doc.XmlResolver = null;
				doc.LoadXml(xml);

				XmlNode certInfo = doc.SelectSingleNode("/certificate-info");

				// Without an id attribute, the id becomes 'cert_' followed by a new GUID, so each
				// such call gets a distinct id.
				string certId = certInfo.GetAttribute("id", string.Format("cert_{0}", Guid.NewGuid()));

				string primaryHostName = doc.GetTag("/certificate-info/primary-hostname");
				// Alt names are split the same way as in GetInfo, on ';' or ',' with empty entries
				// dropped.
				List<string> altNames = doc.GetTag("/certificate-info/alt-names", string.Empty)
					.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
					.ToList();

				string sigAlgorithm = doc.GetTag("/certificate-info/sig-algo", "SHA256");
				int keySize = doc.GetTagInt("/certificate-info/key-size", 2048);
				bool isCertification = doc.GetTagBool("/certificate-info/is-ca", false);

				// This password only protects the generated PKCS#12 blob; it is stored next to the
				// blob in the 'key' attribute so the readers below can open it.
				string password = SecurityExtensions.GeneratePassword();

				byte[] p12 = DspWebServer.CreateNewSelfSignedCertificate(
				   primaryHostName,
				   password,
				   altNames,
				   sigAlgorithm,
				   keySize,
				   isCertification);

				// The new node follows the layout the readers expect: the base64 blob as inner
				// text and its password in 'key'.
				XmlNode xmlCertNode = Context.ConfigCertificates.CreateNode("certificate");
				xmlCertNode.SetAttribute("id", certId);
				xmlCertNode.SetAttribute("key", password);
				xmlCertNode.SetAttribute("issued", DateTime.Now);
				xmlCertNode.SetAttribute("self-signed", true);
				xmlCertNode.InnerText = Convert.ToBase64String(p12);

				Config.SaveLater();

			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDomain.CreateCertificate", e);
			}
		}

		/// <summary>
		/// Returns only the public certificate in DER form, with no private key; an unknown id
		/// gives an empty array instead of an exception.
		/// </summary>
		public byte[] ExportCertificate(string sessionId, string certificateId)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo)
				{
					Sioux.Info(String.Format("CrystalDspServer.ExportCertificate() by {0}", token));
				}

				var n = Context.ConfigCertificates.SelectSingleNode("certificate[@id='" + certificateId + "']");
				if (n == null)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Cannot export certificate[" + certificateId + "], certificate not found...");
					}

					return [];
				}

				// read the certificate

				X509Certificate2 x509 = ReadCertificateFromNode(n);

				// convert the certificate into x.509 cert format (without password)

				byte[] data = x509.Export(X509ContentType.Cert);

				return data;
			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDomain.ExportCertificate", e);
			}
		}

		/// <summary>
		/// Builds a PEM CSR from the stored certificate's private key and names, so a CA reply to
		/// it can later be matched against the same key by CompleteCertificate.
		/// </summary>
		public byte[] ExportCsr(string sessionId, string certificateId)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo)
				{
					Sioux.Info(String.Format("CrystalDspServer.ExportCsr() by {0}", token));
				}

				var n = Context.ConfigCertificates.SelectSingleNode("certificate[@id='" + certificateId + "']");
				if (n == null)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Cannot export certificate[" + certificateId + "], certificate not found...");
					}

					return [];
				}

				X509Certificate2 cert = ReadCertificateFromNode(n);

				// Certificates whose Basic Constraints mark them as a CA are refused with an
				// exception rather than a status value.
				if (GetIsCA(cert))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Certificate '" + certificateId + "' is a certification authority, cannot export csr for it...");
					}
					throw new InvalidOperationException("Cannot export csr for CA certificate.");
				}

				var privateKey = CertificateHelper.GetPrivateKey(cert);

				// ExtractNames adds the CN before the alt names and names[0] becomes the host
				// name; if there is neither, the array is empty and names[0] throws, which the
				// catch reports.
				var names = ExtractNames(cert).ToArray();
				var reqDetails = new CertificationSignRequestDetails()
				{
					HostName = names[0],
					AltNames = names.ToArray(),
					Country = null,
					Organization = null,
					OrganizationalUnit = null,
					HashAlgorithm = null
				};

				var csrblob = CertificateSignRequest.Create(reqDetails, privateKey);

				var csr_pem = CertificateSignRequest.ConvertToPem(csrblob);

				return Encoding.UTF8.GetBytes(csr_pem);

			}
			catch (Exception e)
			{
				throw CrystalAWD.ReportError("CrystalDomain.ExportCsr", e);
			}
		}

		/// <summary>
		/// Replaces a stored certificate with the CA-signed reply while keeping the stored private
		/// key. It returns UnknownCertificate, InvalidCertificate, InvalidSubject,
		/// CertificateNotMatching or Success, and throws only on unexpected errors such as invalid
		/// base64.
		/// </summary>
		public string CompleteCertificate(string sessionId, string certificateId, string b64Cert)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);
				if (Sioux.IsInfo)
				{
					Sioux.Info(String.Format("CrystalDspServer.CompleteCertificate({0}) by {1}", certificateId, token));
				}

				var n = Context.ConfigCertificates.SelectSingleNode("certificate[@id='" + certificateId + "']");
				if (n == null)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Cannot complete certificate[" + certificateId + "], certificate not found...");
					}

					return "UnknownCertificate";
				}

				X509Certificate2 original = ReadCertificateFromNode(n);
				// The private key has to be read from the stored blob now, because the node is
				// removed further down.
				AsymmetricAlgorithm privateKey = ReadPrivateKeyFromNode(n);

				// Input that is not valid base64 throws FormatException, which reaches the outer
				// catch instead of producing a status.
				byte[] blob = Convert.FromBase64String(b64Cert);

				X509Certificate2 x509;
				X509Certificate2[] caCerts = [];

				// deserialize blob into X509 certificate

				try
				{
					// First tries to load the bytes directly; any non-fatal failure leaves x509
					// null so that PEM parsing is tried next.
					x509 = new X509Certificate2(blob);
				}
				catch (Exception x) when (!x.IsFatalError())
				{
					x509 = null;
				}

				if (x509 == null)
				{ // may be a pem file ?
					AsymmetricAlgorithm pem_privateKey;
					string pem = Encoding.UTF8.GetString(blob);

					// A key is not required here because the reply normally holds only
					// certificates; extra CERTIFICATE sections become the chain in caCerts.
					if (!TryUnpackCertificateFromPEM(pem, out x509, false, out pem_privateKey, out caCerts))
					{
						if (x509 == null)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Missing 'CERTIFICATE' section in imported PEM file. Are you sure this is the correct file?");
							}

							return "InvalidCertificate";
						}
						else
						{
							// Here a certificate was found but parsing stopped on a duplicate or
							// undecodable private key section.
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Failed to decode the imported PEM file. Are you sure this is the correct file?");
							}

							return "InvalidCertificate";
						}
					}
				}

				// validate certificate

				if (x509.Subject != original.Subject)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Failed to complete certificate, The new certificate has a different Subject Name than expected (OLD: " + original.Subject + ", NEW: " + x509.Subject + ")");
					}

					return "InvalidSubject";
				}

				// The checks run in order (subject, self-signed, key usage, key identifier) and
				// the first one that fails decides the status; a subject equal to its issuer
				// counts as self-signed.
				if (x509.Subject == x509.Issuer)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Failed to complete the certificate, The new certificate is self-signed and cannot be use to complete the sign request!");
					}

					return "InvalidCertificate";
				}

				// The extensions are copied into arrays so they can be searched by type more than
				// once.
				var oldExtensions = original.Extensions.Cast<X509Extension>().ToArray();
				var newExtensions = x509.Extensions.Cast<X509Extension>().ToArray();

				var newEnhancedKeyUsage = newExtensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();

				if (newEnhancedKeyUsage == null)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Failed to complete the certificate, The new certificate is missing the Enhanced Key Usage extension attribute (2.5.29.37)! Please ensure that the CA used a 'web server' template when signing!");
					}

					return "InvalidCertificate";
				}

				// One matching usage is enough; other usages may also be present.
				if (!newEnhancedKeyUsage.EnhancedKeyUsages.Cast<Oid>().Any(x => x.Value == "1.3.6.1.5.5.7.3.1"))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Failed to complete the certificate, The new certificate is not allowed to perform Server Authentication, Please ensure that the CA adds a Server Authentication (1.3.6.1.5.5.7.3.1) key usage before signing!");
					}

					return "InvalidCertificate";
				}

				// The subject key identifiers are compared case-insensitively, and only when both
				// certificates carry one; if either has none, completion goes on without this
				// check.
				string oldKeyIdentifier = oldExtensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault()?.SubjectKeyIdentifier;
				string newKeyIdentifier = newExtensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault()?.SubjectKeyIdentifier;

				if (oldKeyIdentifier != null
				 && newKeyIdentifier != null
				 && !String.Equals(oldKeyIdentifier, newKeyIdentifier, StringComparison.OrdinalIgnoreCase))
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Cannot comlplete the certificate, The new certificate does not match the private key of the original! Either you specified the wrong file, OR the original certificate has been changed since the original CSR request and the private key has been lost!");
					}

					return "CertificateNotMatching";
				}

				// rebuild the p12

				string pwd = Convert.ToBase64String(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString()));
				// caCerts cannot be null here: it starts empty, and TryUnpackCertificateFromPEM
				// leaves it null only when it returns false, which returns above. A new password,
				// the base64 of a GUID string, protects the rebuilt blob.
				byte[] p12 = CertificateHelper.BuildP12(pwd, x509, privateKey, caCerts.ToArray());

				// remove current entry
				Context.ConfigCertificates.RemoveNode("certificate[@id='" + certificateId + "']");

				// write back
				XmlNode xmlCertNode = Context.ConfigCertificates.CreateNode("certificate");
				// The same id is reused, so settings that refer to it, such as
				// web/ssl-certificate, still name this certificate.
				xmlCertNode.SetAttribute("id", certificateId);
				xmlCertNode.SetAttribute("key", pwd);
				xmlCertNode.SetAttribute("issued", DateTime.Now);
				xmlCertNode.SetAttribute("self-signed", false);
				xmlCertNode.InnerText = Convert.ToBase64String(p12);

				Config.SaveLater();

				return "Success";
			}
			catch (Exception x)
			{
				throw CrystalAWD.ReportError("CrystalDomain.CompleteCertificate", x);
			}
		}

		/// <summary>
		/// Takes JSON with 'certificate' (base64 PKCS#12 or PEM), 'id' and an optional 'pwd', and
		/// stores it under that id. It returns InvalidArgument, AlreadyExisting, InvalidPassword,
		/// InvalidCertificate or Success.
		/// </summary>
		public string ImportCertificate(string sessionId, string json)
		{
			try
			{
				Token token = Crystal.CheckSecurityIsAdmin(sessionId, CrystalProducts.All);

				JsonObject src = CrystalJson.ParseObject(json);
				if (src == null) return "InvalidArgument";

				string b64Cert = src.Get<string>("certificate");
				string certId = src.Get<string>("id");
				string password = src.Get<string>("pwd");

				if (Sioux.IsInfo)
				{
					Sioux.Info(String.Format("CrystalDspServer.ImportCertificate() by {0}", token));
				}

				// An existing id is refused rather than overwritten, unlike CompleteCertificate,
				// which replaces its node.
				XmlNode exists = Context.ConfigCertificates.SelectSingleNode("certificate[@id='" + certId + "']");
				if (exists != null)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Cannot import new certificate with id=" + certId + ", a certificate already exists with this id...");
					}

					return "AlreadyExisting";
				}

				// decode the certificate

				byte[] blob = Convert.FromBase64String(b64Cert);

				X509Certificate2 x509;
				AsymmetricAlgorithm privateKey = null;
				X509Certificate2[] caCerts = [];

				try
				{
					// A missing password is passed as an empty string.
					var pkcs12 = CertificateHelper.LoadP12(blob, password ?? string.Empty);
					x509 = CertificateHelper.ExtractFromP12(pkcs12, out privateKey, out caCerts);
				}
				catch (CryptographicException)
				{
					if (Sioux.IsWarning)
					{
						Sioux.Warning("Cannot import certificate, failed to decode it, invalid password!");
					}

					// Only a CryptographicException maps to InvalidPassword; other non-fatal
					// errors fall through to PEM parsing.
					return "InvalidPassword";
				}
				catch (Exception x) when (!x.IsFatalError())
				{
					x509 = null;
				}

				if (x509 == null)
				{ // may be a pem file ?
					string pem = Encoding.UTF8.GetString(blob);

					// Here the key is required, so a PEM that holds only certificates fails.
					if (!TryUnpackCertificateFromPEM(pem, out x509, true, out privateKey, out caCerts))
					{
						// The three failures are told apart by what was found: no certificate at
						// all, a certificate without a key, or a duplicate or unsupported key
						// section.
						if (x509 == null)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Cannot import certificate, missing 'CERTIFICATE' seection in imported PEM...");
							}

							return "InvalidCertificate";
						}
						else if (privateKey == null)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Cannot import certificate, missing 'RSA PRIVATE KEY' or 'PRIVATE KEY' seection in imported PEM...");
							}

							return "InvalidCertificate";
						}
						else
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Failed to decode the imported certificate");
							}

							return "InvalidCertificate";
						}
					}
				}

				// rebuild the p12
				string pwd = Convert.ToBase64String(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString()));
				// The uploaded password is not kept; the blob is rebuilt under a newly generated
				// one, as in CompleteCertificate.
				byte[] p12 = CertificateHelper.BuildP12(pwd, x509, privateKey, caCerts.ToArray());

				// write back
				XmlNode xmlCertNode = Context.ConfigCertificates.CreateNode("certificate");
				xmlCertNode.SetAttribute("id", certId);
				xmlCertNode.SetAttribute("key", pwd);
				xmlCertNode.SetAttribute("issued", DateTime.Now);
				xmlCertNode.SetAttribute("self-signed", caCerts != null && caCerts.Length != 0);
				xmlCertNode.InnerText = Convert.ToBase64String(p12);

				Config.SaveLater();

				return "Success";
			}
			catch (Exception x)
			{
				throw CrystalAWD.ReportError("CrystalDomain.ImportCertificate", x);
			}
		}

		//=====================================================================================

		private X509Certificate2 ReadCertificateFromNode(XmlNode certNode)
		{
			// The inner text is the stored PKCS#12 blob and 'key' is its password; a wrong
			// password or corrupt blob throws here.
			Contract.NotNull(certNode, "certNode");

			byte[] publicKey = Convert.FromBase64String(certNode.InnerText);
			string password = certNode.GetAttribute("key");

			// need to attach a key to the certificate
			return new X509Certificate2(publicKey, password);
		}

		/// <summary>
		/// Opens the same blob a second time to get only its private key; any chain certificates in
		/// it are discarded.
		/// </summary>
		private AsymmetricAlgorithm ReadPrivateKeyFromNode(XmlNode certNode)
		{
			Contract.NotNull(certNode, "certNode");

			byte[] blob = Convert.FromBase64String(certNode.InnerText);
			string password = certNode.GetAttribute("key");

			AsymmetricAlgorithm privateKey;
			X509Certificate2[] _;
			CertificateHelper.ExtractFromP12(blob, password, out privateKey, out _);
			return privateKey;
		}

		/// <summary>
		/// Writes one awd:certificate element. The key-size value reads cert.PrivateKey, so it
		/// relies on a certificate loaded together with its key, as ReadCertificateFromNode does.
		/// </summary>
		private void OutputCertificate(X509Certificate2 cert, StringBuilder sb, string certId, string certName)
		{
			s_builder
				.WriteLine(sb, "<awd:certificate id=\"" + certId + "\" name=\"" + certName + "\">", 0)
				.WriteTextNode(sb, "self-signed", cert.Subject == cert.Issuer, 0)
				.WriteTextNode(sb, "subject-name", cert.SubjectName.Name, 0)
				.WriteTextNode(sb, "issuer-name", cert.IssuerName.Name, 0)
				.WriteTextNode(sb, "not-before", cert.NotBefore, 0)
				.WriteTextNode(sb, "not-after", cert.NotAfter, 0)
				.WriteTextNode(sb, "friendly-name", cert.FriendlyName, 0)
				.WriteTextNode(sb, "thumbprint", cert.Thumbprint, 0)
				.WriteTextNode(sb, "serial-number", cert.SerialNumber, 0)
				.WriteTextNode(sb, "sig-alg", cert.SignatureAlgorithm.FriendlyName, 0)
				.WriteTextNode(sb, "key-size", cert.PrivateKey.KeySize, 0)
				.WriteTextNode(sb, "alt-names", String.Join(",", GetAlternateNames(cert)), 0)
				.WriteTextNode(sb, "is-ca", GetIsCA(cert), 0)
				.WriteLine(sb, "</awd:certificate>", 0);
		}

		/// <summary>
		/// Collects the CN and the subject alternative names into a case-insensitive set; for
		/// example CN=srv.lan with the names srv.lan and SRV.LAN yields a single entry.
		/// </summary>
		private static ICollection<string> ExtractNames(X509Certificate2 x509)
		{
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// Format(true) puts each RDN on its own line. Removing '\r' lets the split on '\n'
			// work for either line ending; the first 'CN=' line then loses its prefix and is
			// trimmed.
			string cn = x509.SubjectName.Format(true).Replace("\r", "")
				.Split('\n').FirstOrDefault(x => x.StartsWith("CN=", StringComparison.Ordinal))
				?.Substring(3).Trim();
			if (cn != null)
			{
				names.Add(cn);
			}

			foreach (var name in GetAlternateNames(x509))
			{
				names.Add(name);
			}

			return names;
		}

		private static IEnumerable<string> GetAlternateNames(X509Certificate2 x509)
		{
			var exts = x509.Extensions;
			var it = exts.GetEnumerator();
			while (it.MoveNext())
			{
				var ext = it.Current;
				if (ext.Oid.Value == "2.5.29.17")
				{
					var subAltNames = SubjectAltNameKeyExtension.Decode(ext.RawData);
					foreach (var name in subAltNames.Names)
					{
						yield return name;
					}
				}
			}
		}

		/// <summary>
		/// Returns true as soon as a Basic Constraints extension has the CA flag set; the extension
		/// is found by its OID's friendly name, and the cast below depends on that match.
		/// </summary>
		private static bool GetIsCA(X509Certificate2 cert)
		{
			var exts = cert.Extensions;
			var it = exts.GetEnumerator();
			while (it.MoveNext())
			{
				var ext = it.Current;
				if (ext.Oid.FriendlyName == "Basic Constraints")
				{
					var basic = (X509BasicConstraintsExtension)ext;
					if (basic.CertificateAuthority)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Walks the PEM sections in order. For example CERTIFICATE, CERTIFICATE, RSA PRIVATE KEY
		/// gives x509 as the first certificate, parentCerts holding the second, and the decoded
		/// key. It succeeds when a certificate was found and, if keyRequired, a key too. On an
		/// early false, parentCerts stays null while x509 may already be set, and callers use that
		/// to choose their message.
		/// </summary>
		private static bool TryUnpackCertificateFromPEM(string pem, out X509Certificate2 x509, bool keyRequired, out AsymmetricAlgorithm privateKey, out X509Certificate2[] parentCerts)
		{
			List<KeyValuePair<string, byte[]>> sections = CertificateHelper.DecodePEMContent(pem);

			x509 = null;
			privateKey = null;
			parentCerts = null;

			List<X509Certificate2> cas = new List<X509Certificate2>();
			for (int i = 0; i < sections.Count; i++)
			{
				// Sections with any other label are ignored.
				switch (sections[i].Key)
				{
					case "CERTIFICATE":
					{
						// The first certificate section is taken as the leaf, so the order of
						// sections in the file decides which certificate is stored.
						if (x509 == null)
						{
							x509 = new X509Certificate2(sections[i].Value);
						} else {
							cas.Add(new X509Certificate2(sections[i].Value));
						}
						break;
					}
					case "RSA PRIVATE KEY":
					case "RSA KEY": // other alias
					{
						if (privateKey != null)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Duplicate private key section found in the imported PEM. You should only include one 'BEGIN PRIVATE KEY', 'BEGIN RSA PRIVATE KEY', or 'BEGIN RSA KEY' per file!");
							}
							return false;
						}

						privateKey = CertificateHelper.DecodeRsaPrivateKey(sections[i].Value);
						break;
					}
					// Sections labelled 'PRIVATE KEY' go to the same RSA decoder; if it rejects
					// the data, parsing stops with a warning instead of throwing.
					case "PRIVATE KEY":
					{
						if (privateKey != null)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Duplicate private key section found in the imported PEM. You should only include one 'BEGIN PRIVATE KEY', 'BEGIN RSA PRIVATE KEY', or 'BEGIN RSA KEY' per file!");
							}
							return false;
						}

						try
						{
							privateKey = CertificateHelper.DecodeRsaPrivateKey(sections[i].Value);
						}
						catch (Exception)
						{
							if (Sioux.IsWarning)
							{
								Sioux.Warning("Unsupported section 'BEGIN PRIVATE KEY' in PEM file. Please generate a PEM file with a 'BEGIN RSA PRIVATE KEY' section instead!");
							}
							return false;
						}
						break;
					}
				}
			}

			parentCerts = cas.ToArray();

			return x509 != null && (keyRequired == false || privateKey != null);
		}

		/// <summary>
		/// Log category 'WEB'. Each log call above is guarded by IsInfo or IsWarning, so the
		/// messages are only built when that level is enabled.
		/// </summary>
		private static readonly Diagnostics.SiouxSink Sioux = new("WEB", "CrystalDspServer");
		/// <summary>
		/// The shared XML writer is taken once from CrystalAWD.Builder when the type is
		/// initialized.
		/// </summary>
		private static readonly CrystalXmlWriter s_builder = CrystalAWD.Builder;
	}
}
