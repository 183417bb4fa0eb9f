using System;

namespace PosDesk.Models
{
    /// <summary>
    /// A warehouse the user can sell from.
    /// </summary>
    public sealed class WarehouseDto
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
    }
}
