/*
 * Contracts for IPP values that report their tag, convert themselves, dump and write themselves,
 * plus a lazy variant that writes only the value, without a name.
 */
using System;
using System.Diagnostics.Contracts;
using Renvolia.Memory;
using Renvolia.Serialization.Json;

namespace Renvolia.Spooling.IPP.Serialisation
{
	public interface IIppValue
	{
		[Pure]
		IppValueTags Type { get; }

		[Pure]
		bool IsSetOfVals { get; }

		void Serialize<TName>(ref SliceWriter writer, TName name);

		[Pure]
		T As<T>();

		[Pure]
		JsonValue AsJson();

		[Pure]
		string Dump();
	}

	public interface ILazyIppValue : IIppValue
	{
		void SerializeValue(ref SliceWriter writer);
	}
}
