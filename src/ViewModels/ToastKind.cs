/*
 * Declares two small enums: editable line fields and toast message kinds.
 */
namespace PosDesk.ViewModels
{
    public enum LineField { Qty, Price, Discount }
    public enum ToastKind { Info, Success, Error }
}
