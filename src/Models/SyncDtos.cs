/*
 * Defines the shapes used by offline catalogue sync: full reference tables, short-key item, unit
 * and stock rows, each carrying a ulong V, a generic changes page, and a count-plus-hash identity
 * of the unit-ID set. A page's Next is meant to be sent back as the since value of the following
 * request while More is true. SyncUnavailableException marks sync as unavailable and always
 * carries a fixed message.
 */
using System;
using System.Collections.Generic;

namespace PosDesk.Models
{
    /// <summary>The small reference tables, any length.</summary>
    public sealed class SyncLookupsDto
    {
        /// <summary>
        /// Each list starts empty, so a table missing from the payload gives an empty list rather
        /// than null.
        /// </summary>
        public List<SyncNamedDto> Categories { get; set; } = new();
        public List<SyncNamedDto> Units { get; set; } = new();
        public List<SyncTaxDto> TaxTypes { get; set; } = new();
        public List<ItemKindDto> Kinds { get; set; } = new();
    }

    /// <summary>
    /// Base class for named lookup rows; SyncTaxDto inherits Id, Ar and En and adds Pct.
    /// </summary>
    public class SyncNamedDto
    {
        public Guid Id { get; set; }
        public string? Ar { get; set; }
        public string? En { get; set; }
    }

    public sealed class SyncTaxDto : SyncNamedDto
    {
        public decimal Pct { get; set; }
    }

    /// <summary>One row of a catalogue changes page (short keys).</summary>
    public sealed class SyncItemDto
    {
        public Guid Id { get; set; }
        public string? Ar { get; set; }
        public string? En { get; set; }
        public string? Code { get; set; }
        public Guid? Cat { get; set; }
        public Guid? Kind { get; set; }
        /// <summary>
        /// Unlike Cat and Kind, this is a non-nullable Guid, so every item row carries a Tax value.
        /// </summary>
        public Guid Tax { get; set; }
        public bool Inc { get; set; }
        public bool Quick { get; set; }
        public string? Img { get; set; }
        public ulong V { get; set; }
    }

    public sealed class SyncUnitDto
    {
        public Guid Id { get; set; }
        public Guid Item { get; set; }
        /// <summary>
        /// Nullable while Item is required, so a unit row always names its item but may name no
        /// Unit.
        /// </summary>
        public Guid? Unit { get; set; }
        public decimal Pcs { get; set; }
        public decimal Price { get; set; }
        public string? Bc { get; set; }
        public ulong V { get; set; }
    }

    public sealed class SyncStockDto
    {
        public Guid Item { get; set; }
        public decimal Qty { get; set; }
        public ulong V { get; set; }
    }

    /// <summary>One changes page. Next is the last row's version (the cursor); More means take more rows.</summary>
    public sealed class SyncPage<T>
    {
        public ulong Next { get; set; }
        public bool More { get; set; }
        /// <summary>
        /// Starts empty, so a page with no rows can still be enumerated safely.
        /// </summary>
        public List<T> Rows { get; set; } = new();
    }

    /// <summary>Cheap completeness check for the offline catalogue.</summary>
    public sealed class SyncIdsHashDto
    {
        public int Count { get; set; }
        /// <summary>
        /// Nullable, so the comparison has to handle a missing hash.
        /// </summary>
        public string? Hash { get; set; }
    }

    /// <summary>
    /// Sealed and has only the parameterless constructor, so neither custom text nor an inner
    /// exception can be attached.
    /// </summary>
    public sealed class SyncUnavailableException : Exception
    {
        public SyncUnavailableException() : base("PosSync not available") { }
    }
}
