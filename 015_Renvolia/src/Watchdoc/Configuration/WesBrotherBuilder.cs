/*
 * Builds the configuration of a Brother connector instance from three sections: auth, pod and
 * device. Configure methods edit the current section in place, and ConfigurePod creates one first
 * if it is null. With methods replace a section. AppendXmlCore writes the sections in auth, pod,
 * device order.
 */
namespace Renvolia.Watchdoc.Configuration
{
	using System;
	using Renvolia.Diagnostics.Contracts;

	using Renvolia.Serialization.Xml;

	/// <summary>Builder for a Brother device cluster</summary>
	public sealed class WesBrotherBuilder : WesInstanceBuilder<WesBrotherBuilder>
	{
		public override string Type => "WesBrother";

		/// <summary>Credentials used to authenticate devices</summary>
		public GenericAuthV2SectionBuilder Auth { get; set; } = new GenericAuthV2SectionBuilder();

		public WesBrotherBuilder ConfigureAuth(Action<GenericAuthV2SectionBuilder> configure)
		{
			var auth = this.Auth;
			configure(auth);
			this.Auth = auth;

			return this;
		}

		public WesBrotherBuilder WithAuth(GenericAuthV2SectionBuilder auth)
		{
			// Sanity check
			Contract.NotNull(auth);
			this.Auth = auth;

			return this;
		}

		/// <summary>Jobs Configuration</summary>
		public GenericPodSectionBuilder Pod { get; set; } = new GenericPodSectionBuilder();

		/// <summary>
		/// Unlike ConfigureAuth and ConfigureDevice, a null Pod is replaced by a new section before
		/// configure runs.
		/// </summary>
		public WesBrotherBuilder ConfigurePod(Action<GenericPodSectionBuilder> configure)
		{
			// Sanity check
			var pod = this.Pod ?? new GenericPodSectionBuilder();
			configure(pod);
			this.Pod = pod;
			return this;
		}

		public WesBrotherBuilder WithPod(GenericPodSectionBuilder pod)
		{
			// Sanity check
			Contract.NotNull(pod);
			this.Pod = pod;
			return this;
		}

		public GenericDeviceSectionBuilder Device { get; set; } = new GenericDeviceSectionBuilder();

		public WesBrotherBuilder ConfigureDevice(Action<GenericDeviceSectionBuilder> configure)
		{
			var device = this.Device;
			configure(device);
			this.Device = device;
			return this;
		}

		public WesBrotherBuilder WithDevice(GenericDeviceSectionBuilder device)
		{
			this.Device = device;
			return this;
		}

		/// <summary>
		/// Sections set to null through the setters are skipped by the null-conditional calls; the
		/// call order fixes the element order in the output.
		/// </summary>
		protected override void AppendXmlCore(CrystalXmlBuilder builder)
		{
			this.Auth?.AppendXml(builder);
			this.Pod?.AppendXml(builder);
			this.Device?.AppendXml(builder);
		}

	}

}
