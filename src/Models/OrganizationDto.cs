using System;

namespace PosDesk.Models
{
    /// <summary>
    /// The organization that owns the store; TaxNumber is its VAT registration number.
    /// </summary>
    public sealed class OrganizationDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? NameAr { get; set; }
        public string? TaxNumber { get; set; }
    }
}
