namespace Renvolia.Messaging.Queues
{
	using System.Threading.Tasks;
	using Renvolia.Diagnostics;
	using Renvolia.Diagnostics.Contracts;
	using Renvolia.Serialization.Json;
	using Renvolia.Web;
	using Renvolia.Web.Hosting;

	/// <summary>Message HTTP handler (for service endpoint)</summary>
	public class HttpMessageReceiver : DspWebApplicationHandlerBase
	{
		private static readonly Task<DspResult> SuccessResult = Task.FromResult<DspResult>(DspResult.Success);
		private static readonly Task<DspResult> NotFoundResult = Task.FromResult<DspResult>(DspResult.NotFound);
		private static readonly Task<DspResult> MethodNotAllowedResult = Task.FromResult<DspResult>(DspResult.MethodNotAllowed);

		/// <summary>Initializes a new Message Web Handler</summary>
		/// <param name="router">Router used for dispatching received messages</param>
		/// <param name="virtualPath">Virtual path that must be served by this handler</param>
		public HttpMessageReceiver(MessageRouter router, string virtualPath) : base("MSGQ_RECEIVER", virtualPath)
		{
			Contract.NotNull(router, nameof(router));
			this.Router = router;
		}

		/// <summary>Router that will process incoming messages</summary>
		public MessageRouter Router { get; private set; }

		protected override Task<DspResult> InternalProcessRequestAsync(DspWebContext context)
		{
			var path = new VirtualPath(context.VirtualUri);
			if (path[0] == "post")
			{ // /mq/post
				return OnQueuesPostAsync(context);
			}

			return NotFoundResult;
		}

		private Task<DspResult> OnQueuesPostAsync(IDspWebContext context)
		{
			// /mq/post
			if (context.Request.HttpVerb != HttpVerb.POST)
			{
				return MethodNotAllowedResult;
			}

			var batch = context.Request.GetBodyAsJson().AsArray(false);
			if (batch != null && batch.Count > 0)
			{
				foreach (var item in batch)
				{
					Router.Process(item.As<Message>());
				}
			}
			return SuccessResult;
		}

	}
}
