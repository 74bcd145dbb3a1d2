namespace Renvolia.Serialization
{
	/// <summary>Closed type argument that names the members of generic serializers and indexers (see <see cref="PropertiesIndexer"/>)</summary>
	internal sealed class DummySettingsType
	{
	}
}
