using System.Globalization;
using System.Text;

namespace PosDesk.Services;

/// <summary>
/// The Saudi e-invoice (ZATCA) QR text: Base64 of five TLV fields, each a tag byte, a length byte
/// and the UTF-8 value.
/// </summary>
public static class ZatcaQr
{
    public static string Tlv(string seller, string vatNumber, DateTime soldAtUtc, decimal total, decimal vat)
    {
        var fields = new[]
        {
            seller,
            vatNumber,
            DateTime.SpecifyKind(soldAtUtc, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            total.ToString("0.00", CultureInfo.InvariantCulture),
            vat.ToString("0.00", CultureInfo.InvariantCulture),
        };
        var bytes = new List<byte>();
        for (var i = 0; i < fields.Length; i++)
        {
            var value = Encoding.UTF8.GetBytes(fields[i]);
            bytes.Add((byte)(i + 1));
            bytes.Add((byte)value.Length);
            bytes.AddRange(value);
        }
        return Convert.ToBase64String(bytes.ToArray());
    }
}
