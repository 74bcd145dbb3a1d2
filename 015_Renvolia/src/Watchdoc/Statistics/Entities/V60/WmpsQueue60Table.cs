using System;
using System.CodeDom.Compiler;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;
#pragma warning disable 1591

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data.Common;
	using Renvolia.Data;
	using Renvolia.Data.Entities;
	using Renvolia.Memory;
	using Renvolia.Serialization.Json;

	/// <summary>Table 'pnp_queue'</summary>
	/// <remarks>This class was been generated automatically.</remarks>
	[GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
	[EntitySqlSchema("pnp_queue", SerializedSchema = "queID|#queMODELID|#queDRIVERID|queVENDORID|queWDQUEUEID|queWESID|#queSTATUSID|queSERVERID|queSERVERFQDN|queNAME|queFQDN|queIPADDRESS|queLOCATION|queCOMMENT|quePORTNAME|queQUEUENAME|quePRINTINGMODE|queQUALITY|?queISCOLOR|?queISDUPLEX|#queSECURITYMODE|?queISSYNC|@queCREATIONDATE|queCREATIONOPE|@queMODIFICATIONDATE|queMODIFICATIONOPE|@queMOVEDATE|queMOVEOPE|@queSYNCHRONISATIONDATE|queSYNCHRONISATIONOPE|@queDELETIONDATE|queDELETIONOPE", FieldPrefix = "que", Version = 10)]
	[Serializable]
	public sealed class WmpsQueue60Table : EntityStore<WmpsQueue60Entity>
	{

		/// <summary>Physical column name for the <paramref name="QueueId"/> property</summary>
		public const string ColumnNameForPropertyQueueId = "queID";

		/// <summary>Physical column name for the <paramref name="ModelId"/> property</summary>
		public const string ColumnNameForPropertyModelId = "queMODELID";

		/// <summary>Physical column name for the <paramref name="DriverId"/> property</summary>
		public const string ColumnNameForPropertyDriverId = "queDRIVERID";

		/// <summary>Physical column name for the <paramref name="VendorId"/> property</summary>
		public const string ColumnNameForPropertyVendorId = "queVENDORID";

		/// <summary>Physical column name for the <paramref name="WatchdocQueueId"/> property</summary>
		public const string ColumnNameForPropertyWatchdocQueueId = "queWDQUEUEID";

		/// <summary>Physical column name for the <paramref name="WesId"/> property</summary>
		public const string ColumnNameForPropertyWesId = "queWESID";

		/// <summary>Physical column name for the <paramref name="StatusId"/> property</summary>
		public const string ColumnNameForPropertyStatusId = "queSTATUSID";

		/// <summary>Physical column name for the <paramref name="ServerId"/> property</summary>
		public const string ColumnNameForPropertyServerId = "queSERVERID";

		/// <summary>Physical column name for the <paramref name="ServerFqdn"/> property</summary>
		public const string ColumnNameForPropertyServerFqdn = "queSERVERFQDN";

		/// <summary>Physical column name for the <paramref name="Name"/> property</summary>
		public const string ColumnNameForPropertyName = "queNAME";

		/// <summary>Physical column name for the <paramref name="Fqdn"/> property</summary>
		public const string ColumnNameForPropertyFqdn = "queFQDN";

		/// <summary>Physical column name for the <paramref name="IpAddress"/> property</summary>
		public const string ColumnNameForPropertyIpAddress = "queIPADDRESS";

		/// <summary>Physical column name for the <paramref name="Location"/> property</summary>
		public const string ColumnNameForPropertyLocation = "queLOCATION";

		/// <summary>Physical column name for the <paramref name="Comment"/> property</summary>
		public const string ColumnNameForPropertyComment = "queCOMMENT";

		/// <summary>Physical column name for the <paramref name="PortName"/> property</summary>
		public const string ColumnNameForPropertyPortName = "quePORTNAME";

		/// <summary>Physical column name for the <paramref name="QueueName"/> property</summary>
		public const string ColumnNameForPropertyQueueName = "queQUEUENAME";

		/// <summary>Physical column name for the <paramref name="PrintingMode"/> property</summary>
		public const string ColumnNameForPropertyPrintingMode = "quePRINTINGMODE";

		/// <summary>Physical column name for the <paramref name="Quality"/> property</summary>
		public const string ColumnNameForPropertyQuality = "queQUALITY";

		/// <summary>Physical column name for the <paramref name="IsColor"/> property</summary>
		public const string ColumnNameForPropertyIsColor = "queISCOLOR";

		/// <summary>Physical column name for the <paramref name="IsDuplex"/> property</summary>
		public const string ColumnNameForPropertyIsDuplex = "queISDUPLEX";

		/// <summary>Physical column name for the <paramref name="SecurityMode"/> property</summary>
		public const string ColumnNameForPropertySecurityMode = "queSECURITYMODE";

		/// <summary>Physical column name for the <paramref name="IsSync"/> property</summary>
		public const string ColumnNameForPropertyIsSync = "queISSYNC";

		/// <summary>Physical column name for the <paramref name="CreationDate"/> property</summary>
		public const string ColumnNameForPropertyCreationDate = "queCREATIONDATE";

		/// <summary>Physical column name for the <paramref name="CreationOperation"/> property</summary>
		public const string ColumnNameForPropertyCreationOperation = "queCREATIONOPE";

		/// <summary>Physical column name for the <paramref name="ModificationDate"/> property</summary>
		public const string ColumnNameForPropertyModificationDate = "queMODIFICATIONDATE";

		/// <summary>Physical column name for the <paramref name="ModificationOperation"/> property</summary>
		public const string ColumnNameForPropertyModificationOperation = "queMODIFICATIONOPE";

		/// <summary>Physical column name for the <paramref name="MoveDate"/> property</summary>
		public const string ColumnNameForPropertyMoveDate = "queMOVEDATE";

		/// <summary>Physical column name for the <paramref name="MoveOperation"/> property</summary>
		public const string ColumnNameForPropertyMoveOperation = "queMOVEOPE";

		/// <summary>Physical column name for the <paramref name="SynchronisationDate"/> property</summary>
		public const string ColumnNameForPropertySynchronisationDate = "queSYNCHRONISATIONDATE";

		/// <summary>Physical column name for the <paramref name="SynchronisationOperation"/> property</summary>
		public const string ColumnNameForPropertySynchronisationOperation = "queSYNCHRONISATIONOPE";

		/// <summary>Physical column name for the <paramref name="DeletionDate"/> property</summary>
		public const string ColumnNameForPropertyDeletionDate = "queDELETIONDATE";

		/// <summary>Physical column name for the <paramref name="DeletionOperation"/> property</summary>
		public const string ColumnNameForPropertyDeletionOperation = "queDELETIONOPE";

		/// <summary>List of all the columns defined in this entity</summary>
		public static readonly string[] Columns = new string[] { "queID", "queMODELID", "queDRIVERID", "queVENDORID", "queWDQUEUEID", "queWESID", "queSTATUSID", "queSERVERID", "queSERVERFQDN", "queNAME", "queFQDN", "queIPADDRESS", "queLOCATION", "queCOMMENT", "quePORTNAME", "queQUEUENAME", "quePRINTINGMODE", "queQUALITY", "queISCOLOR", "queISDUPLEX", "queSECURITYMODE", "queISSYNC", "queCREATIONDATE", "queCREATIONOPE", "queMODIFICATIONDATE", "queMODIFICATIONOPE", "queMOVEDATE", "queMOVEOPE", "queSYNCHRONISATIONDATE", "queSYNCHRONISATIONOPE", "queDELETIONDATE", "queDELETIONOPE" };

		/// <summary>Initializes a new instance of the <see cref="WmpsQueue60Table"/>class.</summary>
		public WmpsQueue60Table(EntitySqlRepository repository)
			: base(repository)
		{ }

		/// <summary>Initializes a new instance of the <see cref="WmpsQueue60Table"/>class.</summary>
		internal WmpsQueue60Table(WmpsQueue60Table source, EntitySqlRepository repository)
			: base(source, repository)
		{ }

		/// <summary>Create an INSERT query for a specific entity</summary>
		public override SqlInsertQuery GetInsertQuery(SqlProxy proxy, WmpsQueue60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateInsertQuery(this);

			query.FieldsCountHint = 32;

			query.AddValue(entity.QueueId);
			query.AddValue(entity.ModelId);
			query.AddValue(entity.DriverId);
			query.AddValue(entity.VendorId);
			query.AddValue(entity.WatchdocQueueId);
			query.AddValue(entity.WesId);
			query.AddValue(entity.StatusId);
			query.AddValue(entity.ServerId);
			query.AddValue(entity.ServerFqdn);
			query.AddValue(entity.Name, 64);
			query.AddValue(entity.Fqdn);
			query.AddValue(entity.IpAddress);
			query.AddValue(entity.Location);
			query.AddValue(entity.Comment);
			query.AddValue(entity.PortName);
			query.AddValue(entity.QueueName);
			query.AddValue(entity.PrintingMode);
			query.AddValue(entity.Quality);
			query.AddValue(entity.IsColor);
			query.AddValue(entity.IsDuplex);
			query.AddValue(entity.SecurityMode);
			query.AddValue(entity.IsSync);
			query.AddValueOrNULL(entity.CreationDate, DateTime.MinValue);
			query.AddValue(entity.CreationOperation);
			query.AddValueOrNULL(entity.ModificationDate, DateTime.MinValue);
			query.AddValue(entity.ModificationOperation);
			query.AddValueOrNULL(entity.MoveDate, DateTime.MinValue);
			query.AddValue(entity.MoveOperation);
			query.AddValueOrNULL(entity.SynchronisationDate, DateTime.MinValue);
			query.AddValue(entity.SynchronisationOperation);
			query.AddValueOrNULL(entity.DeletionDate, DateTime.MinValue);
			query.AddValue(entity.DeletionOperation);

			return query;
		}

		/// <summary>Create a DELETE query for a specific entity</summary>
		public override SqlDeleteQuery GetDeleteQuery(SqlProxy proxy, WmpsQueue60Entity entity)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateDeleteQuery(this);
			query.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId);

			return query;
		}

		/// <summary>Create an UPDATE query for all modifiable fields (not read-only) of a specific entity</summary>
		/// <remarks>Since we don't have a previous version of the entity, all modifiable fields will be updated</remarks>
		public override SqlUpdateQuery GetUpdateAllFieldsQuery(SqlProxy proxy, WmpsQueue60Entity entity)
		{
			return CreateUpdateQuery(proxy, entity, null);
		}

		/// <summary>Create an UPDATE query for only the modified fields of a specific entity</summary>
		/// <remarks>If a property differs from <paramref name="previousState"/>, the corresponding column will updated</remarks>
		public override SqlUpdateQuery GetUpdateModifiedFieldsQuery(SqlProxy proxy, WmpsQueue60Entity entity, WmpsQueue60Entity previousState)
		{
			Contract.NotNull(previousState, nameof(previousState));
			return CreateUpdateQuery(proxy, entity, previousState);
		}

		private SqlUpdateQuery CreateUpdateQuery(SqlProxy proxy, WmpsQueue60Entity entity, WmpsQueue60Entity before)
		{
			Contract.NotNull(proxy, nameof(proxy));
			Contract.NotNull(entity, nameof(entity));

			var query = proxy.CreateUpdateQuery(this);
			bool all = before == null;
			query.ValuesCountHint = all ? 32 : 8;

			if (all || entity.QueueId != before.QueueId)
			{
				query.AddSetValue(ColumnNameForPropertyQueueId, entity.QueueId);
			}
			if (all || entity.ModelId != before.ModelId)
			{
				query.AddSetValue(ColumnNameForPropertyModelId, entity.ModelId);
			}
			if (all || entity.DriverId != before.DriverId)
			{
				query.AddSetValue(ColumnNameForPropertyDriverId, entity.DriverId);
			}
			if (all || entity.VendorId != before.VendorId)
			{
				query.AddSetValue(ColumnNameForPropertyVendorId, entity.VendorId);
			}
			if (all || entity.WatchdocQueueId != before.WatchdocQueueId)
			{
				query.AddSetValue(ColumnNameForPropertyWatchdocQueueId, entity.WatchdocQueueId);
			}
			if (all || entity.WesId != before.WesId)
			{
				query.AddSetValue(ColumnNameForPropertyWesId, entity.WesId);
			}
			if (all || entity.StatusId != before.StatusId)
			{
				query.AddSetValue(ColumnNameForPropertyStatusId, entity.StatusId);
			}
			if (all || entity.ServerId != before.ServerId)
			{
				query.AddSetValue(ColumnNameForPropertyServerId, entity.ServerId);
			}
			if (all || entity.ServerFqdn != before.ServerFqdn)
			{
				query.AddSetValue(ColumnNameForPropertyServerFqdn, entity.ServerFqdn);
			}
			if (all || entity.Name != before.Name)
			{
				query.AddSetValue(ColumnNameForPropertyName, entity.Name, 64);
			}
			if (all || entity.Fqdn != before.Fqdn)
			{
				query.AddSetValue(ColumnNameForPropertyFqdn, entity.Fqdn);
			}
			if (all || entity.IpAddress != before.IpAddress)
			{
				query.AddSetValue(ColumnNameForPropertyIpAddress, entity.IpAddress);
			}
			if (all || entity.Location != before.Location)
			{
				query.AddSetValue(ColumnNameForPropertyLocation, entity.Location);
			}
			if (all || entity.Comment != before.Comment)
			{
				query.AddSetValue(ColumnNameForPropertyComment, entity.Comment);
			}
			if (all || entity.PortName != before.PortName)
			{
				query.AddSetValue(ColumnNameForPropertyPortName, entity.PortName);
			}
			if (all || entity.QueueName != before.QueueName)
			{
				query.AddSetValue(ColumnNameForPropertyQueueName, entity.QueueName);
			}
			if (all || entity.PrintingMode != before.PrintingMode)
			{
				query.AddSetValue(ColumnNameForPropertyPrintingMode, entity.PrintingMode);
			}
			if (all || entity.Quality != before.Quality)
			{
				query.AddSetValue(ColumnNameForPropertyQuality, entity.Quality);
			}
			if (all || entity.IsColor != before.IsColor)
			{
				query.AddSetValue(ColumnNameForPropertyIsColor, entity.IsColor);
			}
			if (all || entity.IsDuplex != before.IsDuplex)
			{
				query.AddSetValue(ColumnNameForPropertyIsDuplex, entity.IsDuplex);
			}
			if (all || entity.SecurityMode != before.SecurityMode)
			{
				query.AddSetValue(ColumnNameForPropertySecurityMode, entity.SecurityMode);
			}
			if (all || entity.IsSync != before.IsSync)
			{
				query.AddSetValue(ColumnNameForPropertyIsSync, entity.IsSync);
			}
			if (all || entity.CreationDate != before.CreationDate)
			{
				query.AddSetValue(ColumnNameForPropertyCreationDate, entity.CreationDate);
			}
			if (all || entity.CreationOperation != before.CreationOperation)
			{
				query.AddSetValue(ColumnNameForPropertyCreationOperation, entity.CreationOperation);
			}
			if (all || entity.ModificationDate != before.ModificationDate)
			{
				query.AddSetValue(ColumnNameForPropertyModificationDate, entity.ModificationDate);
			}
			if (all || entity.ModificationOperation != before.ModificationOperation)
			{
				query.AddSetValue(ColumnNameForPropertyModificationOperation, entity.ModificationOperation);
			}
			if (all || entity.MoveDate != before.MoveDate)
			{
				query.AddSetValue(ColumnNameForPropertyMoveDate, entity.MoveDate);
			}
			if (all || entity.MoveOperation != before.MoveOperation)
			{
				query.AddSetValue(ColumnNameForPropertyMoveOperation, entity.MoveOperation);
			}
			if (all || entity.SynchronisationDate != before.SynchronisationDate)
			{
				query.AddSetValue(ColumnNameForPropertySynchronisationDate, entity.SynchronisationDate);
			}
			if (all || entity.SynchronisationOperation != before.SynchronisationOperation)
			{
				query.AddSetValue(ColumnNameForPropertySynchronisationOperation, entity.SynchronisationOperation);
			}
			if (all || entity.DeletionDate != before.DeletionDate)
			{
				query.AddSetValue(ColumnNameForPropertyDeletionDate, entity.DeletionDate);
			}
			if (all || entity.DeletionOperation != before.DeletionOperation)
			{
				query.AddSetValue(ColumnNameForPropertyDeletionOperation, entity.DeletionOperation);
			}

			if (!query.HasValues) return null;
			query.AddWhereEQ(ColumnNameForPropertyQueueId, entity.QueueId);

			return query;
		}

		/// <summary>Create an instance of an entity with the values taken from a SQL reader</summary>
		public override WmpsQueue60Entity LoadItem(DbDataReader reader)
		{
			return FromReader(reader);
		}

		/// <summary>Create a new entity with the values taken from a SQL reader</summary>
		public static WmpsQueue60Entity FromReader(DbDataReader reader)
		{
			Contract.NotNull(reader, nameof(reader));

			if (reader.FieldCount != 32)
			{
				 throw new ArgumentException("Expecting 32 fields (got " + reader.FieldCount + "). Check that you are reading from a WmpsQueue table, and that the Database version is correct", nameof(reader));
			}

			var entity = new WmpsQueue60Entity();
			entity.QueueId = SqlHelper.GetFieldGuid(reader, 0);
			entity.ModelId = SqlHelper.GetFieldInt(reader, 1, 0);
			entity.DriverId = SqlHelper.GetFieldInt(reader, 2, 0);
			entity.VendorId = SqlHelper.GetFieldString(reader, 3, null);
			entity.WatchdocQueueId = SqlHelper.GetFieldString(reader, 4, null);
			entity.WesId = SqlHelper.GetFieldString(reader, 5, null);
			entity.StatusId = SqlHelper.GetFieldInt(reader, 6, 0);
			entity.ServerId = SqlHelper.GetFieldString(reader, 7, null);
			entity.ServerFqdn = SqlHelper.GetFieldString(reader, 8, null);
			entity.Name = SqlHelper.GetFieldString(reader, 9, null);
			entity.Fqdn = SqlHelper.GetFieldString(reader, 10, null);
			entity.IpAddress = SqlHelper.GetFieldString(reader, 11, null);
			entity.Location = SqlHelper.GetFieldString(reader, 12, null);
			entity.Comment = SqlHelper.GetFieldString(reader, 13, null);
			entity.PortName = SqlHelper.GetFieldString(reader, 14, null);
			entity.QueueName = SqlHelper.GetFieldString(reader, 15, null);
			entity.PrintingMode = SqlHelper.GetFieldString(reader, 16, null);
			entity.Quality = SqlHelper.GetFieldString(reader, 17, null);
			entity.IsColor = SqlHelper.GetFieldBool(reader, 18, false);
			entity.IsDuplex = SqlHelper.GetFieldBool(reader, 19, false);
			entity.SecurityMode = SqlHelper.GetFieldInt(reader, 20, 0);
			entity.IsSync = SqlHelper.GetFieldBool(reader, 21, false);
			entity.CreationDate = SqlHelper.GetFieldDate(reader, 22, DateTime.MinValue);
			entity.CreationOperation = SqlHelper.GetFieldGuid(reader, 23);
			entity.ModificationDate = SqlHelper.GetFieldDate(reader, 24, DateTime.MinValue);
			entity.ModificationOperation = SqlHelper.GetFieldGuid(reader, 25);
			entity.MoveDate = SqlHelper.GetFieldDate(reader, 26, DateTime.MinValue);
			entity.MoveOperation = SqlHelper.GetFieldGuid(reader, 27);
			entity.SynchronisationDate = SqlHelper.GetFieldDate(reader, 28, DateTime.MinValue);
			entity.SynchronisationOperation = SqlHelper.GetFieldGuid(reader, 29);
			entity.DeletionDate = SqlHelper.GetFieldDate(reader, 30, DateTime.MinValue);
			entity.DeletionOperation = SqlHelper.GetFieldGuid(reader, 31);

			return entity;
		}

		/// <summary>Return the index of a column in this entity</summary>
		public static int GetColumnIndex(string columnName)
		{
			Contract.NotNull(columnName, nameof(columnName));

			switch (columnName)
			{
				case ColumnNameForPropertyQueueId: return 0;
				case ColumnNameForPropertyModelId: return 1;
				case ColumnNameForPropertyDriverId: return 2;
				case ColumnNameForPropertyVendorId: return 3;
				case ColumnNameForPropertyWatchdocQueueId: return 4;
				case ColumnNameForPropertyWesId: return 5;
				case ColumnNameForPropertyStatusId: return 6;
				case ColumnNameForPropertyServerId: return 7;
				case ColumnNameForPropertyServerFqdn: return 8;
				case ColumnNameForPropertyName: return 9;
				case ColumnNameForPropertyFqdn: return 10;
				case ColumnNameForPropertyIpAddress: return 11;
				case ColumnNameForPropertyLocation: return 12;
				case ColumnNameForPropertyComment: return 13;
				case ColumnNameForPropertyPortName: return 14;
				case ColumnNameForPropertyQueueName: return 15;
				case ColumnNameForPropertyPrintingMode: return 16;
				case ColumnNameForPropertyQuality: return 17;
				case ColumnNameForPropertyIsColor: return 18;
				case ColumnNameForPropertyIsDuplex: return 19;
				case ColumnNameForPropertySecurityMode: return 20;
				case ColumnNameForPropertyIsSync: return 21;
				case ColumnNameForPropertyCreationDate: return 22;
				case ColumnNameForPropertyCreationOperation: return 23;
				case ColumnNameForPropertyModificationDate: return 24;
				case ColumnNameForPropertyModificationOperation: return 25;
				case ColumnNameForPropertyMoveDate: return 26;
				case ColumnNameForPropertyMoveOperation: return 27;
				case ColumnNameForPropertySynchronisationDate: return 28;
				case ColumnNameForPropertySynchronisationOperation: return 29;
				case ColumnNameForPropertyDeletionDate: return 30;
				case ColumnNameForPropertyDeletionOperation: return 31;
			}

			throw new ArgumentException($"The column '{columnName}' does not exist in entity WmpsQueue", nameof(columnName));
		}

		/// <summary>Return the name of a column at a specific index</summary>
		public static string GetColumnName(int index)
		{
			if (index < 0 || index >= Columns.Length) throw new ArgumentOutOfRangeException(nameof(index), index, "Column index out of range");
			return Columns[index];
		}

		/// <summary>Return the name of the column corresponding to an entity attribute</summary>
		public static string MapToColumn(string attributeName)
		{
			return Columns[WmpsQueue60Type.Instance.GetAttributeIndex(attributeName)];
		}

		/// <summary>Return the name of the columns corresponding to multiple entity attributes</summary>
		public static string[] MapToColumns(params string[] attributeNames)
		{
			var columns = new string[attributeNames.Length];
			for (int i = 0; i < attributeNames.Length; i++)
			{
				columns[i] = Columns[WmpsQueue60Type.Instance.GetAttributeIndex(attributeNames[i])];
			}
			return columns;
		}
	}
}
