/*
 * Wraps one page of results together with a total count.
 */
using System.Collections.Generic;

namespace PosDesk.Models
{
    public sealed class PagedResult<T>
    {
        public int TotalCount { get; set; }
        public List<T> Results { get; set; } = new();
    }
}
