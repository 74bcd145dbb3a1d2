/*
 * Outcome of a privileged send: a null or empty message means success, and any other message means
 * a retryable failure.
 */
namespace Renvolia.Watchdoc.SpoolMonitor.PrivilegedService.Clients
{
	public class PrivilegedWorkResult
	{
		public bool IsSuccess { get; set; }

		public string? Message { get; set; }

		public bool CanRetry { get; set; }

		public PrivilegedWorkResult(string? message = null)
		{
			this.Message = message;
			IsSuccess = string.IsNullOrEmpty(message);
			CanRetry = !string.IsNullOrEmpty(message);
		}
	}
}
