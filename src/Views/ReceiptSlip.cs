/*
 * Builds, as an unmeasured WPF element tree, the right-to-left receipt that
 * ReceiptPrinter.PrintSlipAsync lays out at 440 units wide and scales to the paper. Header lines,
 * info rows, item rows, totals, payments and a QR image are stacked in one StackPanel. The helpers
 * TextElement, Row, Line and Local come from StoreOrderSlip through the static import.
 */
namespace PosDesk.Views;

using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PosDesk.Controls;
using PosDesk.Services;
using QRCoder;
using static PosDesk.Views.StoreOrderSlip;

/// <summary>
/// Builds the 80 mm receipt printed on this device (a sale kept offline): seller, reference, time,
/// cashier, customer, lines, totals, payments, change and the ZATCA QR; a reprint is marked "نسخة".
/// </summary>
public static class ReceiptSlip
{
    /// <summary>
    /// Returns the Border rather than the StackPanel, so the white background, padding and
    /// right-to-left direction wrap every row.
    /// </summary>
    public static FrameworkElement Build(ReceiptData receipt, bool reprint)
    {
        var root = new StackPanel();
        var border = new Border
        {
            FlowDirection = FlowDirection.RightToLeft, Background = Brushes.White,
            Padding = new Thickness(12, 6, 12, 6), Child = root
        };

        // A null organization still adds an empty centered line, while a blank or whitespace
        // branch or tax number adds nothing.
        TextElement(root, receipt.Organization ?? "", 26, FontWeights.Bold, center: true);
        if (!string.IsNullOrWhiteSpace(receipt.Branch))
            TextElement(root, receipt.Branch, 21, FontWeights.Normal, center: true);
        if (!string.IsNullOrWhiteSpace(receipt.TaxNumber))
            TextElement(root, "الرقم الضريبي: " + receipt.TaxNumber, 21, FontWeights.Normal, center: true);
        TextElement(root, "فاتورة ضريبية مبسطة", 22, FontWeights.SemiBold, center: true);
        if (reprint)
            root.Children.Add(new Border
            {
                Background = Brushes.Black, Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock { Text = "نسخة", Foreground = Brushes.White, FontSize = 24, FontWeight = FontWeights.Bold }
            });

        Line(root);
        Row(root, "المرجع", receipt.Reference, ltr: true);
        // No culture is passed, so the current culture gives the AM/PM designator of this 12-hour
        // format, for example 14:05 as 02:05 PM.
        Row(root, "التاريخ", Local(receipt.SoldAtUtc).ToString("yyyy/MM/dd  hh:mm tt"));
        Row(root, "الكاشير", receipt.Cashier ?? "");
        if (!string.IsNullOrWhiteSpace(receipt.Customer))
            Row(root, "العميل", receipt.Customer);

        Line(root);
        foreach (var line in receipt.Lines)
        {
            // Column 0 takes the remaining width and wraps the description, and the auto-sized
            // column 1 holds the total. Under right-to-left, column 0 sits on the right.
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = line.Qty.ToString("0.###", CultureInfo.InvariantCulture) + " × " + line.Title
                       + (string.IsNullOrWhiteSpace(line.Unit) ? "" : " — " + line.Unit),
                FontSize = 21, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Black,
            });
            var total = new TextBlock
            {
                Text = MoneyConverter.Format(line.Total), FontSize = 21, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.Black, Margin = new Thickness(8, 0, 8, 0), FlowDirection = FlowDirection.LeftToRight
            };
            Grid.SetColumn(total, 1);
            row.Children.Add(total);
            root.Children.Add(row);
        }

        Line(root);
        Row(root, "الإجمالي قبل الضريبة", MoneyConverter.Format(receipt.BeforeTax));
        // The discount row appears only when the discount is nonzero, and the change row further
        // down only when the change is above zero.
        if (receipt.Discount != 0)
            Row(root, "الخصم", MoneyConverter.Format(receipt.Discount));
        Row(root, "ضريبة القيمة المضافة", MoneyConverter.Format(receipt.Tax));
        Row(root, "الإجمالي", MoneyConverter.Format(receipt.Total) + " " + receipt.Currency, bold: true);

        Line(root);
        foreach (var payment in receipt.Payments)
            Row(root, payment.Title, MoneyConverter.Format(payment.Amount));
        if (receipt.Change > 0)
            Row(root, "الباقي", MoneyConverter.Format(receipt.Change), bold: true);

        // Error correction level M, drawn as a PNG at 8 pixels per module. OnLoad decodes the
        // whole stream at once, and the image is shown at 200 × 200 whatever its module count.
        using var qr = QRCodeGenerator.GenerateQrCode(receipt.Qr, QRCodeGenerator.ECCLevel.M);
        root.Children.Add(new Image
        {
            Source = BitmapFrame.Create(new MemoryStream(new PngByteQRCode(qr).GetGraphic(8)),
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad),
            Width = 200, Height = 200, Margin = new Thickness(0, 10, 0, 4)
        });
        TextElement(root, " ", 12, FontWeights.Normal);
        return border;
    }
}
