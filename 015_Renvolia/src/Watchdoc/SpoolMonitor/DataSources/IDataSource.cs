/*
 * Contracts for a replicable billing-code data source: lifecycle calls, validation and mapping of
 * raw strings to BillingCode values, and the per-user view those calls may take.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
    public interface IDataSource : Renvolia.Watchdoc.HAL.IReplicableItem
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
        string Category { get; }
        string Type { get; }

        DataSourceKind Kind { get; }

        Renvolia.Configuration.ConfigNode ConfigNode { get; }

        void Init();
        void Shutdown();

        // Define if this datasource allows filtering codes foreach user/group
        bool CanFilterCodesPerUser { get; }

        SourceType SourceType { get; }

        /// <summary>
        /// The view parameter defaults to null in IsValid, Validate and MapCode, while MapCodes
        /// takes no view at all.
        /// </summary>
        bool IsValid(string value, IDataSourceView userView = null);
        bool IsValid(BillingCode code, IDataSourceView userView = null);
        ValidationError Validate(string value, IDataSourceView userView = null);
        ValidationError Validate(BillingCode code, IDataSourceView userView = null);
        BillingCode MapCode(string value, IDataSourceView userView = null);

        IEnumerable<BillingCode> MapCodes(IEnumerable<string> values);

        BillingCode ToCode(string value, string label);
        /// <summary>
        /// The longer overload adds the tree fields hasChildren, selectable, deleted and depth to
        /// the value and label pair.
        /// </summary>
        BillingCode ToCode(string value, string label, bool hasChildren, bool selectable, bool deleted, int depth);

	}

    public interface IDataSourceView
    {
        Renvolia.Authentication.Token Token { get; set; }
        int CodesCount { get; set; }
    }
}
