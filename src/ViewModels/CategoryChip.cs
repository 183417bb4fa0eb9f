namespace PosDesk.ViewModels;

/// <summary>A category chip above the product tiles; the quick-items chip has no Id.</summary>
public sealed class CategoryChip
{
    public Guid? Id { get; init; }
    public required string Title { get; init; }
    public bool IsQuick { get; init; }
}
