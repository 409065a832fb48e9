/*
 * Describes one category option whose text form indents the name three spaces per depth level.
 */

namespace WelroTor;

public sealed class CategoryChoice
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public int Depth { get; init; }

    /// <summary>
    /// Depth 2 gives six spaces before the name.
    /// </summary>
    public override string ToString() => new string(' ', Depth * 3) + Name;
}
