/*
 * Names one unit by id, with an optional title.
 */
using System;

namespace PosDesk.Models
{
    public sealed class UnitDto
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
    }
}
