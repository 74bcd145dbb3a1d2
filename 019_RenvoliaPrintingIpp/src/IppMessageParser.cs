using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Renvolia.Collections.Caching;
using Renvolia.Mathematics.Statistics;
using Renvolia.Serialization;
using Renvolia.Web;
using Renvolia.Text;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Runtime;

namespace Renvolia.Printing.Ipp
{
	/// <summary>
	/// Turns request and reply frames into typed messages. Every decode goes through the Decoders
	/// table, which is keyed by message type.
	/// </summary>
	public static class IppMessageParser
	{
		/// <summary>
		/// Request entries cast the frame to IppRequestFrame and reply entries to IppResponseFrame.
		/// Passing the other kind of frame fails at that cast. A message type without an entry here
		/// gets the throwing handler from GetHandlerFor.
		/// </summary>
		private static Dictionary<Type, Func<IppFrame, IppMessage>> MakeDecoders()
		{
			var map = new Dictionary<Type, Func<IppFrame, IppMessage>>(TypeEqualityComparer.Default);
			map[typeof(IppGetPrinterAttributesRequest)] = (f) => IppGetPrinterAttributesRequest.Parse((IppRequestFrame) f);
			map[typeof(IppGetPrinterAttributesResponse)] = (f) => IppGetPrinterAttributesResponse.Parse((IppResponseFrame) f);
			map[typeof(IppGetJobAttributesRequest)] = (f) => IppGetJobAttributesRequest.Parse((IppRequestFrame)f);
			map[typeof(IppGetJobAttributesResponse)] = (f) => IppGetJobAttributesResponse.Parse((IppResponseFrame)f);
			map[typeof(IppGetJobsRequest)] = (f) => IppGetJobsRequest.Parse((IppRequestFrame)f);
			map[typeof(IppGetJobsResponse)] = (f) => IppGetJobsResponse.Parse((IppResponseFrame)f);
			map[typeof(IppPrintJobRequest)] = (f) => IppPrintJobRequest.Parse((IppRequestFrame) f);
			map[typeof(IppPrintJobResponse)] = (f) => IppPrintJobResponse.Parse((IppResponseFrame) f);
			map[typeof(IppValidateJobRequest)] = (f) => IppValidateJobRequest.Parse((IppRequestFrame) f);
			map[typeof(IppValidateJobResponse)] = (f) => IppValidateJobResponse.Parse((IppResponseFrame) f);
			map[typeof(IppCancelJobRequest)] = (f) => IppCancelJobRequest.Parse((IppRequestFrame) f);
			map[typeof(IppCancelJobResponse)] = (f) => IppCancelJobResponse.Parse((IppResponseFrame) f);
			map[typeof(IppMicrosoftPingRequest)] = (f) => IppMicrosoftPingRequest.Parse((IppRequestFrame) f);
			map[typeof(IppMicrosoftPingResponse)] = (f) => IppMicrosoftPingResponse.Parse((IppResponseFrame) f);
			return map;
		}

		/// <summary>
		/// Built once when the class is initialized and only read after that.
		/// </summary>
		private static readonly Dictionary<Type, Func<IppFrame, IppMessage>> Decoders = MakeDecoders();

		/// <summary>
		/// Used only by TryParseRequest. Operations missing here are reported as unrecognized
		/// rather than thrown.
		/// </summary>
		private static Dictionary<IppOperationId, Type> MakeRequestMap()
		{
			return new()
			{
				[IppOperationId.GetPrinterAttributes] = typeof(IppGetPrinterAttributesRequest),
				[IppOperationId.GetJobAttributes] = typeof(IppGetJobAttributesRequest),
				[IppOperationId.GetJobs] = typeof(IppGetJobsRequest),
				[IppOperationId.PrintJob] = typeof(IppPrintJobRequest),
				[IppOperationId.ValidateJob] = typeof(IppValidateJobRequest),
				[IppOperationId.CancelJob] = typeof(IppCancelJobRequest),
				[IppOperationId.Microsoft4000] = typeof(IppMicrosoftPingRequest),
			};
		}

		private static readonly Dictionary<IppOperationId, Type> RequestMap = MakeRequestMap();

		/// <summary>
		/// Never returns null. An unknown type gets a handler that throws NotSupportedException
		/// only when it is called, so the lookup itself never fails.
		/// </summary>
		internal static Func<IppFrame, IppMessage> GetHandlerFor(Type type)
		{
			if (!Decoders.TryGetValue(type, out var fn))
			{
				return (_ => throw new NotSupportedException($"Does not know how to decode response messages of type '{type.Name}'. If it is a new type, please add it to {nameof(IppMessageParser)} !"));
			}

			return fn;
		}

		/// <summary>
		/// Keeps the handler per message type in a generic static field, so the dictionary lookup
		/// runs once per TMessage instead of on every call. For an unknown type the throwing
		/// handler is what gets stored, so every call for that type throws.
		/// </summary>
		private static class Box<TMessage>
			where TMessage : IppMessage
		{
			private static readonly Func<IppFrame, IppMessage> Handler = IppMessageParser.GetHandlerFor(typeof(TMessage));

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			public static TMessage Convert(IppFrame frame)
			{
				return (TMessage) Handler(frame);
			}
		}

		/// <summary>Converts an IPP request frame into an instance of <typeparamref name="TRequest"/></summary>
		/// <typeparam name="TRequest">Type of the destination message</typeparam>
		/// <param name="frame">Original IPP request frame</param>
		public static TRequest ParseRequest<TRequest>(IppRequestFrame frame)
			where TRequest : IppRequestMessage
		{
			return Box<TRequest>.Convert(frame);
		}

		/// <summary>Converts an IPP request frame into an instance of <paramref name="type"/></summary>
		/// <param name="frame">Original IPP request frame</param>
		/// <param name="type">Type of the destination message</param>
		public static IppRequestMessage ParseRequest(IppRequestFrame frame, Type type)
		{
			Contract.NotNull(frame);
			Contract.NotNull(type);

			// Checked before the lookup. A reply type would otherwise find its handler and fail
			// later at the frame cast with a less helpful error.
			if (!typeof(IppRequestMessage).IsAssignableFrom(type))
			{
				if (typeof(IppResponseMessage).IsAssignableFrom(type)) throw new ArgumentException($"This method is intended to deserialize Request messages, but type '{type.Name}' derives from '{nameof(IppResponseMessage)}'. Did you call the wrong method?", nameof(type));
				throw new ArgumentException($"Response type '{type.Name}' must derive from base type '{nameof(IppResponseMessage)}'!", nameof(type));
			}

			return (IppRequestMessage) GetHandlerFor(type)(frame);
		}

		/// <summary>Attempts to convert an IPP request frame into an instance of the corresponding <see cref="IppRequestMessage">request</see> type</summary>
		/// <param name="frame">Original IPP request frame</param>
		/// <param name="message">Receives the message, if the conversion is successful</param>
		/// <returns><c>true</c> if the message was recognized and successfully converted, or <c>false</c> if this request is malformed or not recognized.</returns>
		public static bool TryParseRequest(IppRequestFrame frame, out IppRequestMessage? message)
		{
			Contract.NotNull(frame);

			// False only for an operation id missing from RequestMap. A known operation whose
			// Parse fails still throws.
			if (!RequestMap.TryGetValue(frame.OperationId, out var type))
			{ // not an known request?
				message = null;
				return false;
			}
			message = (IppRequestMessage) GetHandlerFor(type)(frame);
			return true;
		}

		/// <summary>Parses the reply of a printer, and convert it into an instance of <typeparamref name="TResponse"/></summary>
		/// <typeparam name="TResponse">Type of the destination message</typeparam>
		/// <param name="frame">IPP response</param>
		public static TResponse ParseResponse<TResponse>(IppResponseFrame frame)
			where TResponse : IppResponseMessage
		{
			var msg = Box<TResponse>.Convert(frame);
			// The status code is copied from the frame after Parse and overwrites any value Parse
			// set.
			msg.StatusCode = frame.StatusCode;
			return msg;
		}

		/// <summary>Converts a packet into a new instance of the corresponding message</summary>
		/// <param name="type">Type of the destination message</param>
		/// <param name="frame">Original IPP response</param>
		public static IppResponseMessage ParseResponse(IppResponseFrame frame, Type type)
		{
			Contract.NotNull(frame);
			Contract.NotNull(type);

			if (!typeof(IppResponseMessage).IsAssignableFrom(type))
			{
				if (typeof(IppRequestMessage).IsAssignableFrom(type))  throw new ArgumentException($"This method is intended to deserialize Response messages, but type '{type.Name}' derives from '{nameof(IppRequestMessage)}'. Did you call the wrong method?", nameof(type));
				throw new ArgumentException($"Response type '{type.Name}' must derive from base type '{nameof(IppResponseMessage)}'!", nameof(type));
			}

			var msg = (IppResponseMessage) GetHandlerFor(type)(frame);
			msg.StatusCode = frame.StatusCode;
			return msg;
		}

	}

}
