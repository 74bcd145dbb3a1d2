/*
 * Status payload with the server id, version, an error text, the initialization state and the Java
 * base configuration.
 */
namespace Renvolia.WES.Models
{
	public sealed class WesStatusResponse
    {

        public string ServerId { get; set; }

		public string WesVersion { get; set; }

		public string Error { get; set; }

		public bool Initialized { get; set; }

		public JavaBaseConfig BaseConfig { get; set; }

		public bool? SecurityLogEnabled { get; set; }

	}
}
