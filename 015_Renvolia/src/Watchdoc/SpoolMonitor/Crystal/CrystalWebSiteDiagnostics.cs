namespace Renvolia.Watchdoc.SpoolMonitor.Crystal
{
	using Renvolia.Configuration;
	using Renvolia.Serialization.Json;
	using Renvolia.Threading;
	using Renvolia.Threading.Tasks;
	using Renvolia.Serialization.Xml;

}
