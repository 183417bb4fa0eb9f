using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PosDesk.Services;

/// <summary>أحد الأصناف في الفاتورة المعلّقة</summary>
public sealed class HeldLine
{
    public Guid ItemUnitId { get; set; }
    public string? Title { get; set; }
    public decimal Qty { get; set; }
    public decimal ShelfPrice { get; set; }
    public decimal DiscountPer { get; set; }
}

/// <summary>
/// فاتورة مسوّدة/معلّقة: تحفظها حتى لا تضيع السلة لو أُغلق النظام أو
/// جاء عميل آخر قبل الدفع. ليست فاتورة حقيقية ولا تُرسل للخادم أبدًا.
/// </summary>
public sealed class HeldCart
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Stored as local time, unlike the backend timestamps, which are UTC.
    /// </summary>
    public DateTime HeldAt { get; set; } = DateTime.Now;
    public Guid? CustomerId { get; set; }
    public string? CustomerTitle { get; set; }
    public decimal GeneralDiscountPer { get; set; }
    public string? Reference { get; set; }
    public List<HeldLine> Lines { get; set; } = new();
    /// <summary>
    /// Total is stored as given and is not recalculated from Lines.
    /// </summary>
    public decimal Total { get; set; }
    public int Count => Lines.Count;
    /// <summary>ملخص سطر واحد لعرضه في قائمة المعلّقات</summary>
    public string Caption => Lines.Count == 0
        ? ""
        : string.Join("، ", Lines.Take(3).Select(l => l.Title)) + (Lines.Count > 3 ? "…" : "");
}

/// <summary>
/// حفظ المعلّقات على القرص لكل مستخدم حتى لا يراها ولا يستردّها غيره
/// (قد يشترك صندوقان في جهاز واحد).
/// </summary>
public static class HeldCartStore
{
    /// <summary>
    /// One file per user, with the id written in N format (32 hex digits with no dashes), under the
    /// roaming application data folder.
    /// </summary>
    private static string FilePath(Guid userId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZaltaNix", $"held-{userId:N}.json");

    public static List<HeldCart> Load(Guid userId)
    {
        try
        {
            var p = FilePath(userId);
            return File.Exists(p)
                ? JsonConvert.DeserializeObject<List<HeldCart>>(File.ReadAllText(p)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public static void Save(Guid userId, IEnumerable<HeldCart> carts)
    {
        try
        {
            var p = FilePath(userId);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // The whole list is rewritten every time. Passing an empty sequence clears that user's
            // held carts.
            File.WriteAllText(p, JsonConvert.SerializeObject(carts.ToList(), Formatting.Indented));
        }
        catch { /* لو تعذّر الحفظ فالبيع أهم من المعلّقات */ }
    }
}
