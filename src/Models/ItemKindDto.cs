using System;

namespace PosDesk.Models
{
    /// <summary>
    /// An item kind; HasQty tells whether items of this kind track warehouse quantities.
    /// </summary>
    public sealed class ItemKindDto
    {
        public Guid Id { get; set; }
        public bool HasQty { get; set; }
    }
}
