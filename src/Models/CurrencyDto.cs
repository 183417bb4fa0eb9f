namespace PosDesk.Models
{
    /// <summary>
    /// A store's currency.
    /// </summary>
    public sealed class CurrencyDto
    {
        public string? Code { get; set; }
        public string? Name { get; set; }
    }
}
