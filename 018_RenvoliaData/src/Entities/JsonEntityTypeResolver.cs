/*
 * Extends the JSON type resolver so that IEntityInfo implementations are described by their own
 * field list, and two replication item types get fixed class ids and custom binders. Other types
 * fall through to the base resolver. An entity definition is built from a prototype instance: each
 * field gets compiled accessors when a public field of the same name exists, and index-based
 * GetField/SetField closures otherwise.
 */
using System.Reflection;
using Renvolia.Serialization.Json;
using System;
using Renvolia.Data.Replication;

namespace Renvolia.Data.Entities
{

	/// <summary>Type Resolver qui sait sérializer/déserializer des IEntityInfo</summary>
	public sealed class JsonEntityTypeResolver : CrystalJsonTypeResolver
	{
		/// <summary>
		/// This shared instance is the one JsonEntitySerializer uses; the private constructor keeps
		/// it the only one.
		/// </summary>
		public static readonly JsonEntityTypeResolver EntityResolver = new JsonEntityTypeResolver();

		private JsonEntityTypeResolver()
			: base()
		{ }

		protected override CrystalJsonTypeDefinition GetTypeDefinition(Type type)
		{
			CrystalJsonTypeDefinition def = null;

			if (Renvolia.Serialization.TypeHelper.IsConcreteImplementationOfInterface(type, typeof(IEntityInfo)))
			{ // IEntityInfo
				def = GetEntityInfoTypeDefinition(type);
			}
			else if (Renvolia.Serialization.TypeHelper.IsConcreteImplementationOfInterface(type, typeof(IDataReplicationItem)))
			{ // IReplicationItem
				def = GetReplicableItemTypeDefinition(type);
			}

			// A null definition from either helper, such as for a replication type that is neither
			// of the two known ones, falls back to the base resolver.
			return def ?? base.GetTypeDefinition(type);
		}

		protected override Type GetTypeByClassId(string classId)
		{
			// Ids beginning with '[' are checked against the two ids that
			// GetReplicableItemTypeDefinition writes, so they map back to the same types.
			if (classId[0] == '[')
			{
				switch (classId)
				{ // give priority to local types
					case "[Replicable].Simple": return typeof(SimpleEntityReplicationItem);
					case "[Replicable].Document<long>": return typeof(DocumentEntityReplicationItem<long>);
				}
			}
			return base.GetTypeByClassId(classId);
		}

		private static CrystalJsonTypeDefinition GetEntityInfoTypeDefinition(Type type)
		{
			var ctor = Renvolia.Serialization.TypeHelper.CompileGenerator(type);
			// The prototype supplies the field names, field types and default values for every
			// member below.
			var instance = (IEntityInfo)ctor();

			var members = new CrystalJsonMemberDefinition[instance.GetFieldsCount()];
			for (int i = 0; i < members.Length; i++)
			{
				string name = instance.GetFieldName(i);
				var fieldType = instance.GetFieldType(i);

				Func<object, object> getter;
				Action<object, object> setter;
				// Type.GetField with no binding flags finds only public fields, so fields that are
				// not public take the index-based path.
				var prop = type.GetField(name);
				if (prop != null)
				{ // we know the field name, we can use direct get/set
					getter = Renvolia.Serialization.TypeHelper.CompileGetter(prop);
					setter = Renvolia.Serialization.TypeHelper.CompileSetter(prop);
				}
				else
				{ // only the index works :(
					getter = CreateFieldGetByIndexBinder(i);
					setter = CreateFieldSetByIndexBinder(i);
				}

				var fieldVisitor = CrystalJsonVisitor.GetVisitorForType(fieldType);
				// Failing here stops the whole type definition rather than dropping the one field.
				if (fieldVisitor == null) throw new ArgumentException("Doesn't know how to serialize field " + name + " of Entity " + instance.GetEntityName(), "type");

				var fieldBinder = new CrystalJsonTypeBinder((value, _type, _resolver) => value.Bind(_type, _resolver));

				// DefaultValue is the value the field holds on a freshly constructed prototype.
				members[i] = new CrystalJsonMemberDefinition()
				{
					Name = name,
					Type = fieldType,
					DefaultValue = instance.GetField(i),
					ReadOnly = false,
					Getter = getter,
					Setter = setter,
					Visitor = fieldVisitor,
					Binder = fieldBinder,
				};
			}

			return new CrystalJsonTypeDefinition(type: type, baseType: null, clrName: null, binder: null, ctor: ctor, members: members);
		}

		private static CrystalJsonTypeDefinition GetReplicableItemTypeDefinition(Type type)
		{
			//note: won't work if there are several variants (IDataReplicationItem<K>)

			// we cannot really infer the members dynamically, we have to build it manually
			string clrId;
			CrystalJsonTypeBinder binder;
			if (type == typeof(SimpleEntityReplicationItem))
			{
				clrId = "[Replicable].Simple";
				binder = new CrystalJsonTypeBinder(SimpleEntityReplicationItem.DeserializeSimple);
			}
			else if (type == typeof(DocumentEntityReplicationItem<long>))
			{
				clrId = "[Replicable].Document<long>";
				binder = new CrystalJsonTypeBinder(DocumentEntityReplicationItem<long>.DeserializeDocument);
			}
			else
			{
				return null;
			}

			// Members come from plain reflection, and deserializing is done by the binder chosen
			// above.
			return new CrystalJsonTypeDefinition(type: type, baseType: null, clrName: clrId, binder: binder, ctor: null, members: GetMembersFromReflection(type));
		}

		#region Custom Binders...

		internal static Func<object, object> CreateFieldGetByIndexBinder(int index)
		{
			// Each closure captures its index or name and casts the instance to IEntityInfo on
			// every call.
			return (instance) => ((IEntityInfo)instance).GetField(index);
		}

		internal static Func<object, object> CreateFieldGetByNameBinder(string name)
		{
			return (instance) => ((IEntityInfo)instance).GetField(name);
		}

		internal static Action<object, object> CreateFieldSetByIndexBinder(int index)
		{
			return (instance, value) => ((IEntityInfo)instance).SetField(index, value);
		}

		internal static Action<object, object> CreateFieldSetByNameBinder(string name)
		{
			return (instance, value) => ((IEntityInfo)instance).SetField(name, value);
		}

		#endregion

	}
}
