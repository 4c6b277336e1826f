/*
 * Dialog for one stock movement on an article, with the kind set by the type string: "Restockage"
 * adds stock, "Perte" removes it and "Correction" sets an absolute count. Labels and colours
 * follow the kind, and each edit of the delta box refreshes a preview of the resulting stock. Save
 * refuses to write under three license statuses and validates the integer. It then asks the
 * inventory repository either to set the quantity or to adjust it by a signed delta, and sets
 * IsSaved only when the repository reports success.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace BelviTec.Views
{
    public partial class StockAdjustmentWindow : Window
    {
        private readonly ArticleItem _article;
        /// <summary>
        /// Any other type string keeps the default texts, previews the current stock unchanged, and
        /// is saved as "Ajustement" by the positive amount entered.
        /// </summary>
        private readonly string _type;

        public bool IsSaved { get; private set; } = false;

        public StockAdjustmentWindow(ArticleItem article, string type)
        {
            InitializeComponent();
            _article = article;
            _type = type;

            TxtArticleName.Text = article.Title;
            TxtArticleUgs.Text = $"UGS: {article.Ugs}";
            // Quantity is a string here, and the preview parses it, so a non-integer quantity
            // keeps the preview equal to the current value.
            TxtCurrentStock.Text = article.Quantity;
            TxtNewStock.Text = article.Quantity; // Valeur par défaut

            ConfigureType();

            TxtDelta.TextChanged += TxtDelta_TextChanged;
        }

        private void ConfigureType()
        {
            switch (_type)
            {
                case "Restockage":
                    TxtTitle.Text = "Nouveau Restockage";
                    TxtSubtitle.Text = "Ajoutez du stock suite à un arrivage.";
                    LblDelta.Text = "Quantité à ajouter";
                    BtnSave.Background = new SolidColorBrush(Color.FromRgb(0, 191, 99));
                    TxtNewStock.Foreground = BtnSave.Background;
                    break;
                case "Perte":
                    TxtTitle.Text = "Déclarer une Perte / Avarie";
                    TxtSubtitle.Text = "Retirez du stock (perte, vol, casse).";
                    LblDelta.Text = "Quantité à retirer";
                    BtnSave.Background = new SolidColorBrush(Color.FromRgb(255, 75, 85));
                    TxtNewStock.Foreground = BtnSave.Background;
                    break;
                case "Correction":
                    TxtTitle.Text = "Correction d'Inventaire";
                    TxtSubtitle.Text = "Ajustez le stock après inventaire physique.";
                    LblDelta.Text = "Nouvelle quantité réelle";
                    BtnSave.Background = new SolidColorBrush(Color.FromRgb(33, 150, 243));
                    TxtNewStock.Foreground = BtnSave.Background;
                    break;
            }
        }

        private void TxtDelta_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Example with current "10" and delta "3": Restockage gives 13, Perte 7, Correction 3.
            // Unparsable input, including an empty box, shows the current stock. The preview does
            // not apply the sign checks that Save enforces.
            if (int.TryParse(TxtCurrentStock.Text, out int current) &&
                int.TryParse(TxtDelta.Text, out int delta))
            {
                int newStock = _type switch
                {
                    "Restockage" => current + delta,
                    "Perte" => current - delta,
                    "Correction" => delta,
                    _ => current
                };
                TxtNewStock.Text = newStock.ToString();
            }
            else
            {
                TxtNewStock.Text = TxtCurrentStock.Text;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var status = BelviTec.Licensing.LicensingService.Instance.Status;
            // These statuses mean read-only mode, and the check comes before validation so nothing
            // is written.
            if (status == BelviTec.Licensing.LicenseStatus.Expired ||
                status == BelviTec.Licensing.LicenseStatus.FraudDetected ||
                status == BelviTec.Licensing.LicenseStatus.RegressionAttempt)
            {
                ModernNotificationWindow.Show("L'application est en LECTURE SEULE. Les ajustements de stock sont désactivés.", "Lecture Seule", NotificationType.Warning);
                return;
            }

            if (!int.TryParse(TxtDelta.Text.Trim(), out int inputValue))
            {
                ModernNotificationWindow.Show("Veuillez saisir une quantité entière valide.", "Validation", NotificationType.Warning);
                return;
            }

            // A correction takes the entered number as the new absolute quantity, so zero is
            // accepted and only negatives are rejected, whereas the other kinds need a strictly
            // positive amount.
            if (_type == "Correction")
            {
                if (inputValue < 0)
                {
                    ModernNotificationWindow.Show("Le stock réel ne peut pas être négatif.", "Validation", NotificationType.Warning);
                    return;
                }

                var correctionResult = InventoryRepository.Instance.SetArticleQuantity(_article.Ugs, inputValue, "Correction", TxtReason.Text);
                if (correctionResult.Success)
                {
                    IsSaved = true;
                    Close();
                }
                else
                {
                    ModernNotificationWindow.Show(correctionResult.ErrorMessage, "Erreur", NotificationType.Error);
                }
                return;
            }

            if (inputValue <= 0)
            {
                ModernNotificationWindow.Show("Veuillez saisir une quantité strictement positive (> 0).", "Validation", NotificationType.Warning);
                return;
            }

            // Losses are negated so the repository receives a signed change: entering 4 for Perte
            // sends -4.
            int finalDelta = _type == "Perte" ? -inputValue : inputValue;
            string type = _type switch
            {
                "Restockage" => "Restockage",
                "Perte" => "Perte",
                _ => "Ajustement"
            };

            var result = InventoryRepository.Instance.AdjustArticleQuantity(_article.Ugs, finalDelta, type, TxtReason.Text, true);
            if (result.Success)
            {
                IsSaved = true;
                Close();
            }
            else
            {
                ModernNotificationWindow.Show(result.ErrorMessage, "Erreur", NotificationType.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Save closes without setting DialogResult, so ShowDialog then returns false even
            // after a save, and callers must check IsSaved instead.
            DialogResult = false;
            Close();
        }
    }
}
