using System;

namespace PosDesk.Models
{
    /// <summary>
    /// A payment journal (cash box, bank, ...); Kind tells which.
    /// </summary>
    public sealed class JournalDto
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
        public string? Kind { get; set; }

        public bool IsCash => string.Equals(Kind, "Cash", StringComparison.OrdinalIgnoreCase);
        public bool IsTabby => string.Equals(Kind, "Tabby", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The title shown to the cashier and sent with a payment.
        /// </summary>
        public string DisplayTitle => Title ?? Kind ?? "";
    }
}
