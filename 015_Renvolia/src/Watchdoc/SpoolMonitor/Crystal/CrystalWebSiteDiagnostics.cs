namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using Renvolia.Configuration;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading;
	using Renvolia.Watchdoc.Caching;
	using Renvolia.Watchdoc.Core;
	using Renvolia.Threading.Tasks;
	using Renvolia.Threading.Jobs;
	using Renvolia.Serialization.Xml;

}
