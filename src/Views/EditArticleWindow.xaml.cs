/*
 * Modal dialog that edits an article: the constructor fills the category and unit lists from the
 * shared repository and copies the article's fields into the inputs. Save checks the inputs and
 * closes with DialogResult true, after which the caller reads GetUpdateInput, which parses the
 * same price texts again. Cancel closes with false.
 */
using System;
using System.Windows;
using BelviTec.Helpers;

namespace BelviTec.Views;

public partial class EditArticleWindow : Window
{
    public EditArticleWindow(ArticleItem article)
    {
        InitializeComponent();
        
        CategoryComboBox.ItemsSource = InventoryRepository.Instance.GetCategories();
        UnitComboBox.ItemsSource = InventoryRepository.Instance.GetUnits();

        TxtUgs.Text = article.Ugs;
        TxtNom.Text = article.Title;
        // The selection only takes if this value equals an item from GetCategories; otherwise
        // nothing is selected and Save asks for a category.
        CategoryComboBox.SelectedItem = article.Categories;
        UnitComboBox.SelectedItem = article.Unit;
        TxtPrixAchat.Text = article.PurchasePrice;
        TxtPrixVente.Text = article.SalePrice;
        TxtQte.Text = article.Quantity;
    }

    public UpdateArticleInput GetUpdateInput()
    {
        // Commas become dots, so "12,50" parses as 12.50 under the invariant culture. Thousand
        // separators are not accepted: "1,234.50" becomes "1.234.50" and fails. A failed parse
        // leaves the price at 0.
        decimal.TryParse(TxtPrixAchat.Text.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture,
            out var purchasePrice);
        decimal.TryParse(TxtPrixVente.Text.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture,
            out var salePrice);

        return new UpdateArticleInput
        {
            Ugs = TxtUgs.Text.Trim(),
            Name = TxtNom.Text.Trim(),
            Category = CategoryComboBox.SelectedItem?.ToString() ?? string.Empty,
            Unit = UnitComboBox.SelectedItem?.ToString() ?? string.Empty,
            PurchasePrice = purchasePrice,
            SalePrice = salePrice
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order and stop at the first failure, so only one warning shows at a
        // time.
        if (string.IsNullOrWhiteSpace(TxtNom.Text) || CategoryComboBox.SelectedItem == null || UnitComboBox.SelectedItem == null)
        {
            ModernMessageBoxHelper.Show(this, "Veuillez remplir tous les champs obligatoires.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // This uses the same parse rules as GetUpdateInput, so a price that passes here is not
        // read as 0 there. A leading sign is allowed, so negative prices pass.
        if (!decimal.TryParse(TxtPrixAchat.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out _))
        {
            ModernMessageBoxHelper.Show(this, "Le prix d'achat est invalide.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!decimal.TryParse(TxtPrixVente.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out _))
        {
            ModernMessageBoxHelper.Show(this, "Le prix de vente est invalide.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }
}
