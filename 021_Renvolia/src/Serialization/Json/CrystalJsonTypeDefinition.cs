using System;

namespace Renvolia.Serialization.Json
{
	/// <summary>How instances of a type are written to JSON and bound from JSON</summary>
	public sealed class CrystalJsonTypeDefinition
	{
		/// <param name="type">The type</param>
		/// <param name="baseType">Base type under which instances carry a class id, if any</param>
		/// <param name="clrName">Class id of the type (its full name if null)</param>
		/// <param name="binder">Binder used instead of the members, if any</param>
		/// <param name="ctor">Creates an empty instance that the members fill</param>
		/// <param name="members">Fields and properties</param>
		/// <param name="visitor">Visitor used instead of the members, if any</param>
		public CrystalJsonTypeDefinition(Type type, Type baseType, string clrName, CrystalJsonTypeBinder binder, Func<object> ctor, CrystalJsonMemberDefinition[] members, CrystalJsonTypeVisitor visitor = null)
		{
			this.Type = type ?? throw new ArgumentNullException(nameof(type));
			this.BaseType = baseType;
			this.ClassId = clrName ?? type.FullName;
			this.CustomBinder = binder;
			this.Generator = ctor;
			this.Members = members ?? new CrystalJsonMemberDefinition[0];
			this.CustomVisitor = visitor;
		}

		public Type Type { get; }

		public Type BaseType { get; }

		public string ClassId { get; }

		public CrystalJsonTypeBinder CustomBinder { get; }

		public Func<object> Generator { get; }

		public CrystalJsonMemberDefinition[] Members { get; }

		public CrystalJsonTypeVisitor CustomVisitor { get; }
	}
}
