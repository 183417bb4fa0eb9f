namespace PosDesk.Models
{
    /// <summary>
    /// What the user may do at the till.
    /// </summary>
    public sealed class PrivilegesDto
    {
        public bool InvoiceSaleAdd { get; set; }
        public bool InvoiceSaleRefundAdd { get; set; }
        public bool PriceUpdate { get; set; }
        public bool AccountAdd { get; set; }
        public bool WorkPeriodManage { get; set; }
    }
}
