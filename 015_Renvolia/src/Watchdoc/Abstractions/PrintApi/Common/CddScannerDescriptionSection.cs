/*
 * Declares a sealed record for the scanner description section; it holds no properties yet.
 */
namespace Renvolia.Watchdoc.Abstractions.PrintApi.Common;

/// <summary>
/// As a record with no members, any two instances compare equal.
/// </summary>
public sealed record CddScannerDescriptionSection
{
}
