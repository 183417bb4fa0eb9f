/*
 * Holds one account record: an id, optional title and phone, and a decimal balance.
 */
using System;

namespace PosDesk.Models
{
    public sealed class AccountDto
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
        public string? Phone { get; set; }
        public decimal Balance { get; set; }
    }
}
