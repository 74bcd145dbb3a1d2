using System;
using System.Reflection;
using System.Threading;

namespace Renvolia.Tools
{
	/// <summary>Classifies the exceptions caught by the callers: which ones must never be swallowed, and which ones point to a bug</summary>
	public static class ExceptionExtensions
	{

		/// <summary>Returns true for errors that leave the process in an unknown state, and that no catch block should swallow</summary>
		public static bool IsFatalError(this Exception e)
		{
			e = Unwrap(e);
			return e is OutOfMemoryException
				|| e is StackOverflowException
				|| e is ThreadAbortException
				|| e is AccessViolationException
				|| e is InvalidProgramException
				|| e is BadImageFormatException;
		}

		/// <summary>Returns true for errors that come from a mistake in the code rather than from the environment or the input (fatal errors included)</summary>
		public static bool IsLikelyBug(this Exception e)
		{
			e = Unwrap(e);
			return e is NullReferenceException
				|| e is ArgumentException
				|| e is InvalidCastException
				|| e is IndexOutOfRangeException
				|| e is NotImplementedException
				|| e is DivideByZeroException
				|| IsFatalError(e);
		}

		/// <summary>If e is an AggregateException with a single inner exception, returns that one</summary>
		public static Exception UnwrapIfAggregate(this Exception e)
		{
			if (e is AggregateException aggregate)
			{
				aggregate = aggregate.Flatten();
				if (aggregate.InnerExceptions.Count == 1) return aggregate.InnerExceptions[0];
			}
			return e;
		}

		/// <summary>Returns the exception that an AggregateException (with a single inner exception) or a TargetInvocationException wraps</summary>
		public static Exception Unwrap(this Exception e)
		{
			while (true)
			{
				var inner = e is TargetInvocationException tie ? tie.InnerException : UnwrapIfAggregate(e);
				if (inner == null || ReferenceEquals(inner, e)) return e;
				e = inner;
			}
		}

		/// <summary>The runtime's own Exception.PrepForRemoting, when it has one</summary>
		private static readonly MethodInfo s_prepForRemoting = typeof(Exception).GetMethod("PrepForRemoting", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);

		/// <summary>Keeps the stack trace of an exception caught elsewhere, so that throwing it again does not lose where it was first thrown; returns the same exception</summary>
		public static Exception PrepForRemoting(this Exception e)
		{
			s_prepForRemoting?.Invoke(e, null);
			return e;
		}

	}
}
