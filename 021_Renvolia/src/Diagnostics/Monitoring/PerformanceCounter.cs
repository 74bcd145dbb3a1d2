/*
 * Provides performance counters that fall back to in-memory counters whenever Windows counters
 * cannot be used. A PerformanceCounterCategorySchema subclass declares its counters with Define,
 * and EnsureIsInitialized then creates or recreates the Windows category once. After that, Create
 * hands out a Win32PerformanceCounter when the category was registered, and a
 * DummyPeformanceCounter otherwise or when opening the real counter fails, so callers always
 * receive a working IPerformanceCounter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Threading;
using Renvolia.Tools;

namespace Renvolia.Diagnostics.Monitoring
{
	/// <summary>
	/// Wraps a writable counter; after disposal every operation does nothing and Value reads 0.
	/// </summary>
	sealed internal class Win32PerformanceCounter : IPerformanceCounter, IDisposable
	{
		private System.Diagnostics.PerformanceCounter m_counter;

		public Win32PerformanceCounter(string categoryName, string instanceName, string counterName, long initialValue = 0)
		{
			var pc = new System.Diagnostics.PerformanceCounter(categoryName, counterName, instanceName, false);
			pc.RawValue = initialValue;
			m_counter = pc;
		}

		~Win32PerformanceCounter()
		{
			this.Dispose(false);
		}

		public long Value
		{
			get
			{
				// The local copy keeps a concurrent Dispose from nulling the field between the
				// check and the use.
				var counter = m_counter;
				return counter == null ? 0 : counter.RawValue;
			}
		}

		public void Increment()
		{
			var counter = m_counter;
			if (counter != null) counter.Increment();
		}

		public void IncrementBy(long value)
		{
			var counter = m_counter;
			if (counter != null) counter.IncrementBy(value);
		}

		public void Set(long value)
		{
			var counter = m_counter;
			if (counter != null) counter.RawValue = value;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// Exchange hands the counter to only the first Dispose or finalizer run; from the
			// finalizer (disposing false) the reference is just dropped, without removing the
			// instance.
			var counter = Interlocked.Exchange(ref m_counter, null);
			if (disposing && counter != null)
			{
				try
				{
					counter.RemoveInstance();
					counter.Dispose();
				}
				catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
				{
				}
			}
		}
	}

	/// <summary>
	/// Keeps the value in memory with atomic operations; Create returns it when no Windows counter
	/// is available.
	/// </summary>
	sealed internal class DummyPeformanceCounter : IPerformanceCounter, IDisposable
	{
		long m_value;

		public DummyPeformanceCounter(long initialValue = 0)
		{
			m_value = initialValue;
		}

		public long Value
		{
			get { return Interlocked.Read(ref m_value); }
		}

		public void Increment()
		{
			Interlocked.Increment(ref m_value);
		}

		public void IncrementBy(long value)
		{
			Interlocked.Add(ref m_value, value);
		}

		public void Set(long value)
		{
			Interlocked.Exchange(ref m_value, value);
		}

		public void Dispose()
		{
			//... no resources to release !
		}
	}

	public abstract class PerformanceCounterCategorySchema : IPerformanceCounterCategorySchema
	{

		protected PerformanceCounterCategorySchema(string name, string help) 
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
			this.Name = name;
			this.Help = help;
		}

		public string Name { get; private set; }
		public string Help { get; private set; }
		public bool Initialized { get; private set; }
		public bool Registered { get; private set; }

		private readonly List<CounterCreationData> m_counters = new List<CounterCreationData>();

		/// <summary>
		/// Must be called before initialization, because CreateCategory publishes only the counters
		/// collected so far.
		/// </summary>
		protected CounterCreationData Define(string name, string help, PerformanceCounterType counterType)
		{
			var data = new CounterCreationData(name, help, counterType);
			m_counters.Add(data);
			return data;
		}

		public void EnsureIsInitialized()
		{
			if (!this.Initialized) this.InitializeCategory();
		}

		/// <summary>
		/// Initialized is set first, so EnsureIsInitialized does not retry after a failure;
		/// Registered becomes true only once the category exists with every defined counter.
		/// </summary>
		protected void InitializeCategory()
		{
			// may be called several times, but will publish the counters only once !

			this.Initialized = true;

			try
			{
				if (!PerformanceCounterCategory.Exists(this.Name))
				{ // the category does not exist, create it

					if (Sioux.IsDebug) Sioux.Debug("Creating Performance Counters Category '" + this.Name + "' ...");
					CreateCategory();
					if (Sioux.IsInfo) Sioux.Info("Performance Counters Category '" + this.Name + "' has been created");
				}
				else if (m_counters.Any(counter => !PerformanceCounterCategory.CounterExists(counter.CounterName, this.Name)))
				{	// some counters are missing

					// Missing counters are added by deleting the category and creating it again
					// with the full list.
					if (Sioux.IsDebug) Sioux.Debug("Recreating Performance Counters Category '" + this.Name + "' ...");
					DeleteCategory();
					CreateCategory();
					if (Sioux.IsInfo) Sioux.Info("Performance Counters Category '" + this.Name + "' has been recreated");
				}

				this.Registered = true;
			}
			catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
			{
				Sioux.Error("Failed to create Performance Counters Category '" + this.Name + "'", e);
			}
		}

		/// <summary>
		/// Returns a real counter only when registration succeeded; otherwise, or if opening it
		/// throws, an in-memory counter starting at initialValue.
		/// </summary>
		public IPerformanceCounter Create(CounterCreationData counterData, string instanceName, long initialValue)
		{
			if (this.Registered)
			{
				try
				{
					return new Win32PerformanceCounter(this.Name, instanceName, counterData.CounterName, initialValue);
				}
				catch (Exception e) when (!ExceptionExtensions.IsFatalError(e))
				{
					// skip !
					Sioux.Warning("Failed to create Performance Counter '" + counterData.CounterName + "' of Instance '" + instanceName + "' in Category '" + this.Name + "': [" + e.GetType().Name + "] " + e.Message);
				}
			}

			return new DummyPeformanceCounter(initialValue);
		}

		private void CreateCategory()
		{
			// MultiInstance lets each Create call use its own instance name within the category.
			PerformanceCounterCategory.Create(
				this.Name,
				this.Help,
				PerformanceCounterCategoryType.MultiInstance,
				new CounterCreationDataCollection(m_counters.ToArray())
			);
		}

		private void DeleteCategory()
		{
			PerformanceCounterCategory.Delete(this.Name);
		}

		private static readonly SiouxSink Sioux = new SiouxSink("PERF", "PerformanceCounterCategorySchema");
	}

}
