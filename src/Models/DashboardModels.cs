using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using SQLite;

namespace BelviTec.Models
{
    /// <summary>
    /// Métriques globales du tableau de bord, extensibles pour les ventes POS futures.
    /// </summary>
    public class DashboardMetrics
    {
        public decimal TotalStockValue { get; set; }
        public decimal TotalSalesRevenue { get; set; }
        /// <summary>
        /// Cumulative revenue of the selected period, unlike TotalMonthlySales which covers only
        /// the current month.
        /// </summary>
        public decimal PeriodicSalesRevenue { get; set; } // Chiffre cumulé de la période (Semaine, Mois, etc.)
        public int TotalArticlesCount { get; set; }
        public int TotalPhysicalItems { get; set; }
        public int LowStockAlertsCount { get; set; }
        public decimal TotalMonthlySales { get; set; } // Chiffre du mois actuel (ex: HUIT millions)
    }

    /// <summary>
    /// Répartition de la valeur du stock par catégorie pour les graphiques circulaires.
    /// </summary>
    public class CategoryStockStat
    {
        public string CategoryName { get; set; } = string.Empty;
        public decimal TotalValue { get; set; }
        /// <summary>
        /// Share of total stock value for this category, used by the pie chart.
        /// </summary>
        public double Percentage { get; set; }
    }

    /// <summary>
    /// Slot de données temporelles agrégées (jour ou heure) pour le graphique de ventes avec Tooltip.
    /// </summary>
    public class ChartSlot
    {
        public string Label { get; set; } = string.Empty;
        public int TransactionCount { get; set; }
        /// <summary>
        /// Kept as double for charting, while other revenue figures in the models are decimal.
        /// </summary>
        public double Revenue { get; set; }
    }
}
