using System;

namespace PosDesk.Models
{
    /// <summary>
    /// A tax type; Percentage is the rate as a percentage.
    /// </summary>
    public sealed class TaxTypeDto
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
        public decimal Percentage { get; set; }
    }
}
