namespace Renvolia.Remoting
{
	using System;

	/// <summary>Who may call a remoted method</summary>
	public enum Accessibility
	{
		/// <summary>Callable without a session</summary>
		Anonymous,

		/// <summary>Callable only with a session that holds the rights the method checks</summary>
		Restricted,
	}

	/// <summary>Publishes a method of a remoted object under a name, with its documentation</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class RemoteMethodAttribute : Attribute
	{

		public RemoteMethodAttribute(string name)
		{
			this.Name = name;
		}

		/// <summary>Published name, such as "Crystal.AdminQueuesList"</summary>
		public string Name { get; }

		public Accessibility Accessibility { get; set; }

		public string Description { get; set; }

		/// <summary>The method is kept for older callers, and should not be used anymore</summary>
		public bool Deprecated { get; set; }

		public string ExampleInput { get; set; }

		public string ExampleOutput { get; set; }

	}

}
