/*
 * Three ways GST can be handled: included in the price, added on top, or not applied.
 */
namespace PelleVo.UI.Helpers;

public enum GstCalculationMode
{
    Inclusive,
    Exclusive,
    WithoutGst
}
