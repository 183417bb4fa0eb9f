namespace PosDesk.Models
{
    /// <summary>
    /// A printer the ERP names for a print file or a user; Name is the Windows printer name.
    /// </summary>
    public sealed class PrinterDto
    {
        public string? Name { get; set; }
    }
}
