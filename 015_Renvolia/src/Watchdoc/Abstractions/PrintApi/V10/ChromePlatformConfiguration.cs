/*
 * Declares a sealed class with no members, so its instances carry no data.
 */
namespace Renvolia.Watchdoc.Abstractions.PrintApi.V10;

public sealed class ChromePlatformConfiguration
{
}
