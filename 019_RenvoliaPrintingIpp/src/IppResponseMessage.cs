namespace Renvolia.Printing.Ipp
{

	/// <summary>IPP Response Packet</summary>
	public abstract class IppResponseMessage : IppMessage
	{

		protected IppResponseMessage(IppCollection? op, IppCollection? unsupported = null)
			: base(op)
		{
			this.UnsupportedAttributes = unsupported;
		}

		/// <summary>Final result of the operation</summary>
		public IppStatusCode StatusCode { get; set; }

		/// <summary>A message returned to the client in response to any operation.</summary>
		public string? StatusMessage { get => _Op.Text("status-message"); set => _Op.Text("status-message", value); }

		/// <summary>Additional information fro the client that contains specific details about the operation status and additional printer state reasons as specified in the PWG Semantic Model.</summary>
		public string? DetailedStatusMessage { get => _Op.Text("detailed-status-message"); set => _Op.Text("detailed-status-message", value); }

		/// <summary>[OPTIONAL] Response includes a collection of the unsupported attributes and their values</summary>
		/// <remarks>This response is used only if the operation targeted a printer and the returned status code is either "successful-ok-ignored-or-substituted-attributes," "client-error-attributes-or-values-not-supported," or "client-error-request-value-too-long."</remarks>
		public IppCollection? UnsupportedAttributes { get; set; }

		/// <summary>Serialize only the raw data of this message</summary>
		protected abstract void Serialize(IppMessageBuilder builder);

		/// <summary>Serialize the message in a frame</summary>
		/// <remarks>Should only be called just before being sent.</remarks>
		public sealed override IppFrame Serialize()
		{
			// The status comes from StatusCode, not from the operation attributes. Charset and
			// natural language are written first, always as UTF-8 and English.
			// UnsupportedAttributes is assigned as is.
			var frame = new IppResponseFrame(this.StatusCode)
			{
				Version = this.Version,
				RequestId = this.RequestId,
				OperationAttributes = new IppCollection
				{
					["attributes-charset"] = IppCharset.Utf8,
					["attributes-natural-language"] = IppNaturalLanguage.English
				},
				UnsupportedAttributes = this.UnsupportedAttributes
			};

			var builder = new IppMessageBuilder(frame);

			// These are copied after the charset pair and before the subclass runs, so they follow
			// the two leading attributes in the group.
			_Op.CopyTo(builder.OperationAttributes, ["status-message", "detailed-status-message"]);

			this.Serialize(builder);

			return frame;
		}

	}

}
