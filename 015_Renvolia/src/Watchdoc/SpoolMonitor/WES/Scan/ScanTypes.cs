/*
 * Scan destination kinds, and the contract of a replicable scan destination with an id, label,
 * version, type, filter, configuration node and an Init and Shutdown pair.
 */
using System;

namespace Renvolia.Watchdoc.SpoolMonitor.WES.Scan
{
	using System.Xml.Serialization;
	using Renvolia.Configuration;
	using System.Net.Mail;
	using Renvolia.Watchdoc.HAL;

	public enum DestinationType
	{
		MyMail,
		Mail,
		Folder,
	}

	public interface IScanDestination : Renvolia.Watchdoc.HAL.IReplicableItem
	{
		string Id { get; }

		string Label { get; }
		int Version { get; }

		DestinationType Type { get; }
		DestinationFilter Filter { get; }

		ConfigNode ConfigNode { get; }

		void Init();
		void Shutdown();
	}
}
