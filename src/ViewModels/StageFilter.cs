namespace PosDesk.ViewModels;

/// <summary>A stage filter chip.</summary>
public sealed class StageFilter
{
    /// <summary>
    /// Identifies the stage this chip filters on, while Title is the text shown on the chip.
    /// </summary>
    public required string Key { get; init; }
    public required string Title { get; init; }
}
