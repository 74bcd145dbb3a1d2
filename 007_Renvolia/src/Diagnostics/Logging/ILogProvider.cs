namespace Renvolia.Diagnostics.Logging
{

	/// <summary>Creates the <see cref="Logger"/> instances of the components that log through it.</summary>
	public interface ILogProvider
	{
		Logger CreateLogger(string name);
	}

}
