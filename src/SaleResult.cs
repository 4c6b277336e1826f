namespace BelviTec
{
    /// <summary>
    /// Résultat d'une tentative de vente côté inventaire (validation + stock + reçu).
    /// </summary>
    public sealed class SaleResult
    {
        public bool Success { get; init; }
        public string ErrorMessage { get; init; } = string.Empty;
        public Models.SaleReceipt? Receipt { get; init; }

        /// <summary>
        /// Success carries a receipt and leaves ErrorMessage empty; Fail leaves Receipt null, so
        /// callers check Success before reading either.
        /// </summary>
        public static SaleResult Ok(Models.SaleReceipt receipt) => new() { Success = true, Receipt = receipt };

        public static SaleResult Fail(string message) => new() { Success = false, ErrorMessage = message };
    }
}
