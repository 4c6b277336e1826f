/*
 * Add/edit dialog for one inventory article: it fills the category and unit combo boxes from
 * InventoryRepository.Instance, then either proposes a fresh 13-digit UGS (new article) or copies
 * an existing ArticleItem into the fields (edit mode). The image picker and drag-and-drop both
 * route a file through ImageProcessingHelper.SmartCropProductImage and then ShowImagePreview,
 * storing the resulting path in _selectedImagePath. On save, the form is validated in a fixed
 * order and sent to either UpdateArticle or AddArticle depending on whether _editingArticle is
 * set. IsSaved becomes true only when the repository call reports success.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace BelviTec.Views
{
    public partial class AddProductWindow : Window
    {
        /// <summary>
        /// Path of the image that will be saved with the article; null means no image, and the save
        /// turns null into an empty string.
        /// </summary>
        private string? _selectedImagePath;
        /// <summary>
        /// Non-null only when the window was opened by the edit constructor; btnSave_Click uses it
        /// to choose between update and add.
        /// </summary>
        private ArticleItem? _editingArticle;

        /// <summary>
        /// Set to true only just before a successful save closes the window; cancelling or closing
        /// the window any other way leaves it false.
        /// </summary>
        public bool IsSaved { get; private set; }

        public AddProductWindow()
        {
            InitializeComponent();
            LoadFormData();
            // Pré-remplit un code aléatoire de 13 chiffres (modifiable avant enregistrement)
            txtUgs.Text = GenerateUgs();
        }

        /// <summary>
        /// LoadFormData runs first and selects index 0 in each combo box, so the article's own
        /// category and unit below then replace those defaults.
        /// </summary>
        public AddProductWindow(ArticleItem article)
        {
            InitializeComponent();
            LoadFormData();

            _editingArticle = article;
            txtWindowTitle.Text = "Modifier le produit";
            
            txtUgs.Text = article.Ugs;
            txtUgs.IsEnabled = false; // UGS is immutable for existing products
            txtTitle.Text = article.Title;
            txtPurchasePrice.Text = article.PurchasePrice;
            txtPrice.Text = article.SalePrice;
            txtQuantity.Text = article.Quantity;
            
            cmbCategory.SelectedItem = article.Categories;
            cmbUnit.SelectedItem = article.Unit;
            
            // The image is restored only when the stored file still exists; otherwise
            // _selectedImagePath stays null and the placeholder stays visible.
            if (!string.IsNullOrEmpty(article.ImagePath) && File.Exists(article.ImagePath))
            {
                _selectedImagePath = article.ImagePath;
                ShowImagePreview(_selectedImagePath);
            }
        }

        private void LoadFormData()
        {
            RefreshCategories();
            RefreshUnits();
        }

        /// <summary>
        /// Binds the combo box to the repository list again and selects the first entry only when
        /// there are items and nothing is selected.
        /// </summary>
        private void RefreshCategories()
        {
            var categories = InventoryRepository.Instance.GetCategories();
            cmbCategory.ItemsSource = categories;
            if (cmbCategory.Items.Count > 0 && cmbCategory.SelectedIndex == -1)
                cmbCategory.SelectedIndex = 0;
        }

        private void RefreshUnits()
        {
            var units = InventoryRepository.Instance.GetUnits();
            cmbUnit.ItemsSource = units;
            if (cmbUnit.Items.Count > 0 && cmbUnit.SelectedIndex == -1)
                cmbUnit.SelectedIndex = 0;
        }

        private void AddCategory_Click(object sender, RoutedEventArgs e)
        {
            var input = new SimpleInputWindow("Nouvelle catégorie", "");
            input.Owner = this;
            if (input.ShowDialog() == true)
            {
                // The typed text goes to the repository unchanged, then the list is reloaded
                // before selecting it, so the new entry is present among the items.
                InventoryRepository.Instance.AddCategory(input.InputText);
                RefreshCategories();
                cmbCategory.SelectedItem = input.InputText;
            }
        }

        private void RemoveCategory_Click(object sender, RoutedEventArgs e)
        {
            // The type pattern also rejects a null selection, which happens when the list is
            // empty.
            if (cmbCategory.SelectedItem is not string cat)
            {
                ModernNotificationWindow.Show("Veuillez sélectionner une catégorie à supprimer.", "Information", NotificationType.Info);
                return;
            }

            var result = Helpers.ModernMessageBoxHelper.Show($"Voulez-vous vraiment supprimer la catégorie '{cat}' ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // After deletion the refresh binds the list again; if nothing is left selected,
                // the first remaining category is chosen.
                InventoryRepository.Instance.DeleteCategory(cat);
                RefreshCategories();
            }
        }

        private void AddUnit_Click(object sender, RoutedEventArgs e)
        {
            var input = new SimpleInputWindow("Nouvelle unité", "");
            input.Owner = this;
            if (input.ShowDialog() == true)
            {
                // Same flow as AddCategory_Click, but for units.
                InventoryRepository.Instance.AddUnit(input.InputText);
                RefreshUnits();
                cmbUnit.SelectedItem = input.InputText;
            }
        }

        private void RemoveUnit_Click(object sender, RoutedEventArgs e)
        {
            // The type pattern also rejects a null selection, which happens when the unit list is
            // empty.
            if (cmbUnit.SelectedItem is not string unit)
            {
                ModernNotificationWindow.Show("Veuillez sélectionner une unité à supprimer.", "Information", NotificationType.Info);
                return;
            }

            var result = Helpers.ModernMessageBoxHelper.Show($"Voulez-vous vraiment supprimer l'unité '{unit}' ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                InventoryRepository.Instance.DeleteUnit(unit);
                RefreshUnits();
            }
        }

        /// <summary>Chiffres uniquement — compatible scanners USB (remplit souvent le champ comme un clavier).</summary>
        private static string GenerateUgs()
        {
            // Boucle pour garantir l'unicité (évite tout doublon même par coïncidence)
            string ugs;
            // NextDouble returns a value in [0, 1). Multiplying by 10^13 and truncating gives 0 to
            // 9 999 999 999 999, and "D13" pads with leading zeros, e.g. 0.0000123 gives
            // 123000000, which is written "0000123000000". The loop draws again while the
            // repository already has that UGS.
            var rng = new Random();
            do
            {
                // 13 chiffres : 0000000000000 limité à < 10^13
                ugs = ((long)(rng.NextDouble() * 10_000_000_000_000L)).ToString("D13");
            } while (InventoryRepository.Instance.UgsExists(ugs));
            return ugs;
        }

        private void SelectImage_Click(object sender, MouseButtonEventArgs e)
        {
            // The dialog filter lists jpg, jpeg, png, webp and bmp.
            var dialog = new OpenFileDialog
            {
                Filter = "Images (*.jpg;*.jpeg;*.png;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.webp;*.bmp",
                Title = "Sélectionner une photo du produit"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // If SmartCropProductImage throws for any reason, the original file is used
                    // unchanged, so the preview still appears.
                    _selectedImagePath = Helpers.ImageProcessingHelper.SmartCropProductImage(dialog.FileName, true, 600, true);
                }
                catch
                {
                    _selectedImagePath = dialog.FileName;
                }
                ShowImagePreview(_selectedImagePath);
            }
        }

        private void borderImage_DragOver(object sender, DragEventArgs e)
        {
            // Only the first dropped file is checked. The copy cursor is shown only for the listed
            // image extensions, including .gif; every other case shows None.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    var ext = System.IO.Path.GetExtension(files[0]).ToLowerInvariant();
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp" || ext == ".bmp" || ext == ".gif")
                    {
                        e.Effects = DragDropEffects.Copy;
                        e.Handled = true;
                        return;
                    }
                }
            }
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void borderImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // Files after the first one are ignored. Accepted files get the same
                    // crop-or-fallback handling as SelectImage_Click.
                    var path = files[0];
                    var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp" || ext == ".bmp" || ext == ".gif")
                    {
                        try
                        {
                            _selectedImagePath = Helpers.ImageProcessingHelper.SmartCropProductImage(path, true, 600, true);
                        }
                        catch
                        {
                            _selectedImagePath = path;
                        }
                        ShowImagePreview(_selectedImagePath);
                    }
                    else
                    {
                        ModernNotificationWindow.Show("Format d'image non supporté. Veuillez utiliser un fichier JPG, PNG, WEBP, BMP ou GIF.", "Format invalide", NotificationType.Warning);
                    }
                }
            }
        }

        private void ShowImagePreview(string path)
        {
            try
            {
                // With CacheOption set to OnLoad, EndInit reads the whole image into memory, so
                // the bitmap does not keep using the file afterwards.
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // new Uri needs an absolute path. A relative path or an unreadable file throws,
                // and the catch below reports it without changing the current preview.
                bitmap.UriSource = new Uri(path);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                imgProduct.Source = bitmap;
                
                borderPreview.Visibility = Visibility.Visible;
                panelPlaceholder.Visibility = Visibility.Collapsed;
                btnRemoveImage.Visibility = Visibility.Visible;
                rectDash.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show($"Erreur lors du chargement de l'image : {ex.Message}", "Erreur", NotificationType.Error);
            }
        }

        private void RemoveImage_Click(object sender, RoutedEventArgs e)
        {
            // Clears the stored path as well as the preview, so a later save writes an empty image
            // path.
            _selectedImagePath = null;
            imgProduct.Source = null;
            borderPreview.Visibility = Visibility.Collapsed;
            panelPlaceholder.Visibility = Visibility.Visible;
            btnRemoveImage.Visibility = Visibility.Collapsed;
            rectDash.Visibility = Visibility.Visible;
        }

        private void borderImage_MouseEnter(object sender, MouseEventArgs e)
        {
            // The hover overlay appears only when an image is set, so an empty drop zone gets no
            // overlay.
            if (_selectedImagePath != null)
            {
                borderHover.Visibility = Visibility.Visible;
            }
        }

        private void borderImage_MouseLeave(object sender, MouseEventArgs e)
        {
            borderHover.Visibility = Visibility.Collapsed;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Checks run in order (name, sale price, purchase price, quantity), and the first failure
        /// shows a warning and returns with the window still open.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(txtTitle.Text))
                {
                    ModernNotificationWindow.Show("Le nom du produit est obligatoire.", "Validation", NotificationType.Warning);
                    return;
                }

                // Replacing the comma with a dot before invariant parsing lets "12,50" and "12.50"
                // both give 12.50. Negative values are rejected, and zero is allowed.
                if (!decimal.TryParse(txtPrice.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal priceValue) || priceValue < 0)
                {
                    ModernNotificationWindow.Show("Veuillez saisir un prix de vente valide.", "Validation", NotificationType.Warning);
                    return;
                }

                // The parse result is ignored, so an empty or unparsable purchase price becomes 0
                // and is accepted. Only a parsed negative value is rejected.
                decimal.TryParse(txtPurchasePrice.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal purchaseValue);
                if (purchaseValue < 0)
                {
                    ModernNotificationWindow.Show("Le prix d'achat ne peut pas être négatif.", "Validation", NotificationType.Warning);
                    return;
                }

                // The quantity is parsed as a whole number, without the comma replacement, so
                // "2,5" or "2.5" is refused. Zero is allowed.
                if (!int.TryParse(txtQuantity.Text.Trim(), out int quantityValue) || quantityValue < 0)
                {
                    ModernNotificationWindow.Show("Veuillez saisir une quantité en stock valide (≥ 0).", "Validation", NotificationType.Warning);
                    return;
                }

                if (_editingArticle != null)
                {
                    // The promotion fields are copied from the original article, so editing
                    // through this form keeps the existing discount and its dates. "Divers" and
                    // "Pièce" are used only when no category or unit is selected.
                    var input = new UpdateArticleInput
                    {
                        Ugs = txtUgs.Text,
                        Name = txtTitle.Text,
                        Category = cmbCategory.SelectedItem?.ToString() ?? "Divers",
                        Unit = cmbUnit.SelectedItem?.ToString() ?? "Pièce",
                        SalePrice = priceValue,
                        PurchasePrice = purchaseValue,
                        Quantity = quantityValue,
                        ImagePath = _selectedImagePath ?? "",
                        PromoDiscountPercentage = _editingArticle.PromoDiscountPercentage,
                        PromoStartUtc = _editingArticle.PromoStartUtc,
                        PromoExpiryUtc = _editingArticle.PromoExpiryUtc
                    };
                    // The UGS text box is disabled in edit mode, so txtUgs.Text still holds the
                    // original UGS for the update.
                    var updateResult = InventoryRepository.Instance.UpdateArticle(input);
                    if (updateResult.Success)
                    {
                        // IsSaved is set before Close so it can be read once the dialog has
                        // closed.
                        IsSaved = true;
                        Close();
                    }
                    else
                    {
                        ModernNotificationWindow.Show(updateResult.ErrorMessage, "Erreur", NotificationType.Error);
                    }
                }
                else
                {
                    // The UGS can be the generated value or anything the user typed; no format
                    // check is done here, so AddArticle decides whether it is accepted.
                    var input = new NewArticleInput
                    {
                        Name = txtTitle.Text,
                        Ugs = txtUgs.Text,
                        Category = cmbCategory.SelectedItem?.ToString() ?? "Divers",
                        Unit = cmbUnit.SelectedItem?.ToString() ?? "Pièce",
                        SalePrice = priceValue,
                        PurchasePrice = purchaseValue,
                        Quantity = quantityValue,
                        ImagePath = _selectedImagePath ?? ""
                    };
                    var addResult = InventoryRepository.Instance.AddArticle(input);
                    if (addResult.Success)
                    {
                        IsSaved = true;
                        Close();
                    }
                    else
                    {
                        ModernNotificationWindow.Show(addResult.ErrorMessage, "Erreur", NotificationType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from building the input or from the repository is shown here, and
                // the window stays open.
                ModernNotificationWindow.Show($"Erreur lors de l'enregistrement: {ex.Message}", "Erreur", NotificationType.Error);
            }
        }
    }
}
