/*
 * Carries the result of a barcode lookup: the selected id, the matched item, and its units, each
 * wrapping an ItemUnitDto.
 */
using System;
using System.Collections.Generic;

namespace PosDesk.Models
{
    public sealed class BarcodeHitDto
    {
        public Guid SelectedId { get; set; }
        public ItemDto? Item { get; set; }
        public List<BarcodeUnitDto> ItemUnits { get; set; } = new();
        /// <summary>
        /// Starts at 1, so a hit that sets no quantity still counts as one.
        /// </summary>
        public decimal Qty { get; set; } = 1;
    }

    public sealed class BarcodeUnitDto
    {
        public ItemUnitDto? ItemUnit { get; set; }
    }
}
