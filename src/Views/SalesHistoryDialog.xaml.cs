/*
 * A WPF window that lists recent sales from the shared sales repository, filters them by
 * receipt-number text and by creating agent, and lets an administrator or manager cancel a sale.
 * LoadSales caches up to 300 recent sales in _allSales and rebuilds the agent combo box.
 * ApplyFilters then derives the grid, the count and the total from that cache. Every path that
 * changes data (repository events, cloud refresh, cancellation) ends in LoadSales. The constructor
 * subscribes to the repository's recorded and cancelled events, and closing the window
 * unsubscribes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelviTec.Models;

namespace BelviTec.Views
{
    public partial class SalesHistoryDialog : Window
    {
        /// <summary>
        /// Unfiltered snapshot from the last LoadSales; ApplyFilters only reads it, so filtering
        /// never queries the repository.
        /// </summary>
        private List<SaleReceipt> _allSales = new();

        public SalesHistoryDialog()
        {
            InitializeComponent();
            LoadSales();

            // Auto-refresh on sales events
            SalesRepository.Instance.SaleRecorded += OnSaleEvent;
            SalesRepository.Instance.SaleCancelled += OnSaleEvent;
            // The singleton repository holds references to these handlers, so without this the
            // closed window would stay reachable and keep reloading on every sale event.
            this.Closed += (s, e) =>
            {
                SalesRepository.Instance.SaleRecorded -= OnSaleEvent;
                SalesRepository.Instance.SaleCancelled -= OnSaleEvent;
            };
        }

        private void OnSaleEvent(object? sender, SaleReceipt e)
        {
            // LoadSales touches controls, so it is marshalled to the window's dispatcher; Invoke
            // blocks the thread that raised the event until the reload finishes.
            Dispatcher.Invoke(() => LoadSales());
        }

        private async void btnRefreshSales_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button while the two pulls run keeps a second click from starting
            // overlapping syncs; the finally block re-enables it even on failure.
            if (btnRefreshSales != null) btnRefreshSales.IsEnabled = false;
            try
            {
                // Pull remote inventory first, then remote sales
                await Networking.CloudSyncService.Instance.PullRemoteInventoryAsync();
                
                // LoadSales reads only the local repository, so it must run after both pulls to
                // show what they brought in.
                await Networking.CloudSyncService.Instance.PullRemoteSalesAsync();
                LoadSales();
                ModernNotificationWindow.Show("Historique des ventes actualisé.", "Synchronisation", NotificationType.Success);
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show("Erreur lors de l'actualisation : " + ex.Message, "Erreur", NotificationType.Error);
            }
            finally
            {
                if (btnRefreshSales != null) btnRefreshSales.IsEnabled = true;
            }
        }

        private void LoadSales()
        {
            try
            {
                _allSales = SalesRepository.Instance.GetRecentSales(300).ToList();

                // Items.Clear below drops the selection, so the current agent is saved here and
                // restored afterwards.
                var selectedAgent = cmbAgentFilter.SelectedItem as string;
                var agents = _allSales
                    .Select(s => s.CreatedByUserName)
                    .Where(u => !string.IsNullOrEmpty(u))
                    .Distinct()
                    .OrderBy(u => u)
                    .ToList();

                cmbAgentFilter.Items.Clear();
                cmbAgentFilter.Items.Add("Tous les agents");
                foreach (var a in agents)
                {
                    cmbAgentFilter.Items.Add(a);
                }

                // For example, if the selected agent no longer appears among the 300 loaded sales,
                // the filter falls back to index 0, the all-agents entry.
                if (!string.IsNullOrEmpty(selectedAgent) && cmbAgentFilter.Items.Contains(selectedAgent))
                {
                    cmbAgentFilter.SelectedItem = selectedAgent;
                }
                else
                {
                    cmbAgentFilter.SelectedIndex = 0;
                }

                ApplyFilters();
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show("Erreur lors du chargement des ventes : " + ex.Message, "Erreur", NotificationType.Error);
            }
        }

        private void FilterChanged(object sender, EventArgs e)
        {
            ApplyFilters();
        }

        private void ApplyFilters()
        {
            // Both sides are lowercased, so matching ignores case; empty text matches every sale.
            string searchStr = txtSearchFacture.Text?.ToLower() ?? "";
            // This string must equal the first combo item added in LoadSales to mean no agent
            // filter.
            string selectedAgent = cmbAgentFilter.SelectedItem as string ?? "Tous les agents";

            var filtered = _allSales.Where(s =>
                (string.IsNullOrEmpty(searchStr) || s.ReceiptNumber.ToLower().Contains(searchStr)) &&
                (selectedAgent == "Tous les agents" || s.CreatedByUserName == selectedAgent)
            ).ToList();

            dgSales.ItemsSource = filtered;
            txtResultCount.Text = $"{filtered.Count} vente(s) affichée(s)";

            // Cancelled sales stay listed and counted but are left out of the total: sales of
            // 5000, 2000 (cancelled) and 1000 give 3 rows and 6000.
            decimal total = filtered.Where(s => !s.IsCancelled).Sum(s => s.TotalAmount);
            txtTotalValue.Text = $"{total:N0} Fcfa";
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnCancelSale_Click(object sender, RoutedEventArgs e)
        {
            if (!Licensing.LicensingService.Instance.IsWriteAllowed)
            {
                ModernNotificationWindow.Show("L'application est en LECTURE SEULE. L'annulation de vente est désactivée.", "Lecture Seule", NotificationType.Warning);
                return;
            }

            // Accented and unaccented spellings of the manager role are accepted in any case; when
            // no current user is set, this check is skipped.
            if (MainWindow.CurrentUser != null && 
                !MainWindow.CurrentUser.IsAdmin && 
                !string.Equals(MainWindow.CurrentUser.Role, "Gérant", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(MainWindow.CurrentUser.Role, "Gerant", StringComparison.OrdinalIgnoreCase))
            {
                ModernNotificationWindow.Show("Seul un Administrateur ou un Gérant peut annuler une vente.", "Accès Refusé", NotificationType.Warning);
                return;
            }

            // The clicked button sits in a grid row, so its DataContext is that row's sale.
            if (sender is Button btn && btn.DataContext is SaleReceipt sale)
            {
                if (!ModernNotificationWindow.ShowConfirm("Voulez-vous vraiment annuler la vente " + sale.ReceiptNumber + " ?\nCette action est irréversible et réintègrera les produits en stock.", "Confirmation d'annulation"))
                {
                    return;
                }

                string cancelledBy = MainWindow.CurrentUser?.FullName ?? "Admin";
                // restoreStock puts the sold products back into inventory; failure comes back in
                // result rather than as an exception.
                var result = SalesRepository.Instance.CancelSale(sale.Id, cancelledBy, restoreStock: true);
                if (result.Success)
                {
                    ModernNotificationWindow.Show("La vente a été annulée avec succès.", "Succès", NotificationType.Success);
                    // Reloading refreshes the row's cancelled state and removes its amount from
                    // the total.
                    LoadSales();
                }
                else
                {
                    ModernNotificationWindow.Show("Erreur : " + result.ErrorMessage, "Erreur", NotificationType.Error);
                }
            }
        }
    }
}
