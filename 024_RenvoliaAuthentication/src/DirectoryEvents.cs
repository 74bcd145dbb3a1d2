namespace Renvolia.Authentication
{
#if NETFRAMEWORK
    using Renvolia.Serialization.Xml;
#endif

	public delegate void DirectoryResetEvent(object sender, DirectoryEventArgs args);

}
