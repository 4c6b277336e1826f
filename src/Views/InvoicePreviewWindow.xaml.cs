using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using QuestPDF.Fluent;
using BelviTec.Helpers;
using BelviTec.Models;
using BelviTec.Reports;

namespace BelviTec.Views
{
    /// <summary>
    /// Shows an invoice exactly as ReportService.CreateInvoiceDocument lays it out, one image per
    /// page, and lets the user print it, save it as PDF or close the window.
    /// </summary>
    public partial class InvoicePreviewWindow : Window
    {
        // Pages are rasterised at this resolution and displayed at 96 DPI scale, so they appear at
        // their real size while staying sharp on high-DPI screens.
        private const int PreviewDpi = 192;

        private readonly SaleReceipt _receipt;
        private readonly QuestPDF.Infrastructure.IDocument _document;

        public InvoicePreviewWindow(SaleReceipt receipt)
        {
            InitializeComponent();
            _receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));

            // Building the document only stores its layout; rendering happens in LoadPages.
            _document = ReportService.CreateInvoiceDocument(_receipt, SettingsService.Current);

            TxtTitle.Text = $"Facture {_receipt.ReceiptNumber}";

            LoadPages();
        }

        private void LoadPages()
        {
            PagesPanel.Children.Clear();
            try
            {
                var settings = new QuestPDF.Infrastructure.ImageGenerationSettings { RasterDpi = PreviewDpi };
                foreach (var bytes in _document.GenerateImages(settings))
                {
                    var bmp = new BitmapImage();
                    using (var ms = new MemoryStream(bytes))
                    {
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                    }
                    bmp.Freeze();

                    var image = new Image
                    {
                        Source = bmp,
                        Stretch = Stretch.Uniform,
                        Width = bmp.PixelWidth * 96.0 / PreviewDpi,
                        Height = bmp.PixelHeight * 96.0 / PreviewDpi
                    };
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

                    PagesPanel.Children.Add(new Border
                    {
                        Background = Brushes.White,
                        BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                        BorderThickness = new Thickness(1),
                        Margin = new Thickness(0, 0, 0, 12),
                        Child = image
                    });
                }
            }
            catch (Exception ex)
            {
                // A rendering failure leaves the window usable; the message replaces the pages.
                PagesPanel.Children.Clear();
                PagesPanel.Children.Add(new TextBlock
                {
                    Text = $"Impossible d'afficher l'aperçu de la facture : {ex.Message}",
                    Foreground = Brushes.Firebrick,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 500
                });
            }
        }

        private void BtnImprimer_Click(object sender, RoutedEventArgs e)
        {
            // Same sequence as the reprint buttons elsewhere: direct ticket printing first, then a
            // PDF in the export folder sent to the same printer when direct printing fails.
            try
            {
                PrintHelper.PrintReceiptOrPdf(_receipt);
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show($"Erreur d'impression : {ex.Message}", "Erreur", NotificationType.Error);
            }
        }

        private void BtnEnregistrerPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "Fichier PDF (*.pdf)|*.pdf",
                    FileName = PrintHelper.GenerateInvoiceFileName(_receipt, SettingsService.Current) + ".pdf"
                };

                if (dialog.ShowDialog(this) == true)
                {
                    _document.GeneratePdf(dialog.FileName);
                    ModernNotificationWindow.Show("Facture enregistrée avec succès !", "Export terminé", NotificationType.Success);
                }
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show("Échec de l'enregistrement : " + ex.Message, "Erreur", NotificationType.Error);
            }
        }

        private void BtnFermer_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
