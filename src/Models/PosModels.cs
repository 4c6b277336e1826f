/*
 * Holds the point-of-sale data types: a cart line that recalculates its own totals and raises
 * change notifications for binding, an order header, display rows for reports and charts,
 * SQLite-mapped receipt and receipt-line records, and the user profile. Cart totals flow one way:
 * a price, quantity or percentage change recomputes Discount, and every Discount change recomputes
 * TotalPrice. SaleReceipt keeps its lines in Items, which is not a table column; the ItemsBlob
 * setter rebuilds Items from an older JSON blob when a row is read. User adds many display-only
 * properties, marked [Ignore], derived from Role, FullName and LastLoginAt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SQLite;

namespace BelviTec.Models
{
    /// <summary>
    /// Ligne article dans le panier en attente (Live Edit avec commission/remise).
    /// </summary>
    public class PosCartItem : INotifyPropertyChanged
    {
        private int _quantity;
        private decimal _discount = 0;
        private decimal _totalPrice;
        private decimal _unitPrice;
        /// <summary>
        /// While above zero, the percentage drives Discount: quantity and price changes recompute
        /// the discount from it instead of keeping a fixed amount.
        /// </summary>
        private double _discountPercentage = 0.0;

        public BelviTec.Views.ArticleItem? Article { get; set; }
        public string Designation => Article?.Title ?? string.Empty;
        /// <summary>
        /// Example: Quantity 3, UnitPrice 1500 and DiscountPercentage 10 give a subtotal of 4500,
        /// Discount 450 and TotalPrice 4050; changing Quantity to 4 then gives Discount 600 and
        /// TotalPrice 5400.
        /// </summary>
        public decimal UnitPrice
        {
            get => _unitPrice;
            set { _unitPrice = value; OnPropertyChanged(nameof(UnitPrice)); if (DiscountPercentage > 0) CalculateTotalFromPercentage(); else CalculateTotal(); }
        }
        public int Quantity
        {
            get => _quantity;
            set { _quantity = value; OnPropertyChanged(nameof(Quantity)); if (DiscountPercentage > 0) CalculateTotalFromPercentage(); else CalculateTotal(); }
        }
        public decimal Discount
        {
            get => _discount;
            // A directly set Discount is used as is, but DiscountPercentage is not changed, so
            // while it is above zero the next price or quantity change replaces the manual amount.
            set { _discount = value; OnPropertyChanged(nameof(Discount)); CalculateTotal(); }
        }

        public double DiscountPercentage
        {
            get => _discountPercentage;
            set
            {
                // Setting 0 still recalculates, which sets Discount to 0 and so also clears any
                // manual discount.
                _discountPercentage = value;
                OnPropertyChanged(nameof(DiscountPercentage));
                CalculateTotalFromPercentage();
            }
        }

        /// <summary>
        /// The public setter lets callers assign a total, which the next recalculation replaces; no
        /// lower bound is applied, so a discount above the subtotal yields a negative total.
        /// </summary>
        public decimal TotalPrice
        {
            get => _totalPrice;
            set { _totalPrice = value; OnPropertyChanged(nameof(TotalPrice)); }
        }

        public void CalculateTotal()
        {
            TotalPrice = (Quantity * UnitPrice) - Discount;
        }

        /// <summary>
        /// Does not set TotalPrice itself; the Discount setter calls CalculateTotal. The rate is
        /// computed in double and then cast, so 12.5 becomes 0.125 of the subtotal.
        /// </summary>
        public void CalculateTotalFromPercentage()
        {
            decimal total = Quantity * UnitPrice;
            Discount = total * (decimal)(DiscountPercentage / 100.0);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Setters pass the name with nameof; with no argument the calling member's name is used.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class PosOrder : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        /// <summary>
        /// Taken from the local clock at creation: an order created at 14:05:09 gets #140509, and
        /// orders created within the same second get the same number.
        /// </summary>
        public string OrderNumber { get; set; } = $"#{DateTime.Now:HHmmss}";
        public string DiningType { get; set; } = "Dine In";
        public string TableNumber { get; set; } = "Table 01";
    }

    /// <summary>
    /// Métriques de performance commerciale par produit (Top 10).
    /// </summary>
    public class ProductPerformance
    {
        public string Name { get; set; } = "";
        public string Ugs { get; set; } = "";
        public int QuantitySold { get; set; }
        public decimal TotalRevenue { get; set; }
        /// <summary>
        /// Percentage is the raw figure, while PercentageStr, RankStr and the colour strings hold
        /// text already formatted for display; nothing here keeps them in step.
        /// </summary>
        public double Percentage { get; set; }
        public string RankStr { get; set; } = "";
        /// <summary>
        /// Colours are held as hex strings or a named colour such as Transparent, not as brush
        /// objects.
        /// </summary>
        public string RankColor { get; set; } = "#64748B"; // Slate 500 default
        public string RankBgColor { get; set; } = "Transparent"; // Transparent default
        public string PercentageStr { get; set; } = "";
        public string ImagePath { get; set; } = ""; // Chemin de l'image d'illustration locale
        public string Icon { get; set; } = "\uE1D3"; // Default generic product icon
    }

    /// <summary>
    /// Métriques de performance commerciale par employé/vendeur.
    /// </summary>
    public class EmployeePerformance
    {
        public string Name { get; set; } = "";
        public int SalesCount { get; set; }
        public decimal TotalRevenue { get; set; }
        public double Percentage { get; set; }
        public string RankStr { get; set; } = "";
        public string RankColor { get; set; } = "#64748B"; // Slate 500 default
        public string PercentageStr { get; set; } = "";
        public string AvatarBg { get; set; } = "#4F46E5"; // Desaturated Indigo default
        public string Initials { get; set; } = "";
        public bool IsBest { get; set; }
        public string TotalRevenueStr { get; set; } = "";
    }

    /// <summary>
    /// Métriques de ventes agrégées par jour de la période active.
    /// </summary>
    public class DailyPerformance
    {
        public DateTime Date { get; set; }
        public decimal Revenue { get; set; }
        public decimal Profit { get; set; }
        public int TransactionCount { get; set; }
        /// <summary>
        /// Derived rather than stored: Revenue 1000 with Profit 300 gives Cost 700.
        /// </summary>
        public decimal Cost => Revenue - Profit;
    }

    /// <summary>
    /// Données graphiques (coordonnées Y et libellé textuel) d'un point de la courbe SVG.
    /// </summary>
    public class ChartPointData
    {
        public double HeightValue { get; set; }
        public string Label { get; set; } = "";
        public string ToolTipText { get; set; } = "";
    }

    public class SaleItem
    {
        /// <summary>
        /// The key is a GUID in its 32-hex-digit form without dashes.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// [Indexed] makes sqlite-net create an index on this column, so lines can be looked up by
        /// receipt without a full table scan.
        /// </summary>
        [Indexed]
        public string ReceiptId { get; set; } = string.Empty;

        public string ArticleUgs { get; set; } = string.Empty;
        public string Designation { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal Discount { get; set; }
        public double DiscountPercentage { get; set; }
        public decimal TotalPrice { get; set; }
    }

    /// <summary>
    /// Reçu commercial complet d'une transaction (Vente ou Avoir/Remboursement).
    /// </summary>
    public class SaleReceipt
    {
        [PrimaryKey]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string ReceiptNumber { get; set; } = string.Empty; // FAC-YYYYMMDD-XXXX (REG- when back-dated)
        /// <summary>
        /// Defaults to UTC, while PosOrder and User stamp local time.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.UtcNow;

        public decimal TotalAmount { get; set; }
        public decimal TotalDiscount { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal Reliquat { get; set; }
        public string PaymentMethod { get; set; } = "Espèces";
        public string CreatedByUserId { get; set; } = string.Empty;
        public string CreatedByUserName { get; set; } = string.Empty;
        public string CashierName => CreatedByUserName; // Alias pour compatibilité avec l'UI connectée en temps réel

        // --- CUSTOMER DETAILS ---
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;

        /// <summary>
        /// True when ReceiptNumber starts with MOB- in any letter case, such as mob-0012, or when
        /// CreatedByUserName contains Mobile in any case.
        /// </summary>
        public bool IsMobileSale => (!string.IsNullOrEmpty(ReceiptNumber) && ReceiptNumber.StartsWith("MOB-", StringComparison.OrdinalIgnoreCase)) ||
               (!string.IsNullOrEmpty(CreatedByUserName) && CreatedByUserName.Contains("Mobile", StringComparison.OrdinalIgnoreCase));

        // --- RETROACTIVE SALES ---
        public bool IsRetroactive { get; set; }
        public string RetroactiveReason { get; set; } = string.Empty;

        // --- PER-SALE STOCK ADJUSTMENT ---
        public bool DeductedFromStock { get; set; } = true;

        // --- CANCELLATION & LOGS ---
        public bool IsCancelled { get; set; }
        /// <summary>
        /// Both stay null until a cancellation fills them.
        /// </summary>
        public DateTime? CancelledAt { get; set; }
        public string? CancelledBy { get; set; }
        public bool IsCancellationSynced { get; set; } = true;
        public bool IsSyncedToCloud { get; set; }

        /// <summary>
        /// Not a column of the receipt table, so lines must be loaded separately or arrive through
        /// ItemsBlob.
        /// </summary>
        [Ignore]
        public List<SaleItem> Items { get; set; } = new List<SaleItem>();

        /// <summary>
        /// Proprieté de migration automatique pour lire l'ancien JSON BLOB et le mapper vers la nouvelle liste de lignes SQLite.
        /// </summary>
        public string ItemsBlob
        {
            // Always returns an empty string, so writing a receipt stores an empty ItemsBlob
            // column; only reading a row that still holds blob content fills Items, through the
            // setter.
            get => string.Empty;
            set
            {
                // Null, empty or whitespace leaves Items unchanged; malformed JSON makes
                // JsonSerializer throw, and a JSON null becomes an empty list.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    Items = JsonSerializer.Deserialize<List<SaleItem>>(value) ?? new List<SaleItem>();
                }
            }
        }
    }

    /// <summary>
    /// Pairs the receipt list with the last used receipt sequence number; being internal, it is
    /// visible only inside this assembly.
    /// </summary>
    internal class SalesDataFile
    {
        public int LastReceiptNumberSequence { get; set; }
        public List<SaleReceipt> Receipts { get; set; } = new List<SaleReceipt>();
    }

    /// <summary>
    /// Profil utilisateur connecté au système avec rôle et permissions d'accès.
    /// </summary>
    public class User
    {
        /// <summary>
        /// Uses the default GUID format with dashes, unlike the 32-digit form used by receipts and
        /// lines.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// [JsonIgnore] only keeps Password out of System.Text.Json output; without [Ignore] it is
        /// still a SQLite column.
        /// </summary>
        [JsonIgnore]
        public string Password { get; set; } = string.Empty;

        public string PinCode { get; set; } = string.Empty;
        public string Role { get; set; } = "VENDEUR"; // "SUPER ADMIN", "GÉRANT", "VENDEUR", "MAGASINIER"
        public string FullName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Starts at creation time, so a new user shows Aujourd'hui rather than Jamais until this
        /// is set to null.
        /// </summary>
        public DateTime? LastLoginAt { get; set; } = DateTime.Now;
        public bool CanSell { get; set; } = true;
        public bool CanAddSearchProducts { get; set; }
        public bool CanModifyProducts { get; set; }
        public bool IsAdmin { get; set; }

        // --- MVVM PROPERTIES ---
        [Ignore]
        public string DisplayEmail => string.IsNullOrEmpty(Email) ? UserName.ToLowerInvariant() + "@shop.example" : Email;

        /// <summary>
        /// This and the other [Ignore] properties are computed for display and not stored; an empty
        /// Phone gets a placeholder chosen by user name, with a fourth number for all other names.
        /// </summary>
        [Ignore]
        public string DisplayPhone
        {
            get
            {
                if (string.IsNullOrEmpty(Phone))
                {
                    return UserName switch
                    {
                        "suppra" => "+000 00 00 00 01",
                        "admin" => "+000 00 00 00 02",
                        "vendeur" => "+000 00 00 00 03",
                        _ => "+000 00 00 00 04"
                    };
                }
                return Phone;
            }
        }

        [Ignore]
        public string Initials
        {
            get
            {
                // Empty or whitespace FullName gives A; two or more words give the first letters
                // of the first two, so ab cd gives AC; one word gives its first two letters, so
                // alpha gives AL, or x gives X.
                if (string.IsNullOrWhiteSpace(FullName)) return "A";
                var parts = FullName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                    return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
                return parts[0].Length >= 2 ? parts[0].Substring(0, 2).ToUpperInvariant() : parts[0].ToUpperInvariant();
            }
        }

        /// <summary>
        /// This and the role switches below upper-case Role with the invariant culture, so gérant
        /// matches GÉRANT and unaccented GERANT is accepted too; Role must not be null, and unknown
        /// roles get the fallback value.
        /// </summary>
        [Ignore]
        public string AvatarBg
        {
            get => Role.ToUpperInvariant() switch
            {
                "SUPER ADMIN" => "#EEF2FF",
                "GÉRANT" or "GERANT" => "#F3E8FF",
                "VENDEUR" => "#ECFDF5",
                "MAGASINIER" => "#EFF6FF",
                _ => "#F1F5F9"
            };
        }

        [Ignore]
        public string AvatarFg
        {
            get => Role.ToUpperInvariant() switch
            {
                "SUPER ADMIN" => "#4F46E5",
                "GÉRANT" or "GERANT" => "#9333EA",
                "VENDEUR" => "#10B981",
                "MAGASINIER" => "#2563EB",
                _ => "#475569"
            };
        }

        [Ignore]
        public string RoleBadgeBg
        {
            get => Role.ToUpperInvariant() switch
            {
                "SUPER ADMIN" => "#FEE2E2",
                "GÉRANT" or "GERANT" => "#F3E8FF",
                "VENDEUR" => "#DCFCE7",
                "MAGASINIER" => "#DBEAFE",
                _ => "#F1F5F9"
            };
        }

        [Ignore]
        public string RoleBadgeFg
        {
            get => Role.ToUpperInvariant() switch
            {
                "SUPER ADMIN" => "#EF4444",
                "GÉRANT" or "GERANT" => "#9333EA",
                "VENDEUR" => "#16A34A",
                "MAGASINIER" => "#2563EB",
                _ => "#475569"
            };
        }

        [Ignore]
        public string StatusText => IsActive ? "Actif" : "Inactif";

        [Ignore]
        public string StatusDotColor => IsActive ? "#10B981" : "#F59E0B";

        [Ignore]
        public string StatusTextColor => IsActive ? "#047857" : "#D97706";

        [Ignore]
        public string LastActivityDateDisplay
        {
            get
            {
                if (LastLoginAt == null) return "Jamais";
                var d = LastLoginAt.Value.Date;
                // Compares calendar dates only, so a login late yesterday reads Hier just after
                // midnight; 6 days gives Il y a 6 jours, 20 days gives 20 / 7 = 2 and Il y a 2
                // sem., and 30 or more shows the date.
                var dayDiff = (DateTime.Now.Date - d).Days;

                if (dayDiff == 0) return "Aujourd'hui";
                if (dayDiff == 1) return "Hier";
                if (dayDiff < 7) return $"Il y a {dayDiff} jours";
                if (dayDiff < 30) return $"Il y a {dayDiff / 7} sem.";

                return LastLoginAt.Value.ToString("dd/MM/yyyy");
            }
        }

        [Ignore]
        public string LastActivityTimeDisplay => LastLoginAt == null ? "--:--" : LastLoginAt.Value.ToString("HH:mm");

        [Ignore]
        public string AccessCardBg
        {
            get => Role.ToUpperInvariant() switch
            {
                "SUPER ADMIN" => "#EEF2FF",   // Desaturated Indigo Blue (Indigo 50) replacing pink
                "GÉRANT" or "GERANT" => "#EFF6FF", // Calm Blue harmonious with Tech & Command Center palette
                "VENDEUR" => "#ECFDF5",   // Light Sage Green (Saxon Elite Teal 50)
                "MAGASINIER" => "#FFFBEB", // Soft Amber Cream (Amber 50)
                _ => "#F8FAFC"            // Default professional off-white Slate 50
            };
        }

        [Ignore]
        public string AccessCardBorder
        {
            get => Role.ToUpperInvariant() switch
            {
                "SUPER ADMIN" => "#E0E7FF",   // Subtle Indigo Slate border
                "GÉRANT" or "GERANT" => "#DBEAFE", // Subtle Blue border
                "VENDEUR" => "#A7F3D0",   // Subtle Teal border
                "MAGASINIER" => "#FDE68A", // Subtle Amber border
                _ => "#E2E8F0"            // Default Slate border
            };
        }

        [Ignore]
        public string AccessCardFg
        {
            get => Role.ToUpperInvariant() switch
            {
                "SUPER ADMIN" => "#4F46E5",   // Deep Indigo
                "GÉRANT" or "GERANT" => "#2563EB", // Deep Tech Blue
                "VENDEUR" => "#10B981",   // Medium Teal
                "MAGASINIER" => "#D97706", // Warm Orange-Amber
                _ => "#475569"            // Professional Slate
            };
        }

        [Ignore]
        public string AccessTitle => Role.ToUpperInvariant() switch
        {
            "SUPER ADMIN" => "Accès complet",
            "GÉRANT" or "GERANT" => "Gestion",
            "VENDEUR" => "Vente",
            "MAGASINIER" => "Stock",
            _ => "Standard"
        };

        /// <summary>
        /// The module counts are fixed text, not computed from any permission data.
        /// </summary>
        [Ignore]
        public string AccessSubtitle => Role.ToUpperInvariant() switch
        {
            "SUPER ADMIN" => "Tous les modules",
            "GÉRANT" or "GERANT" => "8 modules",
            "VENDEUR" => "5 modules",
            "MAGASINIER" => "4 modules",
            _ => "2 modules"
        };

        /// <summary>
        /// Path geometry strings chosen by role; MAGASINIER has no case of its own, so it shares
        /// the last icon with unknown roles.
        /// </summary>
        [Ignore]
        public string AccessIconPath => Role.ToUpperInvariant() switch
        {
            "SUPER ADMIN" => "M12,17A2,2 0 0,0 14,15C14,13.89 13.1,13 12,13A2,2 0 0,0 10,15A2,2 0 0,0 12,17M18,8A2,2 0 0,1 20,10V20A2,2 0 0,1 18,22H6A2,2 0 0,1 4,20V10C4,8.89 4.89,8 6,8H7V6A5,5 0 0,1 12,1A5,5 0 0,1 17,6V8H18M12,3A3,3 0 0,0 9,6V8H15V6A3,3 0 0,0 12,3Z", // Lock / Key
            "GÉRANT" or "GERANT" => "M19,20H4C2.89,20 2,19.1 2,18V6C2,4.89 2.89,4 4,4H10L12,6H19A2,2 0 0,1 21,8H21L4,8V18L6.14,10H23.21L20.93,18.5C20.7,19.37 19.92,20 19,20Z", // Folder Gestion
            "VENDEUR" => "M17,18C15.89,18 15,18.89 15,20A2,2 0 0,0 17,22A2,2 0 0,0 19,20C19,18.89 18.1,18 17,18M1,2V4H3L6.6,11.59L5.24,14.04C5.09,14.32 5,14.65 5,15A2,2 0 0,0 7,17H19V15H7.42A0.25,0.25 0 0,1 7.17,14.75C7.17,14.7 7.18,14.66 7.2,14.63L8.1,13H15.55C16.3,13 16.96,12.58 17.3,11.97L20.88,5.5C20.96,5.34 21,5.17 21,5A1,1 0 0,0 20,4H5.21L4.27,2M7,18C5.89,18 5,18.89 5,20A2,2 0 0,0 7,22A2,2 0 0,0 9,20C9,18.89 8.1,18 7,18Z", // Cart POS
            _ => "M21,16.5C21,16.88 20.79,17.21 20.47,17.38L12.57,21.82C12.41,21.94 12.21,22 12,22C11.79,22 11.59,21.94 11.43,21.82L3.53,17.38C3.21,17.21 3,16.88 3,16.5V7.5C3,7.12 3.21,6.79 3.53,6.62L11.43,2.18C11.59,2.06 11.79,2 12,2C12.21,2 12.41,2.06 12.57,2.18L20.47,6.62C20.79,6.79 21,7.12 21,7.5V16.5Z" // Box
        };

        /// <summary>
        /// Contains, unlike the exact-match switches, accepts any role text that includes SUPER
        /// ADMIN; one fixed user name also counts whatever its Role.
        /// </summary>
        [Ignore]
        public bool IsSuperAdmin => Role.ToUpperInvariant().Contains("SUPER ADMIN") || UserName == "suppra";
    }
}
