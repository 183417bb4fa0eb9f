/*
 * Checks that ReceiptData.Qr is Base64 of five tag-length-value fields: a tag byte, a length byte,
 * then that many UTF-8 bytes.
 */
using System.Text;
using PosDesk.Services;

namespace PosDesk.Tests;

public class ZatcaQrTests
{
    [Fact]
    public void Receipt_Qr_decodes_back_to_its_five_fields()
    {
        var receipt = new ReceiptData
        {
            Organization = "متجر الواحة", TaxNumber = "300000000000003",
            SoldAtUtc = new DateTime(2025, 3, 4, 5, 6, 7), Total = 115m, Tax = 15m,
        };

        var bytes = Convert.FromBase64String(receipt.Qr);
        var fields = new List<(int, string)>();
        // Each step skips the two header bytes plus the value's length. A 15-byte tax number, for
        // example, moves i on by 17.
        for (var i = 0; i < bytes.Length; i += 2 + bytes[i + 1])
            fields.Add((bytes[i], Encoding.UTF8.GetString(bytes, i + 2, bytes[i + 1])));
        // The time is written in UTC with a trailing Z, and both amounts with two decimals.
        Assert.Equal([(1, "متجر الواحة"), (2, "300000000000003"), (3, "2025-03-04T05:06:07Z"), (4, "115.00"), (5, "15.00")], fields);
    }
}
