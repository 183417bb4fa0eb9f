using System;

namespace PosDesk.Models
{
    /// <summary>
    /// An item; its sellable packagings are ItemUnitDto rows.
    /// </summary>
    public sealed class ItemDto
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
        public string? TitleAr { get; set; }
        public string? TitleEn { get; set; }
        public string? Code { get; set; }
        public Guid? ItemCategoryId { get; set; }
        public Guid? ItemKindId { get; set; }
        public Guid TaxTypeId { get; set; }
        public TaxTypeDto? TaxType { get; set; }
        /// <summary>
        /// Whether the unit prices already include tax.
        /// </summary>
        public bool PriceIncludeTax { get; set; }
        public bool QuickList { get; set; }
        public string? Image { get; set; }
    }
}
