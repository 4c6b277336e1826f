/*
 * Holds the store's configurable preferences as one mutable object whose properties start with
 * initial values, so a newly constructed instance is usable before anything is loaded. The remote
 * control service reads LicensingServerUrl as its polling base address. It also reads and writes
 * LastHandledForceSyncToken and persists the change through SettingsService.Save.
 */
using System;
using System.Collections.Generic;

namespace BelviTec.Models
{
    public class AppSettings
    {
        public string StoreName { get; set; } = "BelviTec";
        public string StoreAddress { get; set; } = "";
        public string StorePhone { get; set; } = "";
        public string StoreEmail { get; set; } = "";
        public string StoreNif { get; set; } = "";
        public string StoreLogoPath { get; set; } = "";
        public string ReceiptHeader { get; set; } = "";
        public string ReceiptFooter { get; set; } = "Merci de votre visite !";
        public string CurrencySymbol { get; set; } = "FCFA";
        public bool CurrencySymbolAfter { get; set; } = true;
        /// <summary>
        /// No initializer, so a new instance starts at 0.
        /// </summary>
        public double DefaultVatRate { get; set; }
        public int GlobalLowStockThresholdPercent { get; set; } = 10;
        /// <summary>
        /// Each instance builds its own list, so adding a unit to one settings object does not
        /// change the list held by another.
        /// </summary>
        public List<string> ProductUnits { get; set; } = new() { "Pièce", "Kg", "Litre", "Carton", "Paquet" };
        public string TicketPrinterName { get; set; } = "";
        public string LabelPrinterName { get; set; } = "";
        public string TicketFormat { get; set; } = "80mm";
        public string InvoiceFormat { get; set; } = "80mm";
        public string LabelFormat { get; set; } = "50x30mm";
        public bool AutoPrintReceipt { get; set; }
        public bool DirectPrint { get; set; } = true;
        public double TicketWidthMm { get; set; } = 80;
        public double TicketHeightMm { get; set; } = 0; // 0 = Continu/Auto-coupe
        public string TicketSizeMode { get; set; } = "Continuous"; // "Continuous" / "Paged"
        public double TicketMarginLeftMm { get; set; } = 3;
        public double TicketMarginRightMm { get; set; } = 3;
        public double TicketMarginTopMm { get; set; } = 4;
        public double TicketMarginBottomMm { get; set; } = 4;
        public string TicketFontSizeScale { get; set; } = "Standard";
        public bool ShowLogoOnTicket { get; set; } = true;
        public bool ShowStoreDetailsOnTicket { get; set; } = true;
        public bool ShowBarcodeOnTicket { get; set; } = true;
        /// <summary>
        /// Resolved when the object is constructed, from the current user's Documents folder on
        /// that machine.
        /// </summary>
        public string DefaultExportPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        public bool AutoBackupOnClose { get; set; } = true;
        public string BackupPath { get; set; } = "";
        public int AutoCloudBackupIntervalMinutes { get; set; } = 60;
        /// <summary>
        /// Nullable with no initializer, so a new instance holds no timestamp.
        /// </summary>
        public DateTime? LastAutoCloudBackupUtc { get; set; }
        /// <summary>
        /// The remote control service triggers a forced sync only when the server's token differs
        /// ordinally from this value. It stores the token here only after the cloud backup returns
        /// success, so a failed backup leaves the old value and the next poll tries again.
        /// </summary>
        public string LastHandledForceSyncToken { get; set; } = "";

        public string Theme { get; set; } = "Light";
        public string AccentColor { get; set; } = "#00BF63";
        public string MobileApiKey { get; set; } = "123456";

        // Custom Server & Multi-tenant sync setting properties
        public string LicensingServerUrl { get; set; } = "https://dorlelixservices.com";
        public string CloudTenantId { get; set; } = "";
        public string CloudConnectionCode { get; set; } = "";
        public string CloudPassword { get; set; } = "";
        public string LastLoggedInUsername { get; set; } = "";
    }
}
