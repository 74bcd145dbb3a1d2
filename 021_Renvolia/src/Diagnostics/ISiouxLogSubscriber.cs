namespace Renvolia.Diagnostics
{

	/// <summary>Receives every line that Sioux traces, once subscribed through <see cref="SiouxTrace.Subscribe"/>.</summary>
	public interface ISiouxLogSubscriber
	{
		void OnMessage(in SiouxLogEvent evt);

		/// <summary>Called once when the tracer shuts down.</summary>
		void OnCompleted();
	}

}
