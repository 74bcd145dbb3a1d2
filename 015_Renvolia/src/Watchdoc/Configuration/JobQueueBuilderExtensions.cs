 using System;
using System.Collections.Generic;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Configuration
{
	/// <summary>
	/// Fluent setters shared by every queue builder. The generic TBuilder lets a chain keep the
	/// derived builder type, so PhysicalQueueBuilder methods stay callable after these.
	/// </summary>
	public static class JobQueueBuilderExtensions
	{

		/// <summary>Override the item kind</summary>
		/// <typeparam name="TBuilder">Actual type of the item being configured</typeparam>
		/// <param name="builder">Instance of the <see cref="JobQueueBuilder">recipient builder</see>.</param>
		/// <param name="kind">Kind of the printing queue</param>
		public static TBuilder WithKind<TBuilder>(this TBuilder builder, string kind)
			where TBuilder : JobQueueBuilder
		{
			Contract.NotNull(kind, nameof(kind));
			builder.Kind = kind;
			// Both kind tags are removed before one is added, so Tags never keeps a stale "mfp" or
			// "plotter". Calling WithKind("mfp") twice still leaves a single "mfp" tag.
			if (kind != "mfp") builder.Tags.Remove("mfp");
			if (kind != "plotter") builder.Tags.Remove("plotter");
			if (kind == "mfp") builder.Tags.Add("mfp");
			if (kind == "plotter") builder.Tags.Add("plotter");
			return builder;
		}

		/// <summary>
		/// A null driver or driverVersion keeps the current value. With createShadow, the shadow
		/// name is derived from the shared name, e.g. "Floor2" gives "Floor2 Shadow". This
		/// overwrites an earlier WithShadow, so call WithShadow after this to keep a custom name.
		/// </summary>
		public static TBuilder WithShared<TBuilder>(this TBuilder builder, string name, string driver = null, bool createShadow = true, string driverVersion = null)
			where TBuilder : JobQueueBuilder
		{
			builder.Shared = name;
			if (driver != null) builder.Driver = driver;
			if (driverVersion != null) builder.DriverVersion = driverVersion;
			if (createShadow) builder.Shadow = name + " Shadow";
			return builder;
		}

		public static TBuilder WithShadow<TBuilder>(this TBuilder builder, string name)
			where TBuilder : JobQueueBuilder
		{
			builder.Shadow = name;
			return builder;
		}

		public static TBuilder ConfigureCheckout<TBuilder>(this TBuilder builder, QueueCheckoutSectionBuilder checkout)
			where TBuilder : JobQueueBuilder
		{
			builder.Checkout = checkout;
			return builder;
		}

		/// <summary>
		/// The delegate receives the current Checkout as is, null included. Unlike ConfigureAcls,
		/// no section is created here.
		/// </summary>
		public static TBuilder ConfigureCheckout<TBuilder>(this TBuilder builder, Action<QueueCheckoutSectionBuilder> configure)
			where TBuilder : JobQueueBuilder
		{
			configure(builder.Checkout);
			return builder;
		}

		public static TBuilder ConfigureCost<TBuilder>(this TBuilder builder, QueueCostSectionBuilder cost)
			where TBuilder : JobQueueBuilder
		{
			builder.Cost = cost;
			return builder;
		}

		public static TBuilder ConfigureCost<TBuilder>(this TBuilder builder, Action<QueueCostSectionBuilder> configure)
			where TBuilder : JobQueueBuilder
		{
			configure(builder.Cost);
			return builder;
		}

		public static TBuilder ConfigureAcls<TBuilder>(this TBuilder builder, Action<JobQueueAclsSectionBuilder> configure)
			where TBuilder : JobQueueBuilder
		{
			// The ACL section is created on first use and stored back, so later calls edit the
			// same section.
			var acls = builder.Acls ?? new JobQueueAclsSectionBuilder();
			configure(acls);
			builder.Acls = acls;
			return builder;
		}

		/// <summary>Change the cost of this queue</summary>
		public static TBuilder WithCost<TBuilder>(this TBuilder builder, QueueCostSectionBuilder cost)
			where TBuilder : JobQueueBuilder
		{
			// Unlike ConfigureCost(cost), a null cost is rejected here.
			Contract.NotNull(cost, nameof(cost));
			builder.Cost = cost;
			return builder;
		}

		/// <summary>Change the fail-safe mode of this queue</summary>
		/// <param name="builder">Instance of the <see cref="JobQueueBuilder">recipient builder</see>.</param>
		/// <param name="failSafe">Value of the fail-safe flag of the analysis section</param>
		public static TBuilder WithFailSafe<TBuilder>(this TBuilder builder, bool failSafe = true)
			where TBuilder : JobQueueBuilder
		{
			// The analysis section is created on demand. An existing one keeps its other settings.
			if (builder.Analysis == null) builder.Analysis = new AnalysisSectionBuilder();
			builder.Analysis.AllowFailSafe = failSafe;
			return builder;
		}

		/// <summary>
		/// Change the JobTicket Pool where the queue looks for matching job ticket on checkout.
		/// </summary>
		/// <param name="builder">Instance of the <see cref="JobQueueBuilder">recipient builder</see>.</param>
		/// <param name="pool">The name of the pool</param>
		public static TBuilder WithJobTicketPool<TBuilder>(this TBuilder builder, string pool)
			where TBuilder : JobQueueBuilder
		{
			builder.JobTicketPool = pool;
			return builder;
		}

		/// <summary>Change the platform tags of the queue</summary>
		/// <param name="builder">Instance of the <see cref="JobQueueBuilder">recipient builder</see>.</param>
		/// <param name="tags">Tags</param>
		public static TBuilder WithPlatformTags<TBuilder>(this TBuilder builder, string tags)
			where TBuilder : JobQueueBuilder
		{
			builder.PlatformTags = tags;
			return builder;
		}

		/// <summary>Change the platform infos for Win32 spools</summary>
		/// <param name="builder">Instance of the <see cref="JobQueueBuilder">recipient builder</see>.</param>
		/// <param name="driverId">id of the driver</param>
		/// <param name="driverName">Driver name GDI (ex: RICOH Aficio MPC 4501 PCL 6)</param>
		/// <param name="driverVersion">Driver version (ex: 6.15.1.16)</param>
		/// <param name="modelName">Model Name of the device (ex: Aficio MPC 4501)</param>
		public static TBuilder WithPlatformWin32<TBuilder>(this TBuilder builder, string driverId, string driverName, string driverVersion, string modelName)
			where TBuilder : JobQueueBuilder
		{
			// The generic driver fields and the Win32 copies are set together so they agree. This
			// overrides a driver given earlier to WithShared.
			builder.Driver = driverName;
			builder.DriverVersion = driverVersion;
			builder.PlatformWin32DriverName = driverName;
			builder.PlatformWin32DriverVersion = driverVersion;
			builder.PlatformWin32ModelName = modelName;
			builder.PlatformWin32DriverId = driverId;
			return builder;
		}

	}

}
