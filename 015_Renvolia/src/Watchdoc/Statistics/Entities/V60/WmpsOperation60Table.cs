using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using Renvolia.Data;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;
using Xml = System.Xml.Serialization;



#pragma warning disable CS0169 // The private field is never used
#pragma warning disable CS0168 // The variable is declared but never used


namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	#region class WmpsOperation60Entity

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[Renvolia.Data.Entities.EntitySqlSchema(
		"pnp_operation", 
		Version=10, 
		FieldPrefix="ope", 
		SerializedSchema = "opeID|#opeSTATUSID|#opeSTEPID|#opeTYPEID|opePNPQUEUEID|#opeDRIVERID|opeSERVERFQDN|opeSERVERID|@opeBEGINDATE|@opeENDDATE|opeUSER"
	)]
	[Serializable]
	public sealed class WmpsOperation60Table: EntityStore<WmpsOperation60Entity>
	{
		public WmpsOperation60Table(EntitySqlRepository repository)
			: base(repository)
		{
		}

		internal WmpsOperation60Table(WmpsOperation60Table source, EntitySqlRepository repository)
			: base(source, repository)
		{
		}
		
		/// <summary>Name of the Property OperationId</summary>
		public const string ColumnNameForPropertyOperationId = "opeID";
		/// <summary>Name of the Property StatusId</summary>
		public const string ColumnNameForPropertyStatusId = "opeSTATUSID";
		/// <summary>Name of the Property StepId</summary>
		public const string ColumnNameForPropertyStepId = "opeSTEPID";
		/// <summary>Name of the Property TypeId</summary>
		public const string ColumnNameForPropertyTypeId = "opeTYPEID";
		/// <summary>Name of the Property WmpsQueueId</summary>
		public const string ColumnNameForPropertyWmpsQueueId = "opePNPQUEUEID";
		/// <summary>Name of the Property DriverId</summary>
		public const string ColumnNameForPropertyDriverId = "opeDRIVERID";
		/// <summary>Name of the Property ServerFqdn</summary>
		public const string ColumnNameForPropertyServerFqdn = "opeSERVERFQDN";
		/// <summary>Name of the Property ServerId</summary>
		public const string ColumnNameForPropertyServerId = "opeSERVERID";
		/// <summary>Name of the Property BeginDate</summary>
		public const string ColumnNameForPropertyBeginDate = "opeBEGINDATE";
		/// <summary>Name of the Property EndDate</summary>
		public const string ColumnNameForPropertyEndDate = "opeENDDATE";
		/// <summary>Name of the Property User</summary>
		public const string ColumnNameForPropertyUser = "opeUSER";

		/// <summary>List of all the columns in the table WmpsOperation</summary>
		public static readonly string[] Columns = new string[] {
			/* [0] */ ColumnNameForPropertyOperationId,
			/* [1] */ ColumnNameForPropertyStatusId,
			/* [2] */ ColumnNameForPropertyStepId,
			/* [3] */ ColumnNameForPropertyTypeId,
			/* [4] */ ColumnNameForPropertyWmpsQueueId,
			/* [5] */ ColumnNameForPropertyDriverId,
			/* [6] */ ColumnNameForPropertyServerFqdn,
			/* [7] */ ColumnNameForPropertyServerId,
			/* [8] */ ColumnNameForPropertyBeginDate,
			/* [9] */ ColumnNameForPropertyEndDate,
			/* [10] */ ColumnNameForPropertyUser
		};
	
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, WmpsOperation60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);

			query.FieldsCountHint = 11;
			
			query.AddValue(entity.OperationId);
			query.AddValue(entity.StatusId);
			query.AddValue(entity.StepId);
			query.AddValue(entity.TypeId);
			query.AddValue(entity.WmpsQueueId);
			query.AddValue(entity.DriverId);
			query.AddValue(entity.ServerFqdn);
			query.AddValue(entity.ServerId);
			query.AddValueOrNULL(entity.BeginDate, DateTime.MinValue);
			query.AddValueOrNULL(entity.EndDate, DateTime.MinValue);
			query.AddValue(entity.User);

			return query;
		}

		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, WmpsOperation60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyOperationId, entity.OperationId);

			return query;
		}

		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, WmpsOperation60Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, WmpsOperation60Entity entity, WmpsOperation60Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, WmpsOperation60Entity entity, WmpsOperation60Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);

			bool all = before == null;
			query.ValuesCountHint = 11;
			if (all || entity.OperationId != before.OperationId) query.AddSetValue(ColumnNameForPropertyOperationId, entity.OperationId);
			if (all || entity.StatusId != before.StatusId) query.AddSetValue(ColumnNameForPropertyStatusId, entity.StatusId);
			if (all || entity.StepId != before.StepId) query.AddSetValue(ColumnNameForPropertyStepId, entity.StepId);
			if (all || entity.TypeId != before.TypeId) query.AddSetValue(ColumnNameForPropertyTypeId, entity.TypeId);
			if (all || entity.WmpsQueueId != before.WmpsQueueId) query.AddSetValue(ColumnNameForPropertyWmpsQueueId, entity.WmpsQueueId);
			if (all || entity.DriverId != before.DriverId) query.AddSetValue(ColumnNameForPropertyDriverId, entity.DriverId);
			if (all || entity.ServerFqdn != before.ServerFqdn) query.AddSetValue(ColumnNameForPropertyServerFqdn, entity.ServerFqdn);
			if (all || entity.ServerId != before.ServerId) query.AddSetValue(ColumnNameForPropertyServerId, entity.ServerId);
			if (all || entity.BeginDate != before.BeginDate) query.AddSetValue(ColumnNameForPropertyBeginDate, entity.BeginDate);
			if (all || entity.EndDate != before.EndDate) query.AddSetValue(ColumnNameForPropertyEndDate, entity.EndDate);
			if (all || entity.User != before.User) query.AddSetValue(ColumnNameForPropertyUser, entity.User);

			if (!query.HasValues) return null;
			query.AddWhereEQ(ColumnNameForPropertyOperationId, entity.OperationId);

			return query;
		}

		public override WmpsOperation60Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		public static WmpsOperation60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));
      if (reader.FieldCount != 11) throw new ArgumentException("Expecting 11 fields (got " + reader.FieldCount + "). Check that you are reading from a WmpsOperation table, and that the Database version is correct", nameof(reader));

			var item = new WmpsOperation60Entity();
			item.OperationId = SqlHelper.GetFieldGuid(reader, 0);
			item.StatusId = SqlHelper.GetFieldInt(reader, 1, 0);
			item.StepId = SqlHelper.GetFieldInt(reader, 2, 0);
			item.TypeId = SqlHelper.GetFieldInt(reader, 3, 0);
			item.WmpsQueueId = SqlHelper.GetFieldGuidNullable(reader, 4);
			item.DriverId = SqlHelper.GetFieldIntNullable(reader, 5, default(int?));
			item.ServerFqdn = SqlHelper.GetFieldString(reader, 6, null);
			item.ServerId = SqlHelper.GetFieldString(reader, 7, null);
			item.BeginDate = SqlHelper.GetFieldDate(reader, 8, DateTime.MinValue);
			item.EndDate = SqlHelper.GetFieldDate(reader, 9, DateTime.MinValue);
			item.User = SqlHelper.GetFieldString(reader, 10, null);

			return item;
		}
	
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));
			switch (columnName)
			{
				/* [0] */ case ColumnNameForPropertyOperationId: return 0;
				/* [1] */ case ColumnNameForPropertyStatusId: return 1;
				/* [2] */ case ColumnNameForPropertyStepId: return 2;
				/* [3] */ case ColumnNameForPropertyTypeId: return 3;
				/* [4] */ case ColumnNameForPropertyWmpsQueueId: return 4;
				/* [5] */ case ColumnNameForPropertyDriverId: return 5;
				/* [6] */ case ColumnNameForPropertyServerFqdn: return 6;
				/* [7] */ case ColumnNameForPropertyServerId: return 7;
				/* [8] */ case ColumnNameForPropertyBeginDate: return 8;
				/* [9] */ case ColumnNameForPropertyEndDate: return 9;
				/* [10] */ case ColumnNameForPropertyUser: return 10;
				default: throw new ArgumentException("The column '" + columnName + "' does not exist in entity WmpsOperation", nameof(columnName));
			}
		}

		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}
		
		public static string MapToColumn(string attributeName)
		{
			return Columns[WmpsOperation60Type.Instance.GetAttributeIndex(attributeName)];
		}
		
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[WmpsOperation60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
	}
	#endregion


	
	#region Type

	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	public sealed class WmpsOperation60Type : EntityType<WmpsOperation60Entity>
	{
		private WmpsOperation60Type()
			: base(
				"WmpsOperations",
				"WmpsOperation",
				AttributesDefinition,
				RelationshipsDefinition
			)
		{
		}

		public AttributeNames Attributes { get { return AttributeNames.Instance; } }
	  
		public RelationshipNames Relationships { get { return RelationshipNames.Instance; } }

		#region Attribute Names class

		public sealed class AttributeNames
		{
			public IEntityAttributeDefinition OperationId
			{
				get { return AttributesDefinition[0]; }
			}
			public IEntityAttributeDefinition StatusId
			{
				get { return AttributesDefinition[1]; }
			}
			public IEntityAttributeDefinition StepId
			{
				get { return AttributesDefinition[2]; }
			}
			public IEntityAttributeDefinition TypeId
			{
				get { return AttributesDefinition[3]; }
			}
			public IEntityAttributeDefinition WmpsQueueId
			{
				get { return AttributesDefinition[4]; }
			}
			public IEntityAttributeDefinition DriverId
			{
				get { return AttributesDefinition[5]; }
			}
			public IEntityAttributeDefinition ServerFqdn
			{
				get { return AttributesDefinition[6]; }
			}
			public IEntityAttributeDefinition ServerId
			{
				get { return AttributesDefinition[7]; }
			}
			public IEntityAttributeDefinition BeginDate
			{
				get { return AttributesDefinition[8]; }
			}
			public IEntityAttributeDefinition EndDate
			{
				get { return AttributesDefinition[9]; }
			}
			public IEntityAttributeDefinition User
			{
				get { return AttributesDefinition[10]; }
			}
			public static readonly AttributeNames Instance = new AttributeNames();
		} 
		#endregion

		#region Relationship Names class

		public sealed class RelationshipNames
		{
			public static readonly RelationshipNames Instance = new RelationshipNames();
		}
		#endregion

	  
		internal static readonly IEntityAttributeDefinition[] AttributesDefinition = 
		{ 
			new Renvolia.Data.Entities.EntityAttribute<System.Guid >(0, "OperationId", (EntityAttributeProperties)8, 16),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32 >(1, "StatusId", (EntityAttributeProperties)8, sizeof(int)),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32 >(2, "StepId", (EntityAttributeProperties)8, sizeof(int)),
			new Renvolia.Data.Entities.EntityAttribute<System.Int32 >(3, "TypeId", (EntityAttributeProperties)8, sizeof(int)),
			new Renvolia.Data.Entities.EntityAttribute<System.Nullable<System.Guid> >(4, "WmpsQueueId", (EntityAttributeProperties)9, 16),
			new Renvolia.Data.Entities.EntityAttribute<System.Nullable<System.Int32> >(5, "DriverId", (EntityAttributeProperties)9, sizeof(int)),
			new Renvolia.Data.Entities.EntityAttribute<System.String >(6, "ServerFqdn", (EntityAttributeProperties)1, 0),
			new Renvolia.Data.Entities.EntityAttribute<System.String >(7, "ServerId", (EntityAttributeProperties)1, 0),
			new Renvolia.Data.Entities.EntityAttribute<System.DateTime >(8, "BeginDate", (EntityAttributeProperties)8, 8),
			new Renvolia.Data.Entities.EntityAttribute<System.DateTime >(9, "EndDate", (EntityAttributeProperties)8, 8),
			new Renvolia.Data.Entities.EntityAttribute<System.String >(10, "User", (EntityAttributeProperties)0, 0)
		};
 
		internal static readonly IEntityRelationship[] RelationshipsDefinition =
		{
		};

		public static readonly WmpsOperation60Type Instance = new WmpsOperation60Type();
	}
	#endregion
}
