/*
 * Immutable file name and byte size, with an optional path that defaults to empty.
 */
namespace GardaVio.Core;

public readonly record struct IntentFile(string Name, long Size, string Path = "");
