using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Renvolia.Serialization;

namespace Renvolia.Injection
{
	/// <summary>Service instance that will be resolved at a later time</summary>
	public class Deferred<TService> : Deferred
		where TService : class
	{

		/// <summary>Instance of the service</summary>
		public TService Instance { get; private set; }

		/// <summary>Error that occured during the initialization of the service (if HasValue is true, and this is set, then it means that the initialization failed)!</summary>
		public Exception Error { get; private set; }

		private bool HasValueFlag { get; set; }

		/// <summary>Returns true if this instance has been initialized (not necessarily successfully)</summary>
		public override bool HasValue => this.HasValueFlag;

		/// <summary>Type of the service that can be received from the Locator</summary>
		public override Type ServiceType => typeof(TService);

		/// <summary>True if the initialization of this service failed</summary>
		public bool HasError => this.HasValueFlag && this.Error != null;

		/// <inheritdoc />
		internal override object GetInstance(bool required = false)
		{
			// State is copied under the lock and the missing-value check runs after it is
			// released, so exceptions are built outside the lock.
			bool hasValue;
			object value;

			lock (this)
			{
				hasValue = this.HasValueFlag;
				// A recorded error always throws, even when required is false, so a failed
				// initialization never looks like a plain null value.
				if (this.Error != null)
				{
					throw FailDeferredInstanceDidNotStartProperly(this.Error);
				}
				value = this.Instance;
			}
			// Without required, an unfilled deferred returns null instead of throwing.
			if (!hasValue && required)
			{
				throw FailDeferredInstanceDefinedButNotFilled();
			}

			return value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailDeferredInstanceDefinedButNotFilled()
		{
			return new InvalidOperationException("The service of type '" + TypeHelper.GetFriendlyName(typeof(TService)) + "' is defined, but its instance has not yet been specified. Either the code responsible for its initialization has not been executed yet, or you are accessing its value too early in the Startup process.");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailDeferredInstanceAlreadySpecified()
		{
			return new InvalidOperationException("Service of type " + TypeHelper.GetFriendlyName(typeof(TService)) + " has already an instance defined");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static InvalidOperationException FailDeferredInstanceDidNotStartProperly(Exception error)
		{
			return new InvalidOperationException("The service of type '" + TypeHelper.GetFriendlyName(typeof(TService)) + "' failed to initialize properly.", error);
		}

		/// <summary>Set the value of this deferred</summary>
		/// <exception cref="InvalidOperationException">If the instance has already been filled</exception>
		public void Set(TService instance)
		{
			lock (this)
			{
				// Set and Fail are one-shot: only Clear or CompareClear reset HasValueFlag, so a
				// second Set or Fail throws.
				if (this.HasValue)
				{
					throw FailDeferredInstanceAlreadySpecified();
				}
				this.Instance = instance;
				this.Error = null;
				this.HasValueFlag = true;
			}
		}

		/// <summary>Set the error that prevented the instance from being initialized</summary>
		/// <exception cref="InvalidOperationException">If the instance has already been filled</exception>
		public void Fail(Exception error)
		{
			lock (this)
			{
				if (this.HasValue)
				{
					throw FailDeferredInstanceAlreadySpecified();
				}
				this.Instance = null;
				this.Error = error;
				this.HasValueFlag = true;
			}
		}

		/// <summary>Atomically updates the instance to a new value, and returns previous value</summary>
		public TService Exchange(TService instance)
		{
			// Unlike Set, this never throws on an existing value and leaves Error as it is.
			lock (this)
			{
				var prev = this.Instance;
				this.Instance = instance;
				this.HasValueFlag = true;
				return prev;
			}
		}

		/// <summary>Atomically updates the instance to a new value, if it is the same as the current value, and returns the initial value</summary>
		public TService CompareExchange(TService instance, TService comparand, IEqualityComparer<TService> comparer = null)
		{
			comparer = comparer ?? EqualityComparer<TService>.Default;

			lock (this)
			{
				// On an unfilled deferred the value is stored only when comparand is null, and
				// null is returned either way.
				if (!this.HasValue)
				{
					if (comparand == null)
					{
						this.Instance = instance;
						this.HasValueFlag = true;
					}
					return null;
				}
				// A failed deferred is never replaced here; the caller just gets null.
				if (this.Error != null)
				{
					return null;
				}

				var prev = this.Instance;

				if (comparer.Equals(comparand, prev))
				{
					this.Instance = instance;
					this.HasValueFlag = true;
				}

				return prev;
			}
		}

		/// <summary>Atomic GetAndClear</summary>
		public TService Clear()
		{
			lock (this)
			{
				TService last;
				// An unfilled deferred yields null, even though Instance is reset regardless.
				if (!this.HasValueFlag)
				{
					last = null;
				}
				else
				{
					last = this.Instance;
				}
				this.Instance = null;
				this.Error = null;
				this.HasValueFlag = false;
				return last;
			}
		}

		/// <summary>Atomciaclly clear the instance, but only if it has the same value as the specified parameter</summary>
		public void CompareClear(TService comparand, IEqualityComparer<TService> comparer = null)
		{
			comparer = comparer ?? EqualityComparer<TService>.Default;

			lock (this)
			{
				// A failed deferred is left as is, so its error survives a CompareClear.
				if (this.Error != null) return;
				if (!comparer.Equals(comparand, this.Instance)) return;
				this.Instance = null;
				this.HasValueFlag = false;
			}
		}

	}

}
