/*
 * Builds, through reflection, a map from integer OID indexes to the public properties of a row
 * type that carry OidIndexAttribute, and caches one such map per type. GetMembersForType gathers
 * every attributed property. CreateDefinitionForType drops the ignored ones, keys the rest by
 * index and picks out the primary one. OidTableDefinitionCache<T> runs this once for each T.
 */
namespace Renvolia.Monitoring.ExpertSystem.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public class OidIndexAttribute : Attribute
    {
        public int Index;
        public bool Primary;
        public bool Ignore;

        public OidIndexAttribute()
        {
            // A negative index marks the value as virtual, so an attribute built without arguments
            // always describes a virtual member.
            this.Index = -1;
        }
        public OidIndexAttribute(int index, bool ignore = false)
        {
            this.Index = index;
            Ignore = ignore;
        }

        /// <summary>Value has no associated OID index</summary>
        public bool Virtual => this.Index < 0;
    }

    [System.Diagnostics.DebuggerDisplay("Type={Type.Name}, Primary={PrimaryIndex}")]
    public class OidTableDefinition
    {
        /// <summary>Type des lignes de cette table</summary>
        public Type Type { get; }

        public Dictionary<int, (MemberInfo Member, OidIndexAttribute Index)> Members { get; }

        public int? PrimaryIndex { get; }

        private OidTableDefinition(Type type, Dictionary<int, (MemberInfo Member, OidIndexAttribute Index)> members, int? primaryIndex)
        {
            this.Type = type;
            this.Members = members;
            this.PrimaryIndex = primaryIndex;
        }

        /// <summary>
        /// Throws KeyNotFoundException when no non-ignored member has that index.
        /// </summary>
        public MemberInfo this[int index] => this.Members[index].Member;

        public static OidTableDefinition CreateDefinitionForType<T>() => CreateDefinitionForType(typeof(T));

        static List<(MemberInfo Member, OidIndexAttribute Index)> GetMembersForType(Type type)
        {
            var members = new List<(MemberInfo Member, OidIndexAttribute Index)>();

            var props = type.GetProperties();
            if (props.Length == 0) return members;

            foreach (var prop in props)
            {
                var attrs = prop.GetCustomAttributes(true);
                if (attrs.Length == 0) continue;

                foreach (var attr in attrs)
                {
                    if (attr is OidIndexAttribute oid)
                    {
                        members.Add((prop, oid));
                    }
                }
            }

            return members;
        }

        public static OidTableDefinition CreateDefinitionForType(Type type)
        {
            var members = GetMembersForType(type);
            var index = members
                .Where(x => !x.Index.Ignore)
                .ToDictionary(kv => kv.Index.Index);
            // SingleOrDefault throws when more than one member is marked primary. With none, it
            // yields a default tuple whose null Index leaves PrimaryIndex null. Ignored members
            // still count here.
            var primary = members.SingleOrDefault(prop => prop.Index.Primary);
            return new OidTableDefinition(
                type,
                index,
                primary.Index?.Index
            );
        }
    }

    public static class OidTableDefinitionCache<T>
    {
        /// <summary>Cached index</summary>
        public static OidTableDefinition Definition { get; } = Compute();

        private static OidTableDefinition Compute()
        {
            return OidTableDefinition.CreateDefinitionForType<T>();
        }
    }
}
