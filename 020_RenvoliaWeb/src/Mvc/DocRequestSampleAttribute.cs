using System;

namespace Renvolia.Web.Mvc
{

	/// <summary>Documents an API action with a sample of its query string</summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class DocRequestSampleAttribute : Attribute
	{

		public DocRequestSampleAttribute(string sample)
		{
			this.Sample = sample;
		}

		/// <summary>Query string of the sample request</summary>
		public string Sample { get; }

		public string Description { get; set; }

	}

}
