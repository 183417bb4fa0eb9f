/*
 * Identifies one journal by id, with two optional titles and a kind string.
 */
using System;

namespace PosDesk.Models
{
    public sealed class WorkPeriodJournalDto
    {
        public Guid Id { get; set; }
        public string? TitleAr { get; set; }
        public string? TitleEn { get; set; }
        public string? Kind { get; set; }
    }
}
