/*
 * Pairs a raw category with its display text, which ToString returns.
 */
namespace BelviTec.Views;

public class PosCategoryChip
{
    public string RawCategory { get; set; } = "";
    public string DisplayName { get; set; } = "";

    public override string ToString() => DisplayName;
}
