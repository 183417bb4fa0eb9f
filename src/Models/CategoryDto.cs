using System;

namespace PosDesk.Models
{
    /// <summary>
    /// An item category.
    /// </summary>
    public sealed class CategoryDto
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
    }
}
