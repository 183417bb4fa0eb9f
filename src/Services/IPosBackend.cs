using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using PosDesk.Models;

namespace PosDesk.Services
{
    /// <summary>
    /// The subset of the API the POS uses.
    /// </summary>
    public interface IPosBackend
    {
        /// <summary>
        /// Identifies the server in use, so local data can be tied to it.
        /// </summary>
        string ServerKey { get; }
        Task<Session> SignInAsync(string userName, string password);
        /// <summary>
        /// Raised with the new refresh token so the caller can persist it for offline resume.
        /// </summary>
        event Action<string>? RefreshTokenChanged;
        /// <summary>
        /// Restores a stored session without contacting the server.
        /// </summary>
        void ResumeOffline(Session session, string refreshToken);
        Task SignOutAsync();

        Task<List<WarehouseDto>> GetWarehousesAsync();
        Task<List<JournalDto>> GetJournalsAsync();
        Task<List<CategoryDto>> GetCategoriesAsync();
        Task<List<ItemDto>> GetQuickListAsync();
        Task<List<ItemKindDto>> GetItemKindsAsync();
        Task<List<WarehouseItemDto>> GetStockAsync(Guid warehouseId);
        Task<List<ItemUnitDto>> GetAllUnitsAsync();
        Task<BarcodeHitDto> LookupBarcodeAsync(Guid warehouseId, string barcode);
        Task<List<AccountDto>> SearchCustomersAsync(string text);
        Task<AccountDto> QuickAddCustomerAsync(string name, string? phone);
        Task<WorkPeriodCurrentDto> GetCurrentPeriodAsync();
        Task<WorkPeriodDto> OpenPeriodAsync(decimal openingCash, Guid? cashJournalId, string? note);
        /// <summary>
        /// Each pair is the counted amount for one journal at close.
        /// </summary>
        Task<WorkPeriodDto> ClosePeriodAsync(Guid periodId, IEnumerable<(Guid JournalId, decimal Counted)> counts, string? note);
        Task<SaleResult> AddInvoiceAsync(SaleRequest request);
        /// <summary>
        /// Null when no sale matches the number or barcode.
        /// </summary>
        Task<SavedInvoiceDto?> GetSaleForRefundAsync(string numberOrBarcode);
        Task<List<PrintFileDto>> PrintInvoiceAsync(Guid invoiceId);

        /// <summary>Reference tables - small; always a full fetch.</summary>
        Task<SyncLookupsDto> SyncLookupsAsync();
        /// <summary>One changes page of items, ordered by version, from <paramref name="since"/>.</summary>
        Task<SyncPage<SyncItemDto>> SyncItemsAsync(ulong since, int take);
        /// <summary>One changes page of units, ordered by version, from <paramref name="since"/>.</summary>
        Task<SyncPage<SyncUnitDto>> SyncUnitsAsync(ulong since, int take);
        /// <summary>The live unit-ID set's identity (count + hash), cheap.</summary>
        Task<SyncIdsHashDto> SyncUnitIdsHashAsync();
        /// <summary>The live unit IDs.</summary>
        Task<List<Guid>> SyncUnitIdsAsync();
        /// <summary>One changes page of a warehouse's stock, ordered by version.</summary>
        Task<SyncPage<SyncStockDto>> SyncStockAsync(Guid warehouseId, ulong since, int take);

        /// <summary>
        /// completedHours sets how far back finished orders are still listed.
        /// </summary>
        Task<List<StoreOrderDto>> GetStoreOrdersAsync(int completedHours);
        /// <summary>
        /// Returns the updated order so the caller can replace its copy.
        /// </summary>
        Task<StoreOrderDto> SetStoreOrderStageAsync(Guid orderId, string stage);
        Task<byte[]> DownloadAsync(string url);
    }
}
