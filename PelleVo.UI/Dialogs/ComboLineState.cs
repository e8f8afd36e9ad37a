namespace PelleVo.UI.Dialogs;

/// <summary>A product offered for a combo pack, as the combo catalog lists it.</summary>
internal sealed class ComboProductOption
{
    /// <summary>"{ProductKind}:{ProductId}", the key the pack editor matches rows on.</summary>
    public string Key { get; set; } = "";
    public string ProductKind { get; set; } = "";
    public int ProductId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public decimal Mrp { get; set; }
    public decimal ComboPackPrice { get; set; }
    public decimal EcommDisplayPrice { get; set; }
    public decimal Cost { get; set; }
    public bool HasImage { get; set; }
}

/// <summary>A product picked for the combo pack with its quantity.</summary>
internal sealed class ComboLineState
{
    public ComboProductOption Product { get; set; } = new();
    public decimal Qty { get; set; }

    /// <summary>The line price saved with the pack, used while the product master has no combo price.</summary>
    public decimal StoredUnitPrice { get; set; }

    /// <summary>True when the product master holds a combo pack price (above 0).</summary>
    public bool HasMasterPrice => Product.ComboPackPrice > 0;

    public decimal EffectivePrice => HasMasterPrice ? Product.ComboPackPrice : StoredUnitPrice;
}
