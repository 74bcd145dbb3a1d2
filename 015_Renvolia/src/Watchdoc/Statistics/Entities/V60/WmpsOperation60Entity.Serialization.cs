/*
 * Turns a WmpsOperation entity into a binary stream and back, in one of two layouts chosen by the
 * mode. The compact layout writes the eleven values bare, so the reader must take them back in
 * exactly the order they were written. The full layout writes each value under its attribute name,
 * so fields are matched by name and may arrive in any order. When reading, the mode is not passed
 * in; it comes from the entity header that OpenEntity reads.
 */
using System;
using Renvolia.Data.Entities;
using Renvolia.Diagnostics.Contracts;

namespace Renvolia.Watchdoc.Statistics.Entities.V60
{
	public sealed partial class WmpsOperation60Entity
	{
	    /// <summary>
	    /// Any mode other than Compact falls through to the full, name-tagged layout.
	    /// </summary>
	    void IBinarySerializable.SerializeToBinary(BinarySerializationWriter writer, BinarySerializationMode mode)
	    {
	        Contract.NotNull(writer, "writer");

	        if (mode == BinarySerializationMode.Compact)
	        {
	            SerializeToCompactBinary(writer);
	            return;
	        }
	        
	        SerializeToFullBinary(writer);
	    }
	    
	    void IBinarySerializable.DeserializeFromBinary(BinarySerializationReader reader)
	    {
            Contract.NotNull(reader, "reader");

            // Reads the entity header, giving the expected name and a field count of 11. It
            // returns the layout the writer used, which selects the read path below.
            var mode = reader.OpenEntity("WmpsOperation", 11);

	        if (mode == BinarySerializationMode.Compact)
	        {
	            DeserializeFromCompactBinary(reader);
	            return;
	        }
	        
	        DeserializeFromFullBinary(reader);
	    }
	    
	    private void SerializeToCompactBinary(BinarySerializationWriter writer)
	    {
	        // Only the field count goes into this header; the full layout also writes the entity
	        // name.
	        writer.BeginEntity(11);

            // The order of these eleven writes is the wire format. DeserializeFromCompactBinary
            // reads them back by position with no names, so moving, adding or removing one here
            // needs the same change there.
            writer.Write(OperationId);
            writer.Write(StatusId);
            writer.Write(StepId);
            writer.Write(TypeId);
            writer.Write(WmpsQueueId);
            writer.Write(DriverId);
            writer.Write(ServerFqdn);
            writer.Write(ServerId);
            writer.Write(BeginDate);
            writer.Write(EndDate);
            writer.Write(User);
	        
	        writer.EndEntity();
	    }
	    
	    private void DeserializeFromCompactBinary(BinarySerializationReader reader)
	    {
            // Each read must match the type and position written in SerializeToCompactBinary. For
            // example, the fifth value is read as a nullable Guid because it was written from the
            // Guid? field WmpsQueueId.
            OperationId = reader.ReadFieldGuid();
            StatusId = reader.ReadFieldInt();
            StepId = reader.ReadFieldInt();
            TypeId = reader.ReadFieldInt();
            WmpsQueueId = reader.ReadFieldGuidNullable();
            DriverId = reader.ReadFieldIntNullable();
            ServerFqdn = reader.ReadFieldString();
            ServerId = reader.ReadFieldString();
            BeginDate = reader.ReadFieldDateTime();
            EndDate = reader.ReadFieldDateTime();
            User = reader.ReadFieldString();
	        
	        reader.CloseEntity();
	    }
	    
	    private void SerializeToFullBinary(BinarySerializationWriter writer)
	    {
	        writer.BeginEntity("WmpsOperation", 11);

            // Each name comes from the attribute definition at the same index that
            // DeserializeFromFullBinary switches on, so index 0 names OperationId and index 10
            // names User.
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[0].Name, OperationId);
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[1].Name, StatusId);
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[2].Name, StepId);
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[3].Name, TypeId);
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[4].Name, WmpsQueueId);
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[5].Name, DriverId);
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[6].Name, ServerFqdn);
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[7].Name, ServerId);
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[8].Name, BeginDate);
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[9].Name, EndDate);
            writer.WriteField(WmpsOperation60Type.AttributesDefinition[10].Name, User);
	        
	        writer.EndEntity();
	    }

	    private void DeserializeFromFullBinary(BinarySerializationReader reader)
	    {
            // At most 11 field names are read. A name repeated in the stream overwrites the
            // earlier value and still uses up one of the 11 turns.
            for (int i = 0; i < 11; i++)
            {
                string fieldName = reader.ReadNextFieldName();
	            // A null name ends the loop early, and any fields not yet read keep their current
	            // values.
	            if (fieldName == null)
	            {
	                return;
	            }
	        
	            // Looks up the attribute by name, so the stored order does not matter; a name
	            // unknown to the type throws.
	            IEntityAttributeDefinition attr = WmpsOperation60Type.Instance[fieldName];
	        
	            if (attr == null)
	            {
	                throw new InvalidOperationException("Unknown field '" + fieldName + "'");
	            }
	        
	            // The attribute index picks both the field and the typed read, using the same
	            // index as when that name was written.
	            switch (attr.Index)
	            {
                    case 0:
                        OperationId = reader.ReadFieldGuid();
                        break;
                    case 1:
                        StatusId = reader.ReadFieldInt();
                        break;
                    case 2:
                        StepId = reader.ReadFieldInt();
                        break;
                    case 3:
                        TypeId = reader.ReadFieldInt();
                        break;
                    case 4:
                        WmpsQueueId = reader.ReadFieldGuidNullable();
                        break;
                    case 5:
                        DriverId = reader.ReadFieldIntNullable();
                        break;
                    case 6:
                        ServerFqdn = reader.ReadFieldString();
                        break;
                    case 7:
                        ServerId = reader.ReadFieldString();
                        break;
                    case 8:
                        BeginDate = reader.ReadFieldDateTime();
                        break;
                    case 9:
                        EndDate = reader.ReadFieldDateTime();
                        break;
                    case 10:
                        User = reader.ReadFieldString();
                        break;
	                // Reached only if the type reports an index outside 0 to 10 for a known name.
	                default:
	                    throw new InvalidOperationException("Unknown field '" + attr.Name + "'");
	            }
	        }
	        
	        reader.CloseEntity();
	    }
	    
	}
}
