/*
 * Holds a named link from one entity type to another, with a cardinality from the nested enum. All
 * four values are set in the constructor and cannot change afterwards.
 */
using System.Diagnostics;

namespace Renvolia.Data.Entities
{

	[DebuggerDisplay("Name={Name}, From={From.Name}, To={To.Name}, Card={Cardinality}")]
	public class EntityRelationshipDefinition : IEntityRelationship
	{

		public EntityRelationshipDefinition(string name, IEntityType from, IEntityType to, RelationshipCardinality cardinality)
		{
			this.Name = name;
			this.From = from;
			this.To = to;
			this.Cardinality = cardinality;
		}

		public string Name { get; }

		public IEntityType From { get; }

		public IEntityType To { get; }

		public RelationshipCardinality Cardinality { get; }

		public enum RelationshipCardinality
		{
			OneToOne,
			OneToMany,
			ManyToOne,
			ManyToMany
		}
	}

}
