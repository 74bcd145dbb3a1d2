/*
 * Toshiba-specific pieces of the open-platform embedded workflow: a session handler built from a
 * job queue, and a device bound to the Toshiba V1 SOAP message builder. The handler reports its
 * instance type, reads MDS mode from configuration, and supplies the device when the base class
 * asks for one. A static helper writes the XML definition of an instance, with auth, pod, quota
 * and device sections whose layout depends on the UI version and the schema version.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Instances;
using Renvolia.Watchdoc.Queues;
using Renvolia.Watchdoc.SpoolMonitor;
using Renvolia.WES.OpenPlatform.SoapManagement;
using NodaTime;

namespace Renvolia.WES.OpenPlatform
{
	public sealed class OpenPlatformDeviceToshiba : OpenPlatformDevice
	{
		public OpenPlatformDeviceToshiba(OpenPlatformSessionHandlerToshiba session)
			: base(session, OpenPlatformSoapMessageBuilder.ToshibaV1)
		{ }
	}

	public class OpenPlatformSessionHandlerToshiba : OpenPlatformSessionHandler
	{
		/// <summary>
		/// Protected, so outside code builds handlers through CreateFromQueue.
		/// </summary>
		protected OpenPlatformSessionHandlerToshiba(JobQueue queue, string netPodId, OpenPlatformWesInstance instance) : base(queue, netPodId, instance)
		{
		}

		/// <summary>
		/// Hides the base factory with new and uses the queue id as the pod id; a null queue is
		/// rejected by Contract.NotNull before any construction.
		/// </summary>
		public new static OpenPlatformSessionHandlerToshiba CreateFromQueue(JobQueue queue, OpenPlatformWesInstance instance)
		{
			Contract.NotNull(queue, "queue");
			return new OpenPlatformSessionHandlerToshiba(queue, queue.Id, instance);
		}

		public override bool IsMDSMode
		{
			// True only when the setting equals "MDS" exactly; a missing setting falls back to
			// "LDAP" and so gives false.
			get { return WesInstance.ConfigNode.GetString("device/authentication-type", "LDAP") == "MDS"; }
		}

		public override InstanceType Type
		{
			get { return InstanceType.WesToshibaOP; }
		}

		/// <summary>
		/// Override used by the base handler to obtain its device; passing this ties the device to
		/// this session.
		/// </summary>
		protected override OpenPlatformDevice GetNewOpenPlatformDeviceInstance()
		{
			return new OpenPlatformDeviceToshiba(this);
		}

		/// <summary>
		/// Builds the XML as text; isUiV3 adds the colour and image-path fields and switches login
		/// PIN on, and version decides the shape of the auth blocks.
		/// </summary>
		public static string GetInstanceDefinition(string wesType, string id, string name, bool isUiV3, string keybDomain, string oem, int version = 3)
		{
			var builder = new CrystalXmlBuilder();

			var instanceAttributes = new { id, type = wesType, enabled = true, version };
			builder.BeginElementWithAttributes("instance", instanceAttributes);
			builder.WriteField("instance-name", name, 2);
			builder.WriteField("lang-code", "AUTO", 2);
			builder.WriteField("instance-ui-version", (isUiV3 ? "V3" : "V2"), 2);
			if (isUiV3)
			{
				builder.WriteField("button-color", "#FF9015", 2);
				builder.WriteField("customimagespath", String.Empty, 2);
			}
			builder.BeginElement("auth", 2);
			{
				builder.BeginElementWithAttribute("keyb", "enabled", "true", 4);
				{
					builder.WriteField("domain", keybDomain, 6);
					// Versions above 3 write separate PUK, PIN and password flags, while 3 or less
					// writes one mode string; for example version 4 with isUiV3 false gives puk
					// true, loginpin false, loginpwd false.
					if (version > 3)
					{
						builder.WriteField("puk_enabled", true, 6);
						builder.WriteField("loginpin_enabled", isUiV3, 6);
						builder.WriteField("loginpwd_enabled", false, 6);
					}
					else
					{
						builder.WriteField("mode", "PUK", 6);
					}
				}
				builder.EndElement("keyb", 4);
				builder.BeginElementWithAttribute("card", "enabled", "true", 4);
				{
					builder.WriteField("domain", "CARDS", 6);
					if (version > 3)
					{
						builder.BeginElement("selfreg", 6);
						builder.WriteField("puk_enabled", true, 8);
						builder.WriteField("loginpin_enabled", isUiV3, 8);
						builder.WriteField("loginpwd_enabled", false, 8);
						builder.EndElement("selfreg", 6);
					}
					else
					{
						builder.WriteField("selfreg", "PUK", 6);
					}
					builder.WriteField("hidmode", true, 2);
				}
				builder.EndElement("card", 4);
			}
			builder.EndElement("auth", 2);
			builder.BeginElement("pod", 2);
			builder.WriteField("sortkey", "date", 4);
			builder.WriteField("redirect", "AUTOJOBS", 4);
			builder.WriteField("unblockatlogin", false, 4);
			builder.WriteField("osa-application", isUiV3, 4);
			builder.EndElement("pod", 2);
			builder.WriteElementWithAttribute("quota", "enabled", false, 2);
			// The chained calls rely on these builder methods returning the builder itself.
			builder.BeginElement("device", 2).WriteField("address-type", "server-ip", 4).EndElement("device", 2);
			builder.EndElement("instance");
			return builder.ToString();
		}
	}
}
