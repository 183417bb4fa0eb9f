/*
 * Builds a WPF visual tree for an online store order slip, laid out right to left on a white
 * background. Build stacks header text, a black order-type badge, customer rows, one two-column
 * grid per ordered item, the totals and an optional note into one StackPanel. The three helper
 * methods only append children to the panel they are given, so the on-screen order of the slip is
 * the order of the calls in Build. Nothing is printed or shown here; the caller receives the outer
 * Border.
 */
namespace PosDesk.Views;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PosDesk.Controls;
using PosDesk.Models;

/// <summary>
/// Builds a slip for an online store order, ready to print or display: large order number,
/// order type, customer details, items with quantities, piece count and the paid total.
/// </summary>
public static class StoreOrderSlip
{
    /// <summary>
    /// Returns the Border rather than the StackPanel so its padding, white background and
    /// right-to-left flow cover all the content. o.OrderItems is iterated without a null check.
    /// </summary>
    public static FrameworkElement Build(StoreOrderDto o, string organization)
    {
        var root = new StackPanel();
        var border = new Border
        {
            FlowDirection = FlowDirection.RightToLeft, Background = Brushes.White,
            Padding = new Thickness(12, 6, 12, 6), Child = root
        };

        TextElement(root, organization, 26, FontWeights.Bold, center: true);
        TextElement(root, "طلب من المتجر الإلكتروني", 22, FontWeights.SemiBold, center: true);
        // The order number is forced left to right so the "#" and the digits keep their order
        // inside the right-to-left slip.
        TextElement(root, "#" + o.Num, 34, FontWeights.Bold, center: true, ltr: true);

        var typePanel = new Border
        {
            Background = Brushes.Black, Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 6, 0, 6), HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = o.IsDelivery ? "توصيل" : "استلام من الفرع",
                Foreground = Brushes.White, FontSize = 28, FontWeight = FontWeights.Bold
            }
        };
        root.Children.Add(typePanel);

        Line(root);
        Row(root, "العميل", o.WebStoreUser?.Name ?? "");
        Row(root, "الجوال", o.WebStoreUser?.Phone ?? "", ltr: true);
        Row(root, "وقت الطلب", Local(o.CreatedDate).ToString("yyyy/MM/dd  hh:mm tt"));
        // The address appears only for delivery orders with a non-blank address, so a pickup order
        // never shows one even if it has an address set.
        if (o.IsDelivery && !string.IsNullOrWhiteSpace(o.DeliveryAddress))
            TextElement(root, "العنوان: " + o.DeliveryAddress, 21, FontWeights.Normal);

        Line(root);
        foreach (var item in o.OrderItems)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            // The fixed 70-pixel first column holds the quantity. The gray separator added after
            // each item uses the same 70-pixel margin offset, so it runs under the title column
            // only.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var qty = new TextBlock
            {
                Text = item.Quantity.ToString() + " ×", FontSize = 26, FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black, VerticalAlignment = VerticalAlignment.Top,
            };
            var title = new TextBlock
            {
                Text = item.Title + (string.IsNullOrWhiteSpace(item.UnitTitle) ? "" : " — " + item.UnitTitle),
                FontSize = 23, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Black,
            };
            // Only the title needs a column set, because the quantity stays in the default column
            // 0.
            Grid.SetColumn(title, 1);
            row.Children.Add(qty);
            row.Children.Add(title);
            root.Children.Add(row);
            root.Children.Add(new Border
            {
                Height = 1, Background = Brushes.Gray, Margin = new Thickness(70, 2, 0, 2)
            });
        }

        Line(root);
        Row(root, "عدد القطع", o.PiecesCount.ToString());
        Row(root, "الإجمالي (مدفوع)", MoneyConverter.Format(o.Total), bold: true);

        if (!string.IsNullOrWhiteSpace(o.Note))
        {
            Line(root);
            TextElement(root, "ملاحظة العميل: " + o.Note, 22, FontWeights.SemiBold);
        }
        // A blank 12-point line adds trailing space at the end of the slip.
        TextElement(root, " ", 12, FontWeights.Normal);
        return border;
    }

    /// <summary>
    /// Converts only when Kind is not Local. Both Utc and Unspecified values go through
    /// ToLocalTime, which treats Unspecified as UTC.
    /// </summary>
    internal static DateTime Local(DateTime d) => d.Kind == DateTimeKind.Local ? d : d.ToLocalTime();

    internal static void TextElement(Panel p, string text, double size, FontWeight weight,
        bool center = false, bool ltr = false)
        => p.Children.Add(new TextBlock
        {
            Text = text, FontSize = size, FontWeight = weight, Foreground = Brushes.Black,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
            Margin = new Thickness(0, 2, 0, 2),
            FlowDirection = ltr ? FlowDirection.LeftToRight : FlowDirection.RightToLeft
        });

    /// <summary>
    /// The label and value share one single-cell Grid. The value is aligned to the opposite end
    /// from the label, and bold raises its size from 21 to 26.
    /// </summary>
    internal static void Row(Panel p, string label, string value, bool ltr = false, bool bold = false)
    {
        var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        g.Children.Add(new TextBlock { Text = label, FontSize = 21, Foreground = Brushes.Black });
        g.Children.Add(new TextBlock
        {
            Text = value, FontSize = bold ? 26 : 21, FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Right,
            FlowDirection = ltr ? FlowDirection.LeftToRight : FlowDirection.RightToLeft
        });
        p.Children.Add(g);
    }

    /// <summary>
    /// Adds a 2-pixel black rule with 6 pixels of space above and below, used to split the slip
    /// into sections.
    /// </summary>
    internal static void Line(Panel p) => p.Children.Add(new Border
    {
        Height = 2, Background = Brushes.Black, Margin = new Thickness(0, 6, 0, 6)
    });
}
