using System;

namespace PosDesk.Models
{
    /// <summary>
    /// The signed-in user as User/Login returns it, with the store and ticket printer it works under.
    /// </summary>
    public sealed class UserDto
    {
        public Guid Id { get; set; }
        public string? Uid { get; set; }
        public string? Name { get; set; }
        public bool Administrator { get; set; }
        public StoreDto? Store { get; set; }
        public PrinterDto? TicketPrinter { get; set; }
    }
}
