namespace Renvolia.Threading.Tasks
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;

	/// <summary>Helpers to create, chain and wait for tasks</summary>
	public static class TaskHelpers
	{
		/// <summary>Completion sources of the tasks made by NewTask, so that TrySetResult can complete them</summary>
		private static readonly ConditionalWeakTable<Task, object> s_sources = new ConditionalWeakTable<Task, object>();

		#region Completed tasks...

		/// <summary>Task already completed with true</summary>
		public static readonly Task<bool> True = Task.FromResult(true);

		/// <summary>Task already completed with false</summary>
		public static readonly Task<bool> False = Task.FromResult(false);

		/// <summary>Task already completed with 1</summary>
		public static readonly Task<int> One = Task.FromResult(1);

		public static Task<T> FromResult<T>(T result) => Task.FromResult(result);

		/// <summary>Task already completed with the default value of T</summary>
		public static Task<T> Default<T>() => Task.FromResult(default(T));

		public static Task FromCancellation(CancellationToken ct) => Task.FromCanceled(ct);

		public static Task<T> FromCancellation<T>(CancellationToken ct) => Task.FromCanceled<T>(ct);

		#endregion

		#region Running and waiting...

		public static Task Run(Action action, CancellationToken ct = default) => Task.Run(action, ct);

		public static Task<TResult> Run<TResult>(Func<TResult> function, CancellationToken ct = default) => Task.Run(function, ct);

		public static Task Run(Func<Task> function, CancellationToken ct = default) => Task.Run(function, ct);

		public static Task<TResult> Run<TResult>(Func<Task<TResult>> function, CancellationToken ct = default) => Task.Run(function, ct);

		/// <summary>Blocks until the task completes, and throws its exception (not wrapped in an AggregateException) if it failed</summary>
		public static void AwaitCompletion(Task task)
		{
			task.GetAwaiter().GetResult();
		}

		/// <summary>Blocks until the task completes, and returns its result or throws its exception (not wrapped in an AggregateException)</summary>
		public static T AwaitResult<T>(Task<T> task)
		{
			return task.GetAwaiter().GetResult();
		}

		/// <summary>Marks the failure of a task that nobody awaits as observed, so that it never reaches the unobserved task exception handler</summary>
		public static void Observed(this Task task)
		{
			task?.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
		}

		/// <summary>Calls the function for each item, and returns the tasks started</summary>
		public static IEnumerable<Task> ScatterAsync<T>(IEnumerable<T> items, Func<T, Task> function)
		{
			return items.Select(function);
		}

		/// <summary>Task that completes with the inner task of a task (that StartNew gets from an async delegate)</summary>
		public static Task<T> FastUnwrap<T>(Task<Task<T>> task)
		{
			return task.Status == TaskStatus.RanToCompletion ? task.Result : task.Unwrap();
		}

		#endregion

		#region Continuations...

		/// <summary>Task that completes with result once task has succeeded, or that fails or is canceled as task was</summary>
		public static async Task<T> Then<T>(Task task, T result)
		{
			await task.ConfigureAwait(false);
			return result;
		}

		/// <summary>Calls onSuccess, onError or onCancel, according to how task ends</summary>
		public static Task Then(Task task, Action onSuccess, Action<Exception> onError = null, Action onCancel = null)
		{
			return task.ContinueWith(t =>
			{
				if (t.IsCanceled) onCancel?.Invoke();
				else if (t.IsFaulted)
				{
					if (onError == null) throw t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception;
					onError(t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception);
				}
				else onSuccess?.Invoke();
			}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
		}

		/// <summary>Completes the source with the result, exception or cancellation of the task</summary>
		public static void PropagateResult<T>(TaskCompletionSource<T> source, Task<T> task)
		{
			if (task.IsCanceled) source.TrySetCanceled();
			else if (task.IsFaulted) source.TrySetException(task.Exception.InnerExceptions);
			else source.TrySetResult(task.Result);
		}

		/// <summary>Completes the source with the exception or cancellation of the task, or with the default value if it succeeded</summary>
		public static void PropagateStatus<T>(TaskCompletionSource<T> source, Task task)
		{
			if (task.IsCanceled) source.TrySetCanceled();
			else if (task.IsFaulted) source.TrySetException(task.Exception.InnerExceptions);
			else source.TrySetResult(default(T));
		}

		/// <summary>New task that stays pending until TrySetResult is called on it</summary>
		public static Task<T> NewTask<T>()
		{
			var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			s_sources.Add(source.Task, source);
			return source.Task;
		}

		/// <summary>Completes a task made by NewTask; returns false if it was already completed</summary>
		public static bool TrySetResult<T>(Task<T> task, T result)
		{
			return s_sources.TryGetValue(task, out var source) && ((TaskCompletionSource<T>) source).TrySetResult(result);
		}

		#endregion

	}
}
