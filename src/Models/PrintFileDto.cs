/*
 * Describes one print job: the printer, a cash-drawer flag, a file URL and a copy count.
 */
namespace PosDesk.Models
{
    public sealed class PrintFileDto
    {
        public PrinterDto Printer { get; set; } = null!;
        public bool CashDrawer { get; set; }
        public string? FileUrl { get; set; }
        /// <summary>
        /// Defaults to 1, so one copy is printed when no count is given.
        /// </summary>
        public int Copies { get; set; } = 1;
    }
}
