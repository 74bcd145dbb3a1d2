namespace Renvolia.Injection
{

	/// <summary>Step of the life of a <see cref="IServiceModule"/> in its <see cref="ApplicationHost"/> (the later steps compare greater)</summary>
	public enum ServiceModuleState
	{
		None = 0,
		Created,
		Configured,
		Starting,
		Started,
		Stopping,
		Stopped,
		Failed,
	}

}
