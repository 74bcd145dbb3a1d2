/*
 * Configuration template for a universal job queue. Validation adds rules on top of the base queue
 * checks, and the queue's own XML holds the ticket pool and an assets block.
 */
using System;
using System.Collections.Generic;
using Renvolia.Serialization.Xml;
using Renvolia.Watchdoc.HAL;

namespace Renvolia.Watchdoc.Configuration
{

	public class UniversalQueueBuilder : JobQueueBuilder
	{

		public override IEnumerable<string> Validate()
		{
			// Base errors come first, so the joined error string lists them before these rules.
			foreach (var err in base.Validate())
			{
				yield return err;
			}
			if (this.Type != QueueType.Universal)
			{
				yield return "Type:invalid";
			}

			// Shared always null...
			if (this.Shared != null)
			{
				// A universal queue must be neither shared nor shadowed, and in line with that
				// AppendXmlCore writes no prn-shared field.
				yield return "Shared:invalid";
			}

			// Shadow / Shadow folder always null...
			if (this.Shadow != null)
			{
				yield return "Shadow:invalid";
			}


		}

		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{

			builder.WriteField("job-ticket-pool", this.JobTicketPool);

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
