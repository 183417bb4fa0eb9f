/*
 * Describes one work period: its number, status, user name, opening cash and opening time, plus
 * optional closing figures.
 */
using System;

namespace PosDesk.Models
{
    public sealed class WorkPeriodDto
    {
        public Guid Id { get; set; }
        public int Num { get; set; }
        public string? Status { get; set; }
        public string? UserName { get; set; }
        public decimal OpeningCash { get; set; }
        public DateTime OpenedAt { get; set; }
        /// <summary>
        /// This closing time and the counts and totals below are nullable, so consumers must handle
        /// their absence.
        /// </summary>
        public DateTime? ClosedAt { get; set; }
        public int? SalesCount { get; set; }
        public int? RefundsCount { get; set; }
        public decimal? CountedTotal { get; set; }
        public decimal? ExpectedTotal { get; set; }
        public decimal? DifferenceTotal { get; set; }
    }
}
