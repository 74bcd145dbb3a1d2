using System;
using Renvolia.Data.Entities;

namespace Renvolia.Watchdoc.Statistics.Entities.V54
{
   [System.CodeDom.Compiler.GeneratedCode("Renvolia.Data.Entities.Designer", "6.1.0.0")]
   public sealed class BillingCodesExceptions54Type : EntityType<BillingCodesExceptions54Entity>
   {
      internal static readonly IEntityAttributeDefinition[] AttributesDefinition = new IEntityAttributeDefinition[]
      {
         new EntityAttribute<string>(0, "ObjectName", EntityAttributeProperties.NotNull, 128),
         new EntityAttribute<string>(1, "BillingCode", EntityAttributeProperties.NotNull, 255),
         new EntityAttribute<int>(2, "ObjectType", EntityAttributeProperties.NotNull | EntityAttributeProperties.ValueType, 4),
         new EntityAttribute<bool>(3, "IsAllowed", EntityAttributeProperties.ValueType, 1),
      };

      internal static readonly IEntityRelationship[] RelationshipsDefinition = new IEntityRelationship[]
      {
      };

      #region Properties...

      public BillingCodesExceptions54Type.AttributeNames Attributes { get { return BillingCodesExceptions54Type.AttributeNames.Instance; }}
      public BillingCodesExceptions54Type.RelationshipNames Relationships { get { return BillingCodesExceptions54Type.RelationshipNames.Instance; }}

      #endregion

      #region Hidden Constructor...

      private BillingCodesExceptions54Type()
         : base("BillingCodesExceptions", "BillingCodesExceptions", AttributesDefinition, RelationshipsDefinition)
      {
      }
      
      /// <summary>Singleton type associated with the BillingCodesExceptions entity</summary>
      public static readonly BillingCodesExceptions54Type Instance = new BillingCodesExceptions54Type();
      
      #endregion

      #region Attributes...

      /// <summary>List of attributes of the BillingCodesExceptions entity</summary>
      public sealed class AttributeNames
      {
         public IEntityAttributeDefinition ObjectName { get { return BillingCodesExceptions54Type.AttributesDefinition[0]; } }
         public IEntityAttributeDefinition BillingCode { get { return BillingCodesExceptions54Type.AttributesDefinition[1]; } }
         public IEntityAttributeDefinition ObjectType { get { return BillingCodesExceptions54Type.AttributesDefinition[2]; } }
         public IEntityAttributeDefinition IsAllowed { get { return BillingCodesExceptions54Type.AttributesDefinition[3]; } }

         /// <summary>Singleton instance for this class</summary>
         public static readonly BillingCodesExceptions54Type.AttributeNames Instance = new BillingCodesExceptions54Type.AttributeNames();

         public AttributeNames()
         {
         }
      }
      
      #endregion

      #region Relationships...

      /// <summary>List of relationships for the BillingCodesExceptions entity</summary>
      public sealed class RelationshipNames
      {

         /// <summary>Singleton instance for this class</summary>
         public static readonly BillingCodesExceptions54Type.RelationshipNames Instance = new BillingCodesExceptions54Type.RelationshipNames();

         public RelationshipNames()
         {
         }
      }

      #endregion

   }
}
