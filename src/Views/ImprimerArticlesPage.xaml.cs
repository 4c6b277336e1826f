/*
 * Wraps each stored article in a BarcodePrintItem and subscribes to its changes, so the selection
 * summary is recounted on every checkbox or copy edit. Choosing a template in the combo writes it
 * to BarcodeSession.CurrentTemplate, which the design page and the PDF export both read. The
 * export keeps only checked rows with at least one copy, writes them to a file the user picks,
 * then prints that file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BelviTec.Helpers;
using BelviTec.Models;
using BelviTec.Reports;

namespace BelviTec.Views
{
    /// <summary>
    /// Label printing: lists the articles with a selection box and a copy count, shows the current
    /// label template, lets a saved template be chosen, and writes the label sheet PDF for the
    /// selected rows, printed on the label printer from the settings or opened when none is set.
    /// </summary>
    public partial class ImprimerArticlesPage : UserControl
    {
        /// <summary>
        /// Keeps the wrappers so their PropertyChanged handlers can be removed again in
        /// LoadArticles.
        /// </summary>
        private readonly List<BarcodePrintItem> _items = new();

        public ImprimerArticlesPage()
        {
            InitializeComponent();
            // ItemsSource is set first so that the current template can be found among the saved
            // ones; if it is not in that list, the combo stays empty.
            ComboModeles.ItemsSource = BarcodeSession.SavedTemplates;
            ComboModeles.SelectedItem = BarcodeSession.CurrentTemplate;
            ShowTemplate();
            LoadArticles();
        }

        private void ShowTemplate()
        {
            var t = BarcodeSession.CurrentTemplate;
            var inv = CultureInfo.InvariantCulture;
            TxtModeleNom.Text = $"Modèle : {t.Name}";
            TxtModeleTaille.Text = string.Format(inv,
                "Étiquette {0:0.#} x {1:0.#} mm • {2} col. x {3} lig. • Page {4:0.#} x {5:0.#} mm",
                t.LabelWidth, t.LabelHeight, t.Columns, t.Rows, t.PageWidth, t.PageHeight);
        }

        private void ComboModeles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection does nothing, so the current template is kept.
            if (ComboModeles.SelectedItem is BarcodeTemplate template)
            {
                BarcodeSession.CurrentTemplate = template;
                ShowTemplate();
            }
        }

        private void LoadArticles()
        {
            // Old wrappers are unhooked before the list is cleared, so they stop driving the
            // summary text.
            foreach (var item in _items) item.PropertyChanged -= Item_PropertyChanged;
            _items.Clear();

            foreach (var article in InventoryRepository.Instance.GetArticles())
            {
                var item = new BarcodePrintItem(article);
                item.PropertyChanged += Item_PropertyChanged;
                _items.Add(item);
            }

            ArticlesGrid.ItemsSource = _items;
            UpdateSelectionText();
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e) => UpdateSelectionText();

        private void UpdateSelectionText()
        {
            var selected = _items.Where(i => i.IsSelected).ToList();
            // Negative copy counts add nothing: two checked rows with 3 and -1 copies read "2
            // article(s) sélectionné(s) • 3 étiquette(s)".
            int labels = selected.Sum(i => Math.Max(0, i.Copies));
            TxtSelection.Text = $"{selected.Count} article(s) sélectionné(s) • {labels} étiquette(s)";
        }

        private void BtnConfigurer_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mw)
            {
                mw.NavigateToConfigCodeBarres();
            }
        }

        private void BtnGenererPdf_Click(object sender, RoutedEventArgs e)
        {
            // GenerateBarcodesPdf writes no file at all when there is nothing to print, so an
            // empty selection is stopped here.
            var selected = _items.Where(i => i.IsSelected && i.Copies > 0).ToList();
            if (selected.Count == 0)
            {
                ModernNotificationWindow.Show("Cochez au moins un article avec au moins une copie.", "Étiquetage", NotificationType.Warning);
                return;
            }

            try
            {
                // The suggested name uses local time, such as Etiquettes_yyyyMMdd_HHmm.pdf.
                var dialog = new SaveFileDialog
                {
                    Filter = "Fichier PDF (*.pdf)|*.pdf",
                    FileName = $"Etiquettes_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
                };

                if (dialog.ShowDialog() == true)
                {
                    // The PDF is written and the success message is shown before printing, so a
                    // printing error still reaches the catch below even though the file exists.
                    ReportService.GenerateBarcodesPdf(dialog.FileName, BarcodeSession.CurrentTemplate, selected);
                    ModernNotificationWindow.Show("Planche d'étiquettes générée avec succès !", "Export terminé", NotificationType.Success);
                    PrintHelper.PrintPdf(dialog.FileName, SettingsService.Current.LabelPrinterName);
                }
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show("Échec de la génération des étiquettes : " + ex.Message, "Erreur", NotificationType.Error);
            }
        }
    }
}
