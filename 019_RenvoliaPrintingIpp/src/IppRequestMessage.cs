namespace Renvolia.Printing.Ipp
{

	/// <summary>IPP Request Packet</summary>
	public abstract class IppRequestMessage : IppMessage
	{
		protected IppRequestMessage(IppCollection? op)
			: base(op)
		{
		}

		/// <summary>Serialize only the raw data of this message</summary>
		protected abstract void Serialize(IppMessageBuilder builder);

		/// <summary>Serialize the message in a frame</summary>
		/// <remarks>Should only be called just before being sent.</remarks>
		public sealed override IppFrame Serialize()
		{
			// attributes-charset and attributes-natural-language open the operation group, always
			// as UTF-8 and English, before the subclass adds its own attributes.
			var frame = new IppRequestFrame(this.Operation)
			{
				Version = this.Version,
				RequestId = this.RequestId,
				OperationAttributes = new IppCollection
				{
					["attributes-charset"] = IppCharset.Utf8,
					["attributes-natural-language"] = IppNaturalLanguage.English
				}
			};

			var builder = new IppMessageBuilder(frame);

			this.Serialize(builder);

			return frame;
		}

		internal abstract void SetRequestingUserName(string? value, bool force);

	}

}
