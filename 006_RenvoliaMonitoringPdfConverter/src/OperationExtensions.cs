namespace Renvolia.Monitoring.PdfConverter
{
	using System;
	using System.Threading.Tasks;
	using Renvolia.Serialization;
	using Renvolia.Tools;

	public static class OperationExtensions
	{

		/// <summary>Registers a callback to execute when an operation completes/fails/is cancelled</summary>
		public static void Then<T>(this IOperation<T> op, Action<IOperation, T, Exception?> handler)
		{
			// This runs for every outcome. A canceled task has no Exception, so the handler gets a
			// default result and a null error.
			op.Task.ContinueWith(t =>
				{
					if (t.Status == TaskStatus.RanToCompletion)
					{ // Succès: valide
						handler(op, t.Result, default);
					}
					else
					{
						handler(op, default!, t.Exception?.UnwrapIfAggregate());
					}
				}
			);
		}

		/// <summary>Registers a callback to execute when an operation completes/fails/is cancelled</summary>
		public static void Then<T>(this IOperation<T> op, Action<IOperation, T> success, Action<IOperation, Exception?> failed)
		{
			// Both faulted and canceled tasks go to failed. For canceled ones the error is null.
			op.Task.ContinueWith(t =>
				{
					if (t.Status == TaskStatus.RanToCompletion)
					{ // Succès: valide
						success(op, t.Result);
					}
					else
					{
						failed(op, t.Exception?.UnwrapIfAggregate());
					}
				}
			);
		}

	}

}
