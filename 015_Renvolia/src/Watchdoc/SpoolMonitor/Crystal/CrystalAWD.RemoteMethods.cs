/*
 * Exposes this partial class's remote entry points and forwards most of them to a helper reached
 * through Context, Wes, Jobs, Queues or Archives, passing the session id along unchanged. A block
 * of retired entry points throws NotSupportedException without reading its arguments.
 * RemotingProxyInvoke lets one call return server details, Login or Logoff, chosen by name. Export
 * and the two stats exports check admin rights through CheckSecurityIsAdmin, fill an ExportQuery,
 * hand it to a new ExportManager and turn the resulting Slice into a byte array with ToBytes.
 * Failures in the dispatcher and the stats export pass through ReportError, and the exception it
 * returns is what gets thrown.
 */
using System;
using System.Security;
using System.Threading;
using Renvolia.Diagnostics;
using Renvolia.Remoting;
using Renvolia.Threading.Tasks;
using Renvolia.Watchdoc.Export;
using Renvolia.Watchdoc.Servers;

namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	/// <summary>AWD Remoting functions dedicated to Crystal</summary>
	/// <remarks>
	/// <para>This class is marked sealed for Remoting optimizations. Its implementation is not to be extended. Just no.</para>
	/// </remarks>
	public sealed partial class CrystalAWD : MarshalByRefObject, IDisposable
	{

		#region Remote API

		#region Stations

		/// <summary>Gets Popups configuration for a station.</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.PopupsGetConfig", Accessibility = Accessibility.Anonymous, Description = "This feature is not supported anymore", Deprecated = true, ExampleInput = "('MyStation', 'Watchfol', false, null)", ExampleOutput = "\"\"")]
		[Obsolete("This feature is not supported anymore.", true)]
		public string PopupsGetConfig(string station, string server, bool ssl, string ip)
		{
			// No argument is read, so a null, empty or well-formed request ends in the same
			// exception. The error-level Obsolete attribute also makes any compiled call from
			// elsewhere in the program a build error, while the RemoteMethod attribute still
			// records the method as deprecated, with its example input and output.
			throw new NotSupportedException("This feature is not supported anymore.");
		}

		#endregion

		#region Jobs

		/// <summary>This method has been deprecated</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemotePrintedJob", Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", Deprecated = true, ExampleInput = """
            "<JOB />
            """, ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public string RemotePrintedJob(string xml)
		{
			// The xml argument is never parsed, so malformed markup cannot change the outcome, and
			// the exception is raised before any work or side effect.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		#endregion

		#region Backlog

		/// <summary>This method has been deprecated</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteBackLogSubmit", Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", Deprecated = true, ExampleInput = """
            "<BackLog />
            """, ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public string RemoteBackLogSubmit(string xml)
		{
			// Nothing is submitted and no argument is read, so a caller can rely only on the
			// exception, never on a return value.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		#endregion Backlog

		#region Device

		/// <summary>This method has been deprecated</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteSendDeviceAlert", Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", Deprecated = true, ExampleInput = """
            "<Alert />
            """, ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public string RemoteSendDeviceAlert(string xml)
		{
			// The string return value is never produced; whatever xml is sent, a remote caller
			// only gets the NotSupportedException.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		/// <summary>This method has been deprecated</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteSendDeviceAlertsBatch", Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", Deprecated = true, ExampleInput = """
            "<Alerts />
            """, ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public string RemoteSendDeviceAlertsBatch(string xml)
		{
			// Behaves like the single-alert method above: the xml is not inspected, even when it
			// is empty or null.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		#endregion Device

		#region Account

		/// <summary>This method has been deprecated</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteBatchImportSubmit", Deprecated = true, Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", ExampleInput = "(...)", ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public byte[] RemoteBatchImportSubmit(byte[] bytes, int importType)
		{
			// The byte[] result is never filled. importType is not validated, so any integer,
			// including zero or a negative value, reaches the same exception.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		/// <summary>This method is not supported anymore</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteBatchImportAndRoleSubmit", Deprecated = true, Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", ExampleInput = "(...)", ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public byte[] RemoteBatchImportAndRoleSubmit(byte[] bytes, string[][] role, int importType)
		{
			// RemotingProxyInvoke below maps the name RemoteBatchImportAndRoleSubmit to the same
			// exception, so this import runs neither through a direct call nor through the batched
			// call.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		/// <summary>This method has been deprecated</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteGetAccountInfos", Deprecated = true, Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", ExampleInput = "(...)", ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public string RemoteGetAccountInfos(string login)
		{
			// The login is not looked up, so an unknown, empty or null login gives the same
			// NotSupportedException as a valid one.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		/// <summary>This method has been deprecated</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteGetUserJobs", Deprecated = true, Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", ExampleInput = "(...)", ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public string RemoteGetUserJobs(string login)
		{
			// No job list is built. The method throws before it touches the login, so it depends
			// on no session or account state.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		#endregion Account


		#region Devices

		/// <summary>This method has been deprecated</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteUpateStationStatus", Deprecated = true, Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", ExampleInput = "(...)", ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public string RemoteUpateStationStatus(string station, string xml)
		{
			// Both the station and the xml are ignored, so no station status is updated through
			// this entry point, whatever is sent.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		/// <summary>This method has been deprecated</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteUpdateDeviceStatus", Deprecated = true, Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", ExampleInput = "(...)", ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public string RemoteUpdateDeviceStatus(string station, string xml)
		{
			// Works like the station variant above: nothing is parsed or stored, and the exception
			// is the only outcome.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		/// <summary>This method is not supported anymore</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteHandshakeStation", Deprecated = true, Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", ExampleInput = "(...)", ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public string RemoteHandshakeStation(string station, string profile)
		{
			// The profile argument is not read, so no handshake state is created for the station.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		#endregion Devices

		#region Custom

		/// <summary>This method has been deprecated</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteQueryBase64", Deprecated = true, Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", ExampleInput = "(...)", ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public string RemoteQueryBase64(string message, string remote)
		{
			// RemotingProxyInvoke also rejects the name RemoteQueryBase64 with this exception, so
			// the direct route and the batched route give the same result.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		/// <summary>This method is not supported anymore</summary>
		/// <remarks><para>This feature is not supported anymore.</para></remarks>
		/// <exception cref="NotSupportedException">Always!</exception>
		[RemoteMethod("Crystal.RemoteQuery", Deprecated = true, Accessibility = Accessibility.Anonymous, Description = "This method is not supported anymore", ExampleInput = "(...)", ExampleOutput = "\"\"")]
		[Obsolete("This method is not supported anymore.", true)]
		public byte[] RemoteQuery(byte[] data, string remote)
		{
			// The data buffer and the remote target are never used. Like its Base64 sibling, the
			// call fails every time, including through the dispatcher's RemoteQuery case.
			throw new NotSupportedException("This method is not supported anymore.");
		}

		#endregion Custom

		/// <summary>Proxy for Remoting to perform invocation of a number of functions at one location (less remoting roundtrips from browser side)</summary>
		/// <remarks>This method will be removed soon</remarks>
		[RemoteMethod("Crystal.RemotingProxyInvoke", Deprecated = true, Accessibility = Accessibility.Anonymous, Description = "Proxy for Remoting to perform invocation of a number of functions at one location (less remoting roundtrips from browser side)", ExampleInput = "(...)", ExampleOutput = "(...)")]
		[Obsolete("This method will be removed soon.")]
		public object RemotingProxyInvoke(string method, object[] parameters)
		{
			// Everything inside the try is caught below and rethrown through ReportError,
			// including the argument checks and the unknown-name case. Every failure of this
			// method therefore reaches the caller in the form ReportError gives it.
			try
			{
				// An empty method name is treated like a null one and raises
				// ArgumentNullException. For a null name, the string concatenation in the catch
				// leaves the name slot empty: "RemotingProxyInvoke,,[n]".
				if (string.IsNullOrEmpty(method)) throw new ArgumentNullException(nameof(method));
				// parameters must be non-null even for names such as Ping that read no argument.
				// An empty array is accepted for those cases.
				if (parameters == null) throw new ArgumentNullException(nameof(parameters));

				// A string switch compares with ordinal, case-sensitive equality. A name such as
				// "ping", or "Login" with a trailing space, falls to the default branch and is
				// rejected as unknown.
				switch (method)
				{
					// Listing these four retired names gives them NotSupportedException rather
					// than the unknown-method ArgumentException that the default branch would
					// raise.
					case "RemoteQuery":
					{ 
						throw new NotSupportedException("This method is not supported anymore.");
					}
					case "RemoteQueryBase64":
					{
						throw new NotSupportedException("This method is not supported anymore.");
					}
					case "RemoteBatchImportAndRoleSubmit":
					{
						throw new NotSupportedException("This method is not supported anymore.");
					}
					case "RemoteBatchImportSubmit":
					{
						throw new NotSupportedException("This method is not supported anymore.");
					}
					// Ping and the ServerId case below return the same Context.ServerId value, so
					// a successful ping also tells the caller which server answered.
					case "Ping":
					{
						return this.Context.ServerId;
					}
					case "ServerVersion":
					{
						return AWDSpoolMonitor.ServerVersion;
					}
					case "ServerId":
					{
						return this.Context.ServerId;
					}
					// Only the name is returned here. ServerInfos below bundles the id, version
					// and domain details but not this name.
					case "ServerName":
					{
						return this.Context.ServerName;
					}
					case "ServerType":
					{
						// Returns the name read from Oem, not the server's own type. The server
						// type comes from srv.Type, and only ServerInfos reports it.
						return Oem.Watchdoc.Name;
					}
					// In a single round trip, returns what the ServerId, ServerVersion and
					// ServerType cases give separately, plus the server type and the domain
					// fields.
					case "ServerInfos":
					{
						// Context.Server is read once into srv, so the server type and both domain
						// fields below come from the same object.
						var srv = Context.Server;
						// The array always has six positions: id, version, the Oem name, the
						// server type, the domain id and the primary domain server. A server that
						// is not a domain member gets null in the last two, so the length stays
						// six and callers tell the cases apart by those values, not by the count.
						return new[]
						{
							Context.ServerId,
							AWDSpoolMonitor.ServerVersion,
							Oem.Watchdoc.Name,
							srv.Type.ToString(),
							srv.IsMemberOfDomain ? srv.DomainId : null, // DomainID
							srv.IsMemberOfDomain ? srv.DomainPrimaryServer : null, // DomainPrimaryServer
						};
					}

					// Login takes either ten or eleven string values. Any other count, including
					// zero, is rejected.
					case "Login":
					{
						// With ten values, the eleventh Login argument is passed as null, so
						// callers that leave it out reach the same Login call.
						if (parameters.Length == 10)
						{
							// Each element is cast with (string). A non-string element such as a
							// boxed number throws InvalidCastException, which the catch below
							// reports, while a null element passes through as null.
							return this.Login((string) parameters[0], (string) parameters[1], (string) parameters[2], (string) parameters[3], (string) parameters[4], (string) parameters[5], (string) parameters[6], (string) parameters[7], (string) parameters[8], (string) parameters[9], null);
						}
						if (parameters.Length == 11)
						{
							// All eleven values are forwarded in order. A twelve-element array
							// reaches neither branch and ends at the ArgumentException below.
							return this.Login((string) parameters[0], (string) parameters[1], (string) parameters[2], (string) parameters[3], (string) parameters[4], (string) parameters[5], (string) parameters[6], (string) parameters[7], (string) parameters[8], (string) parameters[9], (string) parameters[10]);
						}
						// Reached only when the count is neither ten nor eleven, for example nine
						// values or twelve.
						throw new ArgumentException("Invalid parameters count for Login (must be 11)", nameof(parameters));
					}
					case "Logoff":
					{
						// Logoff needs exactly one value. The first element is cast to string in
						// the same way as the Login values, so a non-string value fails with
						// InvalidCastException.
						if (parameters.Length != 1)
						{
							throw new ArgumentException("parameters should contain one value!", nameof(parameters));
						}
						return this.Logoff((string) parameters[0]);
					}
					default:
					{
						// Any name not listed above ends here, including the names of direct
						// remote methods in this class such as Export. The batched path covers
						// only the cases in this switch.
						throw new ArgumentException($"Unknown method '{method}'", nameof(method));
					}
				}
			}
			catch (Exception ex)
			{
				// The context string records the method name and only the number of parameters,
				// not their values. For example, Logoff with two values gives
				// "RemotingProxyInvoke,Logoff,[2]", and a null array puts "<null>" in the last
				// slot. ReportError returns the exception that is thrown here.
				throw ReportError("RemotingProxyInvoke," + method + "," + (parameters == null ? "<null>" : "[" + parameters.Length + "]"), ex);
			}
		}

		#endregion

		#region Exports

		/// <summary>This method exports content from Watchdoc database</summary>
		/// <param name="session_id">Authentification token. Only privileged users will be allowed to run this method</param>
		/// <param name="xmlExportQuery">Contains all the required parameters for the export</param>
		/// <returns>Returns the result of the query</returns>
		[RemoteMethod("Crystal.Export", Accessibility = Accessibility.Restricted, Description = "Exports jobs, queues, or devices", ExampleInput = "('session_id', '<exportquery source=\"queues\" format=\"csv\" target=\"download\" sort=\"&lt;sorting&gt;&lt;sort field=&quot;name&quot; type=&quot;desc&quot; /&gt;&lt;/sorting>\" driver=\"true\" />')", ExampleOutput = "(ARRAY_OF_BYTES)")]
		public byte[] Export(string session_id, string xmlExportQuery)
		{
			// The query is built from the XML before the session check so that its Source is known
			// for the custom-source rule below. A malformed query therefore fails here, with
			// whatever ExportQuery raises.
			var query = new ExportQuery(xmlExportQuery);
			// The identity is kept because the custom-source check below reads its Account name.
			var identity = CheckSecurityIsAdmin(session_id, CrystalProducts.All);

			// Custom exports are limited further to the two account names root and tool. String ==
			// is ordinal and case-sensitive, so an admin account named "Root" is refused. Other
			// sources need only the admin check above.
			if (query.Source == ExportSource.Custom && identity.Account != "root" && identity.Account != "tool")
			{
				throw new SecurityException("Access is denied");
			}

			// With CancellationToken.None, this export cannot be cancelled through the token it
			// receives.
			var ct = CancellationToken.None;

			// Each call builds its own ExportManager from Context, and this method keeps no
			// reference to it after returning.
			var exporter = new ExportManager(this.Context);

			// Unlike AdminStatsExport, this path has no try/catch. Exceptions from parsing, the
			// security check or the export reach the caller without passing through ReportError.
			return ToBytes(exporter.Export(query, ct));
		}

		/// <summary>
		/// Turns the exporter's Slice result into the byte[] that the remote method signatures
		/// return. Both Export and AdminStatsExport use it.
		/// </summary>
		private static byte[] ToBytes(Slice buffer)
		{
			// TryGetBytesUnsafe is tried first, and its array is returned when it succeeds.
			// GetBytes produces the array only when that attempt fails.
			return buffer.TryGetBytesUnsafe(out byte[]? bytes) ? bytes : buffer.GetBytes();
		}

		#endregion

		#region WorkgroupExtension

		/// <summary>
		/// Starts the wrappers over Wes. Each one forwards its session and queue ids unchanged to a
		/// Wes member of similar name and returns that member's result. This class does no
		/// validation of the session or the ids before forwarding and adds no error wrapping.
		/// </summary>
		[RemoteMethod("Crystal.DownloadWesApp", Accessibility = Accessibility.Restricted, Description = "Downloads the XeroxEIP application data", Deprecated = true, ExampleInput = """
            ('session_id', 'eip:workgroup:<appname>', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public byte[] DownloadWesApp(string session_id, string app_id, string queue_id)
		{
			// app_id and queue_id are passed as given. This is one of the Wes calls that take no
			// CancellationToken.
			return this.Wes.DownloadApp(session_id, app_id, queue_id);
		}

		/// <summary>
		/// The enable flag arrives as a string, not a bool, and is forwarded as text. How "false",
		/// "False" or an empty value is read is decided by Wes.EnabledLog.
		/// </summary>
		[RemoteMethod("Crystal.DSPEnabledLog", Accessibility = Accessibility.Restricted, Description = "Enable/Disable the log collection", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9','false')')
            """, ExampleOutput = "([...])")]
		public bool EnabledLog(string session_id, string queue_id, string enable)
		{
			// CancellationToken.None means this call cannot be cancelled through its token. The
			// same holds for every wrapper below that passes it.
			return this.Wes.EnabledLog(session_id, queue_id, enable, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesDownloadLogs", Accessibility = Accessibility.Restricted, Description = "Download the logs of the managed spooler", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public byte[] WesDownloadLogs(string session_id, string queue_id)
		{
			// The log content is returned exactly as Wes produces it, with no conversion or size
			// check here.
			return this.Wes.WesDownloadLogs(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.XeroxEIPRegisterApp", Accessibility = Accessibility.Restricted, Description = "Registers the WorkgroupExtension for a stand-alone configuration. It is already done automatically if the device has been added using WatchfolSpCenter", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesXeroxRegisterApp(string session_id, string queue_id)
		{
			// The bool comes straight from Wes, and this class gives true or false no meaning of
			// its own.
			return this.Wes.XeroxEIPRegisterWES(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.XeroxEIPUnregisterApp", Accessibility = Accessibility.Restricted, Description = "Unregisters the WorkgroupExtension, but lets the application on the XeroxEIP device", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesXeroxUnregisterApp(string session_id, string queue_id)
		{
			// Paired with the register wrapper above. Both take only the session and queue ids and
			// return the Wes bool unchanged.
			return this.Wes.XeroxEIPUnregisterWES(session_id, queue_id, CancellationToken.None);
		}

		/// <summary>
		/// Declared void, so a remote caller learns of a failure only through an exception thrown
		/// by Wes.
		/// </summary>
		[RemoteMethod("Crystal.DSPCreateOrUpdateKmOpenAPIRegistration", Accessibility = Accessibility.Restricted, Description = "Update the openAPI registration for a device", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9', 'DSP_AP_AUTHENTICATION')')
            """, ExampleOutput = "([...])")]
		public void DSPCreateOrUpdateKmOpenAPIRegistration(string session_id, string queue_id, string app_type)
		{
			// app_type is forwarded as the third argument, with no CancellationToken, unlike most
			// wrappers in this section.
			this.Wes.KmOpenAPICreateOrUpdateRegistration(session_id, queue_id, app_type);
		}

		[RemoteMethod("Crystal.DSPDeleteKmOpenAPIRegistration", Accessibility = Accessibility.Restricted, Description = "Update the openAPI registration for a device", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9', 'DSP_AP_AUTHENTICATION')')
            """, ExampleOutput = "([...])")]
		public bool DSPDeleteKmOpenAPIRegistration(string session_id, string queue_id, string app_type)
		{
			// Unlike the void create-or-update call above, deletion returns the bool reported by
			// Wes.
			return this.Wes.KmOpenAPIDeleteRegistration(session_id, queue_id, app_type);
		}

		[RemoteMethod("Crystal.DSPFillKMSupportedValuesCache", Accessibility = Accessibility.Restricted, Description = "Send the Launch command for the ScanAPI", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public void DSPFillKMSupportedValuesCache(string session_id, string queue_id)
		{
			// Only the two ids are passed. This call, like the registration calls above it, takes
			// no token.
			this.Wes.KmOpenAPIFillScanSupportedValue(session_id, queue_id);
		}

		[RemoteMethod("Crystal.DSPSendLaunchCommandForScanAPI", Accessibility = Accessibility.Restricted, Description = "Send the Launch command for the ScanAPI", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public void KmOpenAPIProcessLogFile(string session_id, string queue_id)
		{
			// Whatever the remote name and the description in the attribute say, the code forwards
			// to Wes.KmOpenAPIProcessLogFile, so matching a remote call to its behaviour must go
			// by this line.
			this.Wes.KmOpenAPIProcessLogFile(session_id, queue_id);
		}

		[RemoteMethod("Crystal.DSPSharpOsaAssociateDeviceId", Accessibility = Accessibility.Restricted, Description = "Associate the QueueId to the DeviceId given by FMK", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public void DSPSharpOsaAssociateDeviceId(string session_id, string queue_id)
		{
			// Void and without a token. Any failure surfaces only as an exception from Wes.
			this.Wes.DSPSharpOsaAssociateDeviceId(session_id, queue_id);
		}

		[RemoteMethod("Crystal.DSPSharpOsaDisassociateDeviceId", Accessibility = Accessibility.Restricted, Description = "Disassociate the QueueId to the DeviceId given by FMK", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool DSPSharpOsaDisassociateDeviceId(string session_id, string queue_id)
		{
			// The matching disassociation returns the Wes bool instead of nothing, so a caller can
			// check whether it took effect.
			return this.Wes.DSPSharpOsaDisassociateDeviceId(session_id, queue_id);
		}
		[RemoteMethod("Crystal.WesSharpPushApp", Accessibility = Accessibility.Restricted, Description = "Ask the server to generate the solution and push it to the device", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesSharpPushApp(string session_id, string queue_id)
		{
			// Forwards with CancellationToken.None and returns the Wes bool unchanged.
			return this.Wes.WesSharpPushApp(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesSharpUninstallApp", Accessibility = Accessibility.Restricted, Description = "Ask the device to Uninstall the WatchdocE application", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesSharpUninstallApp(string session_id, string queue_id)
		{
			// With no exception handling here, a Wes failure reaches the remote caller directly
			// rather than as false.
			return this.Wes.WesSharpUninstallApp(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesSamsungUpdateConfig", Accessibility = Accessibility.Restricted, Description = "Ask the device to update the configuration", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesSamsungUpdateConfig(string session_id, string queue_id)
		{
			// session_id is only passed along and is never read in this class. queue_id selects
			// the target inside Wes.
			return this.Wes.WesSamsungUpdateConfig(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesSamsungChangePassword", Accessibility = Accessibility.Restricted, Description = "Ask the device to update the password", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesSamsungChangePassword(string session_id, string queue_id)
		{
			// Arguments go in the same order as in the other wrappers: session, queue, then the
			// token.
			return this.Wes.WesSamsungChangePassword(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesSamsungPushApp", Accessibility = Accessibility.Restricted, Description = "Ask the server to generate the solution and push it to the device", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesSamsungPushApp(string session_id, string queue_id)
		{
			// Forwards unchanged. A true or false result is returned exactly as Wes gives it.
			return this.Wes.WesSamsungPushApp(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesSamsungCheckStatus", Accessibility = Accessibility.Restricted, Description = "Ask the server to check and update the device status", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public void WesSamsungCheckStatus(string session_id, string queue_id)
		{
			// Declared void: the caller gets no status back from this call and learns of a failure
			// only from an exception.
			this.Wes.WesSamsungCheckStatus(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesSamsungUninstallApp", Accessibility = Accessibility.Restricted, Description = "Ask the device to Uninstall the WatchdocE application", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesSamsungUninstallApp(string session_id, string queue_id)
		{
			// The bool result passes through unchanged, and no state is kept here about the
			// uninstall.
			return this.Wes.WesSamsungUninstallApp(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesSamsungDeleteResource", Accessibility = Accessibility.Restricted, Description = "Ask the device to Delete the WatchdocE resources", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9','keyPaths')')
            """, ExampleOutput = "([...])")]
		public bool WesSamsungDeleteResource(string session_id, string queue_id, string ressource)
		{
			// The resource string, spelled ressource in the signature, goes in as the third
			// argument, before the token. Its format is not checked in this class.
			return this.Wes.WesSamsungDeleteResource(session_id, queue_id, ressource, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesSamsungDownloadLogs", Accessibility = Accessibility.Restricted, Description = "Download the logs of the managed spooler", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public byte[] WesSamsungDownloadLogs(string session_id, string queue_id)
		{
			// The log bytes are returned as Wes produces them. A null from Wes would reach the
			// caller as null, since nothing here replaces it.
			return this.Wes.WesSamsungDownloadLogs(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesSamsungForceRefresh", Accessibility = Accessibility.Restricted, Description = "Clear the devices resources", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesSamsungForceRefresh(string session_id, string queue_id)
		{
			// Forwards with CancellationToken.None. The bool it returns comes straight from Wes.
			return this.Wes.WesSamsungForceRefresh(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesLexmarkUpdateConfig", Accessibility = Accessibility.Restricted, Description = "Ask the device to update the configuration", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesLexmarkUpdateConfig(string session_id, string queue_id)
		{
			// The update request is forwarded unchanged, and its bool result is returned without
			// interpretation.
			return this.Wes.WesLexmarkUpdateConfig(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesLexmarkPushApp", Accessibility = Accessibility.Restricted, Description = "Ask the server to generate the solution and push it to the device", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesLexmarkPushApp(string session_id, string queue_id)
		{
			// Same forwarding shape as the other push wrappers: session, queue, token, then the
			// bool result from Wes.
			return this.Wes.WesLexmarkPushApp(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesLexmarkCheckStatus", Accessibility = Accessibility.Restricted, Description = "Ask the server to check and update the device status", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public void WesLexmarkCheckStatus(string session_id, string queue_id)
		{
			// Void, like the other check-status wrappers that return nothing. Only an exception
			// tells the caller that something went wrong.
			this.Wes.WesLexmarkCheckStatus(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesLexmarkDeleteResource", Accessibility = Accessibility.Restricted, Description = "Ask the device to Delete the WatchdocE resources", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9','keyPaths')')
            """, ExampleOutput = "([...])")]
		public bool WesLexmarkDeleteResource(string session_id, string queue_id, string resource)
		{
			// The resource argument sits before the token, matching the other delete-resource
			// wrappers.
			return this.Wes.WesLexmarkDeleteResource(session_id, queue_id, resource, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesLexmarkDownloadLogs", Accessibility = Accessibility.Restricted, Description = "Download the logs of the managed spooler", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public byte[] WesLexmarkDownloadLogs(string session_id, string queue_id)
		{
			// Returns log bytes from Wes without copying or transforming them in this class.
			return this.Wes.WesLexmarkDownloadLogs(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesLexmarkUninstallApp", Accessibility = Accessibility.Restricted, Description = "Ask the device to Uninstall the WatchdocE application", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesLexmarkUninstallApp(string session_id, string queue_id)
		{
			// Forwards unchanged. No try/catch here, so a Wes exception reaches the remote caller
			// as is.
			return this.Wes.WesLexmarkUninstallApp(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesLexmarkChangePassword", Accessibility = Accessibility.Restricted, Description = "Ask the device to update the password", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesLexmarkChangePassword(string session_id, string queue_id)
		{
			// The password change is started by Wes. This wrapper only passes the two ids and
			// returns the bool.
			return this.Wes.WesLexmarkChangePassword(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesLexmarkForceRefresh", Accessibility = Accessibility.Restricted, Description = "Clear the devices resources", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesLexmarkForceRefresh(string session_id, string queue_id)
		{
			// Forwards with CancellationToken.None and returns the Wes bool.
			return this.Wes.WesLexmarkForceRefresh(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesRicohSopUpdateConfig", Accessibility = Accessibility.Restricted, Description = "Ask the device to update the configuration", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesRicohSopUpdateConfig(string session_id, string queue_id)
		{
			// Same pattern as the other update-config wrappers: two ids, no token from the caller,
			// and the bool result.
			return this.Wes.WesRicohSopUpdateConfig(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesRicohSopCheckStatus", Accessibility = Accessibility.Restricted, Description = "Ask the server to check and update the device status", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public void WesRicohSopCheckStatus(string session_id, string queue_id)
		{
			// Void, so nothing about the checked status is returned to the remote caller by this
			// method.
			this.Wes.WesRicohSopCheckStatus(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesRicohSopDeleteResource", Accessibility = Accessibility.Restricted, Description = "Ask the device to Delete the WatchdocE resources", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9','keyPaths')')
            """, ExampleOutput = "([...])")]
		public bool WesRicohSopDeleteResource(string session_id, string queue_id, string resource)
		{
			// The resource string is passed third, ahead of the token, and is not checked here.
			return this.Wes.WesRicohSopDeleteResource(session_id, queue_id, resource, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesRicohSopDownloadLogs", Accessibility = Accessibility.Restricted, Description = "Download the logs of the managed spooler", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public byte[] WesRicohSopDownloadLogs(string session_id, string queue_id)
		{
			// Returns the log bytes from Wes unchanged.
			return this.Wes.WesRicohSopDownloadLogs(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesRicohSopForceRefresh", Accessibility = Accessibility.Restricted, Description = "Clear the devices resources", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesRicohSopForceRefresh(string session_id, string queue_id)
		{
			// The bool result from Wes is returned directly.
			return this.Wes.WesRicohSopForceRefresh(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesRicohSopRetreiveAccounting", Accessibility = Accessibility.Restricted, Description = "Clear the devices resources", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesRicohSopRetreiveAccounting(string session_id, string queue_id)
		{
			// The remote name and this method use the spelling Retreive, while the Wes member
			// called is WesRicohSopRetrieveAccounting. A search must use both spellings to find
			// every link in the chain.
			return this.Wes.WesRicohSopRetrieveAccounting(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesHPOXPdRegisterWES", Accessibility = Accessibility.Restricted, Description = "Push the configuration to device, register the devices", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesHPOXPdRegisterApp(string session_id, string queue_id)
		{
			// Returns the Wes bool for the registration, with no extra checks in this class.
			return this.Wes.HPOXPdRegisterWES(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesHPOXPdUnregisterWES", Accessibility = Accessibility.Restricted, Description = "Unregister the devices", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesHPOXPdUnregisterApp(string session_id, string queue_id)
		{
			// Paired with the register call above, with the same arguments and the same bool
			// pass-through.
			return this.Wes.HPOXPdUnregisterWES(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesHPOXPdCheckStatus", Accessibility = Accessibility.Restricted, Description = "Check and update the device status", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesHPOXPdCheckStatus(string session_id, string queue_id)
		{
			// Unlike several other check-status wrappers, this one returns the bool from Wes
			// instead of nothing.
			return this.Wes.HPOXPdCheckStatus(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesHPOXPdClearCertificate", Accessibility = Accessibility.Restricted, Description = "Clear the devices resources", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesHPOXPdClearCertificate(string session_id, string queue_id, string certSubject = null)
		{
			// certSubject is optional and defaults to null. Unlike the resource arguments of other
			// wrappers, it is passed after the token, so a call that gives only the two ids
			// forwards null for it.
			return this.Wes.HPOXPdClearServerCertificates(session_id, queue_id, CancellationToken.None, certSubject);
		}

		[RemoteMethod("Crystal.WesBrotherBSIRegisterApp", Accessibility = Accessibility.Restricted, Description = "Register the device with the server", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OX1000')')
            """, ExampleOutput = "([...])")]
		public bool WesBrotherBSIRegisterApp(string session_id, string queue_id)
		{
			// The Wes call returns a value that needs AwaitResult to yield the bool. This is the
			// only wrapper in the file that does so.
			return this.Wes.BrotherBsiRegisterWES(session_id, queue_id, CancellationToken.None).AwaitResult();
		}

		[RemoteMethod("Crystal.WesOkisXP2RegisterWES", Accessibility = Accessibility.Restricted, Description = "Register the devices", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesOkisXP2RegisterApp(string session_id, string queue_id)
		{
			// The bool comes straight from Wes, as with the other register wrappers.
			return this.Wes.OkisXP2RegisterWES(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesOkisXP2UnregisterWES", Accessibility = Accessibility.Restricted, Description = "Unregister the devices", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesOkisXP2UnregisterApp(string session_id, string queue_id)
		{
			// Forwards the two ids with CancellationToken.None and returns the bool.
			return this.Wes.OkisXP2UnregisterWES(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesOkisXP2CheckStatus", Accessibility = Accessibility.Restricted, Description = "Check and update the device status", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesOkisXP2CheckStatus(string session_id, string queue_id)
		{
			// Returns the Wes bool for the status check rather than nothing.
			return this.Wes.OkisXP2CheckStatus(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesOkiOPRegisterWES", Accessibility = Accessibility.Restricted, Description = "Register the devices", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesOkiOPRegisterApp(string session_id, string queue_id)
		{
			// IsSuccess reduces the Wes result object to a bool, so any other detail that object
			// carries is dropped before it reaches the caller.
			return this.Wes.OkiOPRegisterWES(session_id, queue_id, CancellationToken.None).IsSuccess;
		}

		[RemoteMethod("Crystal.WesOkiOPUnregisterWES", Accessibility = Accessibility.Restricted, Description = "Unregister the devices", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesOkiOPUnregisterApp(string session_id, string queue_id)
		{
			// Also returns only IsSuccess from the Wes result, the same reduction as the register
			// call above.
			return this.Wes.OkiOPUnregisterWES(session_id, queue_id, CancellationToken.None).IsSuccess;
		}

		[RemoteMethod("Crystal.WesOkiOPCheckStatus", Accessibility = Accessibility.Restricted, Description = "Check and update the device status", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesOkiOPCheckStatus(string session_id, string queue_id)
		{
			// Unlike the two calls above, OkiOPCheckStatus already returns a bool, so it is
			// returned as is.
			return this.Wes.OkiOPCheckStatus(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesToshibaOPRegisterWES", Accessibility = Accessibility.Restricted, Description = "Register the devices", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesToshibaOPRegisterApp(string session_id, string queue_id)
		{
			// Reduces the Wes result to IsSuccess, discarding the rest of the result object.
			return this.Wes.ToshibaOPRegisterWES(session_id, queue_id, CancellationToken.None).IsSuccess;
		}

		[RemoteMethod("Crystal.WesToshibaOPUnregisterWES", Accessibility = Accessibility.Restricted, Description = "Unregister the devices", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesToshibaOPUnregisterApp(string session_id, string queue_id)
		{
			// The same IsSuccess reduction as the register call above.
			return this.Wes.ToshibaOPUnregisterWES(session_id, queue_id, CancellationToken.None).IsSuccess;
		}

		[RemoteMethod("Crystal.WesToshibaOPCheckStatus", Accessibility = Accessibility.Restricted, Description = "Check and update the device status", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesToshibaOPCheckStatus(string session_id, string queue_id)
		{
			// The check-status member returns a bool directly, so no IsSuccess step is needed.
			return this.Wes.ToshibaOPCheckStatus(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesCanonForceRefresh", Accessibility = Accessibility.Restricted, Description = "Clear the devices resources", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesCanonForceRefresh(string session_id, string queue_id)
		{
			// Forwards with CancellationToken.None and returns the Wes bool.
			return this.Wes.WesCanonForceRefresh(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesCanonUpdateConfig", Accessibility = Accessibility.Restricted, Description = "Ask the device to update the configuration", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesCanonUpdateConfig(string session_id, string queue_id)
		{
			// Returns the bool reported by Wes for the configuration update.
			return this.Wes.WesCanonUpdateConfig(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesCanonCheckStatus", Accessibility = Accessibility.Restricted, Description = "Ask the server to check and update the device status", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesCanonCheckStatus(string session_id, string queue_id)
		{
			// This check-status wrapper returns the bool from Wes rather than being void.
			return this.Wes.WesCanonCheckStatus(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesCanonDeleteResource", Deprecated = true, Accessibility = Accessibility.Restricted, Description = "Ask the device to Delete the WatchdocE resources", ExampleInput = """
            ('session_id', 'Q_OXFF9','keyPaths')')
            """, ExampleOutput = "([...])")]
		public bool WesCanonDeleteResource(string session_id, string queue_id, string ressource)
		{
			// The resource string is passed as the third argument, before the token.
			return this.Wes.WesCanonDeleteResource(session_id, queue_id, ressource, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesCanonDleLogs", Accessibility = Accessibility.Restricted, Description = "Download the logs of the managed spooler", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public byte[] WesCanonDlLogs(string session_id, string queue_id)
		{
			// The log bytes from Wes are returned unchanged.
			return this.Wes.WesCanonDlLogs(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesKyoceraUpdateConfig", Accessibility = Accessibility.Restricted, Description = "Ask the device to update the configuration", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesKyoceraUpdateConfig(string session_id, string queue_id)
		{
			// Forwards the two ids with CancellationToken.None and returns the bool.
			return this.Wes.WesKyoceraUpdateConfig(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesKyoceraChangePassword", Accessibility = Accessibility.Restricted, Description = "Ask the device to update the password", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesKyoceraChangePassword(string session_id, string queue_id)
		{
			// The bool result of the password change comes straight from Wes.
			return this.Wes.WesKyoceraChangePassword(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesKyoceraPushApp", Accessibility = Accessibility.Restricted, Description = "Ask the server to generate the solution and push it to the device", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesKyoceraPushApp(string session_id, string queue_id)
		{
			// Returns the Wes bool for the push request.
			return this.Wes.WesKyoceraPushApp(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesKyoceraCheckStatus", Accessibility = Accessibility.Restricted, Description = "Ask the server to check and update the device status", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public void WesKyoceraCheckStatus(string session_id, string queue_id)
		{
			// Void: the caller gets no status back, and only an exception signals a failure.
			this.Wes.WesKyoceraCheckStatus(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesKyoceraUninstallApp", Accessibility = Accessibility.Restricted, Description = "Ask the device to Uninstall the WatchdocE application", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesKyoceraUninstallApp(string session_id, string queue_id)
		{
			// Forwards unchanged and returns the Wes bool.
			return this.Wes.WesKyoceraUninstallApp(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesKyoceraDeleteResource", Accessibility = Accessibility.Restricted, Description = "Ask the device to Delete the WatchdocE resources", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9','keyPaths')')
            """, ExampleOutput = "([...])")]
		public bool WesKyoceraDeleteResource(string session_id, string queue_id, string ressource)
		{
			// The resource string, spelled ressource, goes in before the token.
			return this.Wes.WesKyoceraDeleteResource(session_id, queue_id, ressource, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesKyoceraDownloadLogs", Accessibility = Accessibility.Restricted, Description = "Download the logs of the managed spooler", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public byte[] WesKyoceraDownloadLogs(string session_id, string queue_id)
		{
			// Returns the log bytes produced by Wes without conversion.
			return this.Wes.WesKyoceraDownloadLogs(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesKyoceraForceRefresh", Accessibility = Accessibility.Restricted, Description = "Clear the devices resources", Deprecated = false, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesKyoceraForceRefresh(string session_id, string queue_id)
		{
			// Forwards with CancellationToken.None and returns the bool.
			return this.Wes.WesKyoceraForceRefresh(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesEpsonHelloRegisterWES", Accessibility = Accessibility.Restricted, Description = "Register the device with the server", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesEpsonHelloRegisterApp(string session_id, string queue_id)
		{
			// The registration result is the Wes bool, returned without change.
			return this.Wes.EpsonHelloRegisterWES(session_id, queue_id, CancellationToken.None);
		}

		[RemoteMethod("Crystal.WesEpsonHelloUnregisterWES", Accessibility = Accessibility.Restricted, Description = "Unregister the device from the server", Deprecated = true, ExampleInput = """
            ('session_id', 'Q_OXFF9')')
            """, ExampleOutput = "([...])")]
		public bool WesEpsonHelloUnregisterApp(string session_id, string queue_id)
		{
			// Paired with the register call above, with the same two ids and the bool
			// pass-through.
			return this.Wes.EpsonHelloUnregisterWES(session_id, queue_id, CancellationToken.None);
		}

		#endregion



		#region Admin

		#region Jobs

		[RemoteMethod("Crystal.AdminJobsList", Accessibility = Accessibility.Restricted, Description = "Search the active jobs matching given filters", ExampleInput = """
            ('session_id', '{"queues": ["Q_{ID1}", "Q_{ID2}"]}', 'name|||', '0', 'createTime DESC')
            """, ExampleOutput = "({ ... })")]
		public string AdminJobsList(string session_id, string filter_server, string filter_queuegroup, string filter_queue, string filter_station, string filter_domain, string filter_user, string filter_fullname, string filter_title, string filter_type, string filter_code, int start, int count, string sort)
		{
			// All fourteen arguments are forwarded by position to Jobs.AdminJobsList. Every filter
			// is a string, so swapping two of them here would still compile, and the order must
			// match the Jobs signature exactly.
			return this.Jobs.AdminJobsList(session_id, filter_server, filter_queuegroup, filter_queue, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code, start, count, sort);
		}

		[RemoteMethod("Crystal.AdminJobsGetInfo", Accessibility = Accessibility.Restricted, Description = "Get all details about a specific jobs", ExampleInput = """
            ('session_id', '{"queue": ["Q_{ID1}", "Q_{ID2}"]}', 'name|***|||',' 0', '20', 'name DESC')
            """, ExampleOutput = "({ ... })")]
		public string AdminJobsGetInfo(string session_id, string jobid)
		{
			// jobid stays a string here, and its parsing is left to Jobs.
			return this.Jobs.AdminJobsGetInfo(session_id, jobid);
		}

		#endregion

		#region Queues

		[RemoteMethod("Crystal.AdminQueuesList", Accessibility = Accessibility.Restricted, Description = "List all queues matching the search criteria, with paging(deprecated)", Deprecated = true, ExampleInput = """
            ('session_id', '{"queues": ["Q_{ID1}", "Q_{ID2}"]}', 'name|||', '0', '20', 'name DESC')
            """, ExampleOutput = "({ ... })")]
		[Obsolete("Use AdminQueuesSearch() instead")]
		public string AdminQueuesList(string session_id, string sort, string restrict, bool extended, string viewState)
		{
			// SEP marks a compound view state. Any value that contains it is refused below.
			const char SEP = '|';
			string? filters = null;
			// An empty or null view state, "*", or a lone "|" all mean no filter. Testing for "|"
			// here keeps that single-character value from reaching the separator check and
			// throwing.
			if (!string.IsNullOrEmpty(viewState) && viewState != "*" && viewState != "|")
			{
				// Any other value that contains the separator, for example "A|B", is refused with
				// NotSupportedException.
				if (viewState.IndexOf(SEP) >= 0) throw new NotSupportedException("This method is not supported anymore by this version of the server.");
				// A value without the separator, for example "Lab", is used whole as the filter.
				filters = viewState;
			}

			// Compared with AdminQueuesSearch, the filter lands in the group position, and the
			// server and search filters are null. AdminQueuesList with view state "Lab" therefore
			// searches like AdminQueuesSearch with filter_group "Lab".
			return this.Queues.Search(session_id, restrict, null, filters, null, sort, extended);
		}

		[RemoteMethod("Crystal.AdminQueuesSearch", Accessibility = Accessibility.Restricted, Description = "List all queues matching the search criteria, with paging", ExampleInput = """
            ('session_id', '{"queues": ["Q_{ID1}", "Q_{ID2}"]}', 'name|||', '0', '20', 'name DESC')
            """, ExampleOutput = "({ ... })")]
		public string AdminQueuesSearch(string session_id, string restrict, string filter_server, string filter_group, string search_filters, string sort, bool extended)
		{
			// Passed by position. filter_server, filter_group and search_filters are all strings,
			// so their order here must match Queues.Search.
			return this.Queues.Search(session_id, restrict, filter_server, filter_group, search_filters, sort, extended);
		}

		[RemoteMethod("Crystal.AdminQueuesGetCounters", Accessibility = Accessibility.Restricted, Description = "Get the number of jobs in each state for a queue", ExampleInput = """
            ('session_id', 'Q_{ID1}')
            """, ExampleOutput = "({...})")]
		public string AdminQueuesGetCounters(string session_id, string restrict)
		{
			// restrict is passed straight through, and the counter text comes back from Queues
			// unchanged.
			return this.Queues.GetCounters(session_id, restrict);
		}

		[RemoteMethod("Crystal.AdminMonitoringListQueuesErrors", Accessibility = Accessibility.Restricted, Description = "Get a summary of error for each queue in the specified view", ExampleInput = """
            ('session_id', 'AVIEW')
            """, ExampleOutput = "({...})")]
		public string AdminMonitoringListQueuesErrors(string session_id, string view)
		{
			// The view name goes to Queues as given. No view is resolved in this class.
			return this.Queues.MonitoringListErrors(session_id, view);
		}

		[RemoteMethod("Crystal.AdminQueuesGetIdFromDeviceName", Accessibility = Accessibility.Restricted, Description = "Returns the queue id of a printer", ExampleInput = """
            ('session_id', 'myloginname','myPrinter')
            """, ExampleOutput = "([...])")]
		public string AdminQueuesGetIdFromDeviceName(string session_id, string printer)
		{
			// The printer name is not checked here. Queues resolves it to a queue id.
			return this.Queues.GetIdFromDeviceName(session_id, printer);
		}

		[RemoteMethod("Crystal.AdminQueuesExport", Accessibility = Accessibility.Restricted, Description = "Export the list of queues to a file", ExampleInput = """
            ('session_id', '*','*','*','<sort field=\"Name\" type=\"ASC\" />','download','xml','UTF-8','all')
            """, ExampleOutput = "([...])")]
		public byte[] AdminQueuesExport(string session_id, string filterDevice, string filterBrand, string filterDriver, string sort, string exportTarget, string targetParam, string exportFormat, string formatParam, string headersList)
		{
			// Ten arguments go by position. Here the target pair comes before the format pair, the
			// reverse of the order in the stats export wrappers below.
			return this.Queues.Export(session_id, filterDevice, filterBrand, filterDriver, sort, exportTarget, targetParam, exportFormat, formatParam, headersList);
		}

		[RemoteMethod("Crystal.AdminQueuesUnblockAllJobs", ExampleInput = """
            ('session_id', '', '', '', '', '', '', '', '', '', 'Q_A5')
            """, ExampleOutput = "()", Description = "Require the device to start printing the jobs which are being blocked", Deprecated = true)]
		public void AdminQueuesUnblockAllJobs(string session_id, string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_fullname, string filter_title, string filter_type, string filter_code, string target)
		{
			// Eleven strings are forwarded in order, and target is the last of them.
			this.Jobs.AdminQueuesUnblockAllJobs(session_id, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code, target);
		}

		[RemoteMethod("Crystal.AdminQueuesDeleteAllJobs", ExampleInput = """
            ('session_id', '', '', '', '', '', '', '', '', '', 'Q_A5')
            """, ExampleOutput = "()", Description = "Delete the jobs which are being spooled on the device", Deprecated = true)]
		public void AdminQueuesDeleteAllJobs(string session_id, string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_fullname, string filter_title, string filter_type, string filter_code)
		{
			// Takes the same filters as the unblock-all call above but has no target argument.
			this.Jobs.AdminQueuesDeleteAllJobs(session_id, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code);
		}

		[RemoteMethod("Crystal.AdminQueuesUnblockJob", ExampleInput = """
            ('session_id', 42)
            """, ExampleOutput = "()", Description = "Require the device to start printing a job which is being blockedsss")]
		public void AdminQueuesUnblockJob(string session_id, string target, string job_id)
		{
			// target comes before job_id in this signature, while AdminQueuesDeleteJob below takes
			// job_id first and then queueId.
			this.Jobs.AdminQueuesUnblockJob(session_id, target, job_id);
		}

		[RemoteMethod("Crystal.AdminQueuesDeleteJob", ExampleInput = """
            ('session_id', 42|...)
            """, ExampleOutput = "()", Description = "Delete a jobs which is being spooled on the device")]
		public void AdminQueuesDeleteJob(string session_id, string job_id, string queueId)
		{
			// job_id and queueId are forwarded in that order to Jobs.AdminQueuesDeleteJob.
			this.Jobs.AdminQueuesDeleteJob(session_id, job_id, queueId);
		}

		[RemoteMethod("Crystal.AdminQueuesArchiveAllJobs", ExampleInput = """
            ('session_id', '', '', '', '', '', '', '', '', '', 'Q_A5')
            """, ExampleOutput = "()", Description = "Archive the jobs which are being spooled on the device")]
		public void AdminQueuesArchiveAllJobs(string session_id, string xml, string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_fullname, string filter_title, string filter_type, string filter_code)
		{
			// Goes to Archives rather than Jobs. xml is forwarded second, ahead of the nine
			// filters.
			this.Archives.AdminQueuesArchiveAllJobs(session_id, xml, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_fullname, filter_title, filter_type, filter_code);
		}

		[RemoteMethod("Crystal.AdminQueuesArchiveJob", ExampleInput = """
            ('session_id', 44|...)
            """, ExampleOutput = "()", Description = "Archive a jobs which is being spooled on the device")]
		public string AdminQueuesArchiveJob(string session_id, string job_id, string xml)
		{
			// The string returned by Archives is passed back to the caller unchanged.
			return this.Archives.AdminQueuesArchiveJob(session_id, job_id, xml);
		}

		[RemoteMethod("Crystal.AdminQueuesResume", ExampleInput = """
            ('session_id', 'Q_A5')
            """, ExampleOutput = "()", Description = "Send the Resume command to a spooler")]
		public void AdminQueuesResume(string session_id, string id)
		{
			// Void. A failed resume shows only as an exception from Queues.
			this.Queues.Resume(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesPause", ExampleInput = """
            ('session_id', 'Q_A5')
            """, ExampleOutput = "()", Description = "Send the Pause command to a spooler")]
		public void AdminQueuesPause(string session_id, string id)
		{
			// Void, like resume. The id is forwarded as given.
			this.Queues.Pause(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesEnable", ExampleInput = """
            ('session_id', 'Q_A5')
            """, ExampleOutput = "()", Description = "Enable a queue, or a queue group")]
		public void AdminQueuesEnable(string session_id, string id)
		{
			// The same id argument serves for a queue or a group, and Queues tells them apart.
			this.Queues.Enable(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesDisable", ExampleInput = """
            ('session_id', 'Q_A5')
            """, ExampleOutput = "()", Description = "Disable a queue, or a queue group")]
		public void AdminQueuesDisable(string session_id, string id)
		{
			// Mirrors the enable call, with the same id handling.
			this.Queues.Disable(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesRazMonitors", ExampleInput = """
            ('session_id', 'Q_A5')
            """, ExampleOutput = "()", Description = "Reset the alerting timers")]
		public void AdminQueuesRazMonitors(string session_id, string id)
		{
			// Forwards the id and returns nothing.
			this.Queues.RazMonitors(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesImportExternal", ExampleInput = """
            ('session_id', 'Q_A5', '...')
            """, ExampleOutput = "()", Description = "Do not use this method!")]
		[Obsolete("Do not use this method!")]
		public void AdminQueuesImportExternal(string session_id, string id, string xml)
		{
			// Still forwards to Queues despite the Obsolete attribute, which here is a warning,
			// not an error, so it can still be compiled against.
			this.Queues.ImportExternal(session_id, id, xml);
		}

		[RemoteMethod("Crystal.AdminQueuesGetInfo", ExampleInput = """
            ('session_id', 'Q_A5')
            """, ExampleOutput = "({...})", Description = "Get details for a queue")]
		public string AdminQueuesGetInfo(string session_id, string id)
		{
			// Returns the text produced by Queues for the given id.
			return this.Queues.GetInfo(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueueDashboard", ExampleInput = """
            ('session_id','Q_A5', surveillance, last_jobs)
            """, ExampleOutput = "({ ... })", Description = "Returns dashboard empty data for a queue", Deprecated = true)]
		public string AdminQueueDashboard(string session_id, string id, string sections)
		{
			// Every input, including a valid queue id, ends in NotSupportedException, and Queues
			// is never called.
			throw new NotSupportedException("This method is not supported anymore");
		}

		[RemoteMethod("Crystal.AdminQueuesGetConfigInfo", ExampleInput = """
            ('session_id', 'Q_A5')
            """, ExampleOutput = "({ ... })", Description = "Get the notification config details for a queue")]
		public string AdminQueuesGetConfigInfo(string session_id, string id)
		{
			// Returns what Queues gives for the id, without changing it.
			return this.Queues.GetConfigInfo(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesGetGroupInfo", ExampleInput = """
            ('session_id', 'QG_A5')
            """, ExampleOutput = "({ ... })", Description = "Get details for a queue group")]
		public string AdminQueuesGetGroupInfo(string session_id, string id)
		{
			// Passes a group id the same way the queue calls pass a queue id.
			return this.Queues.GetGroupInfo(session_id, id);
		}

		[RemoteMethod("Crystal.AdminServerGetInfo", Accessibility = Accessibility.Restricted, Description = "Gets details about a Watchdoc Server", ExampleInput = """
            ('session_id', FMK_QUEUE_GROUP_TOKEN_ID)
            """, ExampleOutput = "( ... )")]
		public string AdminServerGetInfo(string session_id, string id)
		{
			// Although it sits among the queue methods, it forwards to Queues.AdminServerGetInfo
			// with the id as given.
			return this.Queues.AdminServerGetInfo(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesGetSecurityInfo", ExampleInput = """
            ('session_id', 'Q_A5')
            """, ExampleOutput = "({ ... })", Description = "Get security details for a queue")]
		public string AdminQueuesGetSecurityInfo(string session_id, string id)
		{
			// Returns the security details text from Queues unchanged.
			return this.Queues.GetSecurityInfo(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesGetGroupSecurityInfo", ExampleInput = """
            ('session_id', 'QG_A5')
            """, ExampleOutput = "({ ... })", Description = "Get security details for a queue group")]
		public string AdminQueuesGetGroupSecurityInfo(string session_id, string id)
		{
			// The group variant of the security lookup, with the same two-argument shape.
			return this.Queues.GetGroupSecurityInfo(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesGetServerSecurityInfo", ExampleInput = """
            ('session_id', 'QG_A5')
            """, ExampleOutput = "({ ... })", Description = "Get global security details for a server")]
		public string AdminQueuesGetServerSecurityInfo(string session_id, string id)
		{
			// The server-level variant, which still takes the same two arguments.
			return this.Queues.GetServerSecurityInfo(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesGetAclInfo", ExampleInput = """
            ('session_id', 'Q_A5', '')
            """, ExampleOutput = "({ ... })", Description = "Get client security details for a queue")]
		public string AdminQueuesGetAclInfo(string session_id, string templateId, string id, string domain, string login)
		{
			// Five arguments: the template id comes before the queue id, followed by domain and
			// login.
			return this.Queues.GetAclInfo(session_id, templateId, id, domain, login);
		}

		[RemoteMethod("Crystal.AdminQueuesGetGroupAclInfo", ExampleInput = """
            ('session_id', 'Q_A5', '')
            """, ExampleOutput = "({ ... })", Description = "Get client security details for a queue group")]
		public string AdminQueuesGetGroupAclInfo(string session_id, string templateId, string id)
		{
			// Three arguments only. The group form has no domain or login.
			return this.Queues.GetGroupAclInfo(session_id, templateId, id);
		}

		[RemoteMethod("Crystal.AdminQueuesGetServerAclInfo", ExampleInput = """
            ('session_id', 'Q_A5', '')
            """, ExampleOutput = "({ ... })", Description = "Get client security details for a server")]
		public string AdminQueuesGetServerAclInfo(string session_id, string templateId, string id)
		{
			// Like the group form: template id, then id, with no domain or login.
			return this.Queues.GetServerAclInfo(session_id, templateId, id);
		}

		[RemoteMethod("Crystal.AdminQueuesGetPricingInfo", ExampleInput = """
            ('session_id', 'Q_A5')
            """, ExampleOutput = "({ ... })", Description = "Get pricing details for a queue")]
		public string AdminQueuesGetPricingInfo(string session_id, string id)
		{
			// Forwards the id and returns the pricing text from Queues.
			return this.Queues.GetPricingInfo(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesGetGroupPricingInfo", ExampleInput = """
            ('session_id', 'QG_A5')
            """, ExampleOutput = "({ ... })", Description = "Get pricing details for a queue group")]
		public string AdminQueuesGetGroupPricingInfo(string session_id, string id)
		{
			// The group form of the pricing lookup.
			return this.Queues.GetGroupPricingInfo(session_id, id);
		}

		[RemoteMethod("Crystal.AdminQueuesGetFailureInfo", ExampleInput = """
            ('session_id',  '*', '*', '*', '*', '*', '*', '*', '*', '*', '09/09/2009 09:00:00', '10/09/2009 15:00:00', 'createTime', 'DESC', 0, 20)
            """, ExampleOutput = "({ ... })", Description = "Get failure information details for a queue")]
		public string AdminQueuesGetFailureInfo(string session_id, string filter_queueserver, string filter_queuegroup, string filter_queue, string filter_station, string filter_domain, string filter_user, string filter_fullname, string filter_role, string filter_title, string date_from, string date_to, int start, int count, string sort)
		{
			// Fifteen arguments go by position. start and count are the only ints, and both dates
			// stay strings for Queues to parse.
			return this.Queues.GetFailureInfo(session_id, filter_queueserver, filter_queuegroup, filter_queue, filter_station, filter_domain, filter_user, filter_fullname, filter_role, filter_title, date_from, date_to, start, count, sort);
		}

		[RemoteMethod("Crystal.AdminQueuesGetServerPricingInfo", ExampleInput = """
            ('session_id', 'QG_A5')
            """, ExampleOutput = "({ ... })", Description = "Get pricing details for a queue group")]
		public string AdminQueuesGetServerPricingInfo(string session_id, string id)
		{
			// The server form of the pricing lookup, forwarded unchanged.
			return this.Queues.GetServerPricingInfo(session_id, id);
		}
		#endregion

		#region Stats

		/// <summary>
		/// Shared body of the two stats exports. It checks admin rights, builds an ExportQuery from
		/// the source name and the string arguments, stores only the non-empty filters and the
		/// format and target parameters under fixed keys, runs ExportManager and returns the bytes.
		/// Any failure is rethrown through ReportError.
		/// </summary>
		private byte[] AdminStatsExport(string export_source, string session_id, string date_from, string date_to, string filter_queue, string filter_queuegroup, string filter_station, string filter_domain, string filter_user, string filter_title, string filter_status, string filter_code, string filter_role, string filter_pmvcode, string filter_pmvid, string filter_type, string sort, string export_format, string format_param, string export_target, string target_param)
		{
			try
			{
				// This runs first, so a session without admin rights fails before any query is
				// built. The identity is reused for logging and for the anonymization flag.
				var identity = this.CheckSecurityIsAdmin(session_id, CrystalProducts.All);

				// IsInfo guards the call, so the interpolated message is built only when info
				// logging is on. The message leaves out the filter values.
				if (Sioux.IsInfo) Sioux.Info($"AdminStatsExport({export_source},{date_from},{date_to},..,{sort},{export_format},{format_param},{export_target},{target_param}) by {identity}");

				// Starts from an empty query, unlike Export, which parses one from XML.
				ExportQuery query = new();
				// With ignoreCase true, "jobs" and "JOBS" both parse. An unknown name throws
				// ArgumentException and null throws ArgumentNullException, and the catch below
				// reports both. A numeric string is also accepted as the underlying value.
				query.Source = (ExportSource) Enum.Parse(typeof(ExportSource), export_source, true);
				// Parsed the same way. A name that parses but is not Csv, Xml or Excel reaches the
				// default branch of the format switch.
				query.Format = (ExportFormat) Enum.Parse(typeof(ExportFormat), export_format, true);
				// Parsed the same way. A value other than Mail, ExecuteProcess or PipeProcess is
				// accepted and simply leaves target_param unused.
				query.Target = (ExportTarget) Enum.Parse(typeof(ExportTarget), export_target, true);
				query.Sort = sort;

				// SetRange reads the date range from the two strings, so their format is handled
				// there, not in this method.
				query.SetRange(date_from, date_to);

				query["session_id"] = session_id.ToString();
				// The key holds the negated privacy role check. If
				// RolesIsAdminVisualisationUserPrivacy returns true, the value is "false".
				// ToLowerInvariant turns the bool text "True"/"False" into "true"/"false".
				query["mustAnonymize"] = (!this.RolesIsAdminVisualisationUserPrivacy(identity)).ToString().ToLowerInvariant();

				// Each filter is set only when non-empty. An empty string and null both leave the
				// key absent rather than storing an empty filter.
				if (!string.IsNullOrEmpty(filter_queue)) query["queue"] = filter_queue;
				if (!string.IsNullOrEmpty(filter_queuegroup)) query["queuegroup"] = filter_queuegroup;
				if (!string.IsNullOrEmpty(filter_station)) query["station"] = filter_station;
				if (!string.IsNullOrEmpty(filter_domain)) query["domain"] = filter_domain;
				if (!string.IsNullOrEmpty(filter_user)) query["user"] = filter_user;
				if (!string.IsNullOrEmpty(filter_title)) query["title"] = filter_title;
				if (!string.IsNullOrEmpty(filter_status)) query["status"] = filter_status;
				if (!string.IsNullOrEmpty(filter_code)) query["code"] = filter_code;
				if (!string.IsNullOrEmpty(filter_role)) query["role"] = filter_role;
				// Both public wrappers pass null for pmvcode and pmvid, so these two keys are
				// never set through them.
				if (!string.IsNullOrEmpty(filter_pmvcode)) query["pmvcode"] = filter_pmvcode;
				if (!string.IsNullOrEmpty(filter_pmvid)) query["pmvid"] = filter_pmvid;
				// type is set only for job exports. The roles wrapper passes null here.
				if (!string.IsNullOrEmpty(filter_type)) query["type"] = filter_type;

				// format_param is stored under a key that depends on the format. For example, Xml
				// with "UTF-8" sets encoding to "UTF-8".
				switch (query.Format)
				{
					case ExportFormat.Csv:
					{
						// For Csv, the parameter is kept under csv-target.
						query["csv-target"] = format_param;
						break;
					}
					case ExportFormat.Xml:
					{
						query["encoding"] = format_param;
						break;
					}
					case ExportFormat.Excel:
					{
						// For Excel, the parameter is kept under excel-format.
						query["excel-format"] = format_param;
						break;
					} 
					default:
					{
						// The exception is logged through Sioux.Error and then thrown, so it also
						// passes through the catch and ReportError below.
						var nie = new NotImplementedException("*" + export_format + "* Not Yet Implemented !");
						Sioux.Error("*" + export_format + "* Not Yet Implemented !", nie);
						throw nie;
					}
				}

				// Only three targets read target_param. With no default branch, any other target
				// continues without error.
				switch (query.Target)
				{
					case ExportTarget.Mail:
					{
						// For Mail, target_param is stored as the address under mail-address.
						query["mail-address"] = target_param;
						break;
					}
					case ExportTarget.ExecuteProcess:
					{
						// ExecuteProcess and PipeProcess store target_param under the same
						// command-line key. The Target value already set on the query tells them
						// apart.
						query["command-line"] = target_param;
						break;
					}

					case ExportTarget.PipeProcess:
					{
						query["command-line"] = target_param;
						break;
					}
				}

				// No cancellation is possible through this token, the same as in Export.
				var ct = CancellationToken.None;

				var exporter = new ExportManager(this.Context);

				// The Slice from the exporter goes through ToBytes, the same conversion Export
				// uses.
				return ToBytes(exporter.Export(query, ct));
			}
			catch (Exception ex)
			{
				// Any failure, including the enum parse and the security check above, is reported
				// with only the source name, for example "AdminStatsExport,Jobs,...". No filter or
				// session value goes into the context string.
				throw ReportError("AdminStatsExport," + export_source + ",...", ex);
			}
		}

		/// <summary>
		/// Public entry for job exports. It fixes the source to "Jobs" and forwards filter_type,
		/// which the roles export does not take.
		/// </summary>
		[RemoteMethod("Crystal.AdminStatsExportJobs", Accessibility = Accessibility.Restricted, Description = "Export the list of jobs to a file", ExampleInput = "('session_id','','','','','','','','','','','*','*','','xml','UTF-8','download',''')", ExampleOutput = "([...])")]
		public byte[] AdminStatsExportJobs(string session_id,
			string date_from,
			string date_to,
			string filter_queue,
			string filter_queuegroup,
			string filter_station,
			string filter_domain,
			string filter_user,
			string filter_title,
			string filter_status,
			string filter_code,
			string filter_role,
			string filter_type,
			string sort,
			string export_format,
			string format_param,
			string export_target,
			string target_param)
		{
			// The two nulls fill the pmvcode and pmvid slots, and filter_type goes into the type
			// slot right after them.
			return AdminStatsExport("Jobs", session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, null, null, filter_type, sort, export_format, format_param, export_target, target_param);
		}

		/// <summary>
		/// Same arguments as the jobs export minus filter_type, with the source fixed to "Roles".
		/// </summary>
		[RemoteMethod("Crystal.AdminStatsExportRoles", Accessibility = Accessibility.Restricted, Description = "Export the list of prints to a file", ExampleInput = "('session_id','','','','','','','','','','','*','','xml','UTF-8','download',''')", ExampleOutput = "([...])")]
		public byte[] AdminStatsExportRoles(string session_id,
			string date_from,
			string date_to,
			string filter_queue,
			string filter_queuegroup,
			string filter_station,
			string filter_domain,
			string filter_user,
			string filter_title,
			string filter_status,
			string filter_code,
			string filter_role,
			string sort,
			string export_format,
			string format_param,
			string export_target,
			string target_param)
		{
			// Three nulls fill pmvcode, pmvid and type, so a roles export never carries those
			// keys.
			return AdminStatsExport("Roles", session_id, date_from, date_to, filter_queue, filter_queuegroup, filter_station, filter_domain, filter_user, filter_title, filter_status, filter_code, filter_role, null, null, null, sort, export_format, format_param, export_target, target_param);
		}

		#endregion

		#endregion

	}

}
