/*
 * Bundles a saved invoice with its journal amounts and an optional QR code string; each
 * JournalAmountDto pairs a journal id and title with an amount.
 */
using System;
using System.Collections.Generic;

namespace PosDesk.Models
{
    public sealed class JournalAmountDto
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
        public decimal Amount { get; set; }
    }

    public sealed class SavedInvoiceDto
    {
        /// <summary>
        /// Declared non-null but starts as null until it is assigned.
        /// </summary>
        public InvoiceDto Invoice { get; set; } = null!;
        public List<JournalAmountDto> Journals { get; set; } = new();
        public string? QrCode { get; set; }
    }
}
