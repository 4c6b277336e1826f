using System;

namespace BelviTec.Models
{
    /// <summary>
    /// Une ligne du rapport de stock complet : un mouvement d'un article avec la quantité avant et
    /// après.
    /// </summary>
    public class InventoryMovement
    {
        public DateTime At { get; set; }
        public string? Kind { get; set; }
        public string? Sku { get; set; }
        public string? Name { get; set; }
        public int QuantityBefore { get; set; }
        public int QuantityChange { get; set; }
        public int QuantityAfter { get; set; }
        public string? Reason { get; set; }
    }
}
