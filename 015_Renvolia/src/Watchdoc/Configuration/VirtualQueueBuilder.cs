/*
 * Configuration template for a virtual queue. Validation requires the Virtual queue type on top of
 * the base checks, and the XML adds the shared name, Win32 spool settings, fixed redirect flags
 * and an assets block.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.HAL;
using Renvolia.Watchdoc.Printing.Win32;

namespace Renvolia.Watchdoc.Configuration
{

	public class VirtualQueueBuilder : JobQueueBuilder
	{

		public override IEnumerable<string> Validate()
		{
			foreach (var err in base.Validate())
			{
				yield return err;
			}
			if (this.Type != QueueType.Virtual)
			{
				yield return "Type:invalid";
			}
		}

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			builder.WriteField("prn-shared", this.Shared);
			builder.WriteField("job-ticket-pool", this.JobTicketPool);

			// This block is written as literal XML text rather than through BeginElement and
			// EndElement.
			builder.WriteLine("<queue-config>");
			var emf = Win32Spool.DefaultEmfDesiredMode();
			var csr = Win32Spool.DefaultCsrDesiredMode();
			// Maps the optional spool defaults to text: no value writes "keep", true writes "true"
			// and false writes "false".
			string semfMode = !emf.HasValue ? "keep" : emf.Value ? "true" : "false";
			string scsrMode = !csr.HasValue ? "keep" : csr.Value ? "true" : "false";
			builder.WriteLine($"<win32><emf-enabled>{semfMode}</emf-enabled><csr-enabled>{scsrMode}</csr-enabled></win32>");
			builder.WriteLine("</queue-config>");

			builder.BeginElement("redirect");
			// Both redirect flags are always written as false.
			builder.WriteField("force-redirect", false);
			builder.WriteField("failure-redirect", false);
			builder.EndElement("redirect");

			builder.BeginElement("assets");
			builder.WriteField("brand", this.Vendor);
			builder.WriteField("driver", this.Driver);
			builder.WriteField("driver-version", this.DriverVersion);
			builder.WriteField("color", this.ColorCapable);
			builder.WriteField("duplex", this.DuplexCapable);
			builder.WriteField("large", this.LargeCapable);
			builder.WriteField("kind", this.Kind);
			builder.EndElement("assets");
		}
	}

}
