using System;

namespace PosDesk.Models
{
    /// <summary>
    /// The branch a user sells in, with its currency and organization.
    /// </summary>
    public sealed class StoreDto
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
        public CurrencyDto? Currency { get; set; }
        public OrganizationDto? Organization { get; set; }
    }
}
