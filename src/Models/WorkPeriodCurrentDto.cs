/*
 * Reports the current work period, which may be null, whether an open period is required, and a
 * journal list.
 */
using System.Collections.Generic;

namespace PosDesk.Models
{
    public sealed class WorkPeriodCurrentDto
    {
        public WorkPeriodDto? Period { get; set; }
        public bool RequireOpenPeriod { get; set; }
        public List<WorkPeriodJournalDto> Journals { get; set; } = new();
    }
}
