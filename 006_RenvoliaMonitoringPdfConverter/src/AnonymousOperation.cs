/*
 * Adapts many delegate shapes (sync or async, with or without a cancellation token, with or
 * without the operation itself) into the one handler signature that AnonymousOperationBase runs,
 * so the scheduler can treat them all alike. Each Wrap checks the linked token before calling the
 * user code. WrapError and WrapCancel adapt callbacks that don't take the operation. The generic
 * class gives back the handler's result. The non-generic class runs on object and always completes
 * with a null result. Both expose the base's Completion task as Task, a blocking Await and an
 * awaiter.
 */
namespace Renvolia.Monitoring.PdfConverter;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary> Operation that wraps an anonymous lambda function</summary>
/// <typeparam name="TResult"> Return type of the operation</typeparam>
internal sealed class AnonymousOperation<TResult> : AnonymousOperationBase<TResult>, IOperation<TResult>
{
	/// <summary>
	/// Full form: the delegates already take the operation, so they reach the base unchanged.
	/// </summary>
	public AnonymousOperation(Func<IOperation, CancellationToken, Task<TResult>> execute, Action<IOperation, Exception> onFailed, Action<IOperation> onCanceled, double cost, NodaTime.IClock clock)
		: base(execute, onFailed, onCanceled, cost, clock)
	{ }

	public AnonymousOperation(Func<CancellationToken, Task<TResult>> execute, Action<Exception> onFailed, Action onCanceled, double cost, NodaTime.IClock clock)
		: base(Wrap(execute), WrapError(onFailed), WrapCancel(onCanceled), cost, clock)
	{ }

	public AnonymousOperation(Func<Task<TResult>> execute, Action<Exception> onFailed, Action onCanceled, double cost, NodaTime.IClock clock)
		: base(Wrap(execute), WrapError(onFailed), WrapCancel(onCanceled), cost, clock)
	{ }

	public AnonymousOperation(Func<CancellationToken, TResult> execute, Action<Exception> onFailed, Action onCanceled, double cost, NodaTime.IClock clock)
		: base(Wrap(execute), WrapError(onFailed), WrapCancel(onCanceled), cost, clock)
	{ }

	public AnonymousOperation(Func<TResult> execute, Action<Exception> onFailed, Action onCanceled, double cost, NodaTime.IClock clock)
		: base(Wrap(execute), WrapError(onFailed), WrapCancel(onCanceled), cost, clock)
	{ }

	/// <summary>
	/// A null callback stays null, so the base's null checks still see "no handler" rather than a
	/// wrapper around nothing.
	/// </summary>
	private static Action<IOperation, Exception> WrapError(Action<Exception> handler) => handler is null ? null! : (_, e) => handler(e);

	/// <summary>
	/// Keeping null matters: when no cancel callback exists, the base sends cancellation to the
	/// failure callback with an OperationCanceledException instead.
	/// </summary>
	private static Action<IOperation> WrapCancel(Action handler) => handler is null ? null! : _ => handler();

	private static Func<IOperation, CancellationToken, Task<TResult>> Wrap(Func<TResult> handler)
		=> (_, ct) =>
		{
			// Checked on the worker's thread just before the user code runs, so a token canceled
			// while queued skips the handler.
			ct.ThrowIfCancellationRequested();
			// The handler runs synchronously here; FromResult only wraps its finished value.
			return System.Threading.Tasks.Task.FromResult(handler());
		};

	private static Func<IOperation, CancellationToken, Task<TResult>> Wrap(Func<CancellationToken, TResult> handler)
		=> (_, ct) =>
		{
			ct.ThrowIfCancellationRequested();
			return System.Threading.Tasks.Task.FromResult(handler(ct));
		};

	private static Func<IOperation, CancellationToken, Task<TResult>> Wrap(Func<Task<TResult>> handler)
		=> (_, ct) =>
		{
			ct.ThrowIfCancellationRequested();
			return handler();
		};

	private static Func<IOperation, CancellationToken, Task<TResult>> Wrap(Func<CancellationToken, Task<TResult>> handler)
		=> (_, ct) =>
		{
			ct.ThrowIfCancellationRequested();
			return handler(ct);
		};

	/// <summary>
	/// Completed by the base in FinishOperation, OnFailed, OnCanceled or Cancel, never by the
	/// handler's own task.
	/// </summary>
	public Task<TResult> Task => this.Completion.Task;

	/// <summary>
	/// GetResult blocks the caller and rethrows the handler's own exception, not an
	/// AggregateException.
	/// </summary>
	public TResult Await() => this.Task.GetAwaiter().GetResult();

	/// <summary>
	/// ConfigureAwait(false) lets "await op" resume without capturing the caller's synchronization
	/// context.
	/// </summary>
	public System.Runtime.CompilerServices.ConfiguredTaskAwaitable<TResult>.ConfiguredTaskAwaiter GetAwaiter()
		=> this.Completion.Task.ConfigureAwait(false).GetAwaiter();
}

/// <summary> Operation that wraps an anonymous lambda function</summary>
internal sealed class AnonymousOperation : AnonymousOperationBase<object>, IVoidOperation
{
	/// <summary>
	/// Callbacks already take the operation, so only execute needs adapting to the
	/// Task&lt;object&gt; shape.
	/// </summary>
	public AnonymousOperation(Func<IOperation, CancellationToken, Task> execute, Action<IOperation, Exception> onFailed, Action<IOperation> onCanceled, double cost, NodaTime.IClock clock)
		: base(Wrap(execute), onFailed, onCanceled, cost, clock)
	{ }

	public AnonymousOperation(Func<CancellationToken, Task> execute, Action<Exception> onFailed, Action onCanceled, double cost, NodaTime.IClock clock)
		: base(Wrap(execute), WrapError(onFailed), WrapCancel(onCanceled), cost, clock)
	{ }

	/// <summary>
	/// By delegate variance this binds to the Func&lt;CancellationToken, Task&gt; wrapper, so the
	/// returned object is awaited and dropped; the operation's result is null.
	/// </summary>
	public AnonymousOperation(Func<CancellationToken, Task<object>> execute, Action<Exception> onFailed, Action onCanceled, double cost, NodaTime.IClock clock)
		: base(Wrap(execute), WrapError(onFailed), WrapCancel(onCanceled), cost, clock)
	{ }

	public AnonymousOperation(Func<Task> execute, Action<Exception> onFailed, Action onCanceled, double cost, NodaTime.IClock clock)
		: base(Wrap(execute), WrapError(onFailed), WrapCancel(onCanceled), cost, clock)
	{ }

	public AnonymousOperation(Action<CancellationToken> execute, Action<Exception> onFailed, Action onCanceled, double cost, NodaTime.IClock clock)
		: base(Wrap(execute), WrapError(onFailed), WrapCancel(onCanceled), cost, clock)
	{ }

	public AnonymousOperation(Action execute, Action<Exception> onFailed, Action onCanceled, double cost, NodaTime.IClock clock)
		: base(Wrap(execute), WrapError(onFailed), WrapCancel(onCanceled), cost, clock)
	{ }

	private static Action<IOperation, Exception> WrapError(Action<Exception> handler) => handler is null ? null! : (_, e) => handler(e);

	private static Action<IOperation> WrapCancel(Action handler) => handler is null ? null! : _ => handler();

	/// <summary>
	/// Inside an async lambda, the token check becomes a canceled Task, which FinishOperation
	/// routes to OnCanceled.
	/// </summary>
	private static Func<IOperation, CancellationToken, Task<object>> Wrap(Func<IOperation, CancellationToken, Task> handler)
		=> async (job, ct) =>
		{
			ct.ThrowIfCancellationRequested();
			await handler(job, ct);
			// Void operations carry an object result; null is the only value produced.
			return null!;
		};

	private static Func<IOperation, CancellationToken, Task<object>> Wrap(Func<CancellationToken, Task> handler)
		=> async (_, ct) =>
		{
			ct.ThrowIfCancellationRequested();
			await handler(ct);
			return null!;
		};

	private static Func<IOperation, CancellationToken, Task<object>> Wrap(Func<Task> handler)
		=> async (_, ct) =>
		{
			ct.ThrowIfCancellationRequested();
			await handler();
			return null!;
		};

	private static Func<IOperation, CancellationToken, Task<object>> Wrap(Action<CancellationToken> handler)
		=> (_, ct) =>
		{
			ct.ThrowIfCancellationRequested();
			handler(ct);
			// The action already ran synchronously; TaskHelpers.Default supplies the completed
			// Task<object>.
			return Renvolia.Threading.Tasks.TaskHelpers.Default<object>();
		};

	private static Func<IOperation, CancellationToken, Task<object>> Wrap(Action handler)
		=> (_, ct) =>
		{
			ct.ThrowIfCancellationRequested();
			handler();
			return Renvolia.Threading.Tasks.TaskHelpers.Default<object>();
		};

	public Task Task => this.Completion.Task;

	public void Await() => this.Task.GetAwaiter().GetResult();

	/// <summary>
	/// Unlike the generic class, this uses the non-generic awaiter, so "await op" yields no value.
	/// </summary>
	public System.Runtime.CompilerServices.ConfiguredTaskAwaitable.ConfiguredTaskAwaiter GetAwaiter()
		=> this.Task.ConfigureAwait(false).GetAwaiter();
}
