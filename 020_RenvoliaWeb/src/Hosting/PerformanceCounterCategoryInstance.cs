namespace Renvolia.Web.Hosting
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Renvolia.Diagnostics.Monitoring;

	/// <summary>Counters of one instance of a category (ex: one web server), created from the category's schema and disposed together</summary>
	public abstract class PerformanceCounterCategoryInstance : IDisposable
	{
		private readonly List<IPerformanceCounter> m_counters = new List<IPerformanceCounter>();

		protected PerformanceCounterCategoryInstance(PerformanceCounterCategorySchema schema, string instanceName)
		{
			this.Schema = schema;
			this.InstanceName = instanceName;
		}

		public PerformanceCounterCategorySchema Schema { get; }

		public string InstanceName { get; }

		/// <summary>Creates the counter of this instance for a counter of the schema</summary>
		protected IPerformanceCounter Create(CounterCreationData counterData)
		{
			var counter = this.Schema.Create(counterData, this.InstanceName, 0);
			m_counters.Add(counter);
			return counter;
		}

		public void Dispose()
		{
			foreach (var counter in m_counters)
			{
				(counter as IDisposable)?.Dispose();
			}
			m_counters.Clear();
		}
	}

}
