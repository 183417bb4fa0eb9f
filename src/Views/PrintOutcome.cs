namespace PosDesk.Views;

/// <summary>
/// What a print came to: done, an error to show, or a printer name not installed on this device.
/// </summary>
public sealed class PrintOutcome
{
    public string? Error { get; init; }
    public string? MissingPrinter { get; init; }
    public bool Success => Error is null && MissingPrinter is null;
}
