/*
 * A WPF form that creates one inventory article. It fills the category and unit lists from
 * InventoryRepository and proposes an unused UGS. The user can pick or drop a product image. On
 * send it validates the fields, parses the prices and quantity, checks the licence, then asks the
 * repository to add the article. A successful save raises ArticleSaved and resets the form with a
 * fresh UGS. The list and cancel controls raise the bubbling FermerRequested event so a parent can
 * close the page. One field holds the chosen image path and is shared by the image handlers, the
 * preview and the save.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BelviTec.Helpers;
using BelviTec.Licensing;

namespace BelviTec.Views;

public partial class NouvelArticlePage : UserControl
{
    /// <summary>
    /// Registered with bubbling routing, so an ancestor element can handle the close request
    /// without holding a reference to this control.
    /// </summary>
    public static readonly RoutedEvent FermerRequestedEvent =
        EventManager.RegisterRoutedEvent(nameof(FermerRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NouvelArticlePage));

    public event RoutedEventHandler FermerRequested
    {
        add { AddHandler(FermerRequestedEvent, value); }
        remove { RemoveHandler(FermerRequestedEvent, value); }
    }

    /// <summary>
    /// Raised with the article the repository returns, only after a successful add and before the
    /// success message is shown.
    /// </summary>
    public event EventHandler<ArticleItem>? ArticleSaved;

    /// <summary>
    /// The image path saved with the article: the cropped output, the raw file when cropping
    /// throws, or null when there is no image.
    /// </summary>
    private string? _selectedImagePath = null;

    public NouvelArticlePage()
    {
        InitializeComponent();
        // Reference data must load before ResetForm, because ResetForm selects index 0 only when
        // the combo boxes already have items.
        LoadReferenceData();
        ResetForm(generateNewUgs: true);
    }

    /// <summary>
    /// Retour à liste articles (clic sur le bouton/lien "Liste articles").
    /// </summary>
    private void ListeArticles_Click(object sender, MouseButtonEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(FermerRequestedEvent));
    }

    private void ListeArticlesButton_Click(object sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(FermerRequestedEvent));
    }

    /// <summary>
    /// Clic sur le titre : réinitialise tout et génère un nouvel UGS.
    /// </summary>
    private void Reinitialiser_Click(object sender, MouseButtonEventArgs e)
    {
        ResetForm(generateNewUgs: true);
    }

    private void Annuler_Click(object sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(FermerRequestedEvent));
    }

    /// <summary>
    /// Checks run in a fixed order: required fields (which include UGS uniqueness), purchase price,
    /// sale price, quantity, then licence. The first failure shows a warning and returns, so
    /// nothing reaches the repository.
    /// </summary>
    private void Envoyer_Click(object sender, RoutedEventArgs e)
    {
        // Validation
        if (!ValidateRequiredFields(out var venture))
        {
            ModernMessageBoxHelper.Show(venture, "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Validation numérique
        if (!TryParseDecimal(TxtPrixAchat.Text, out var prixAchat))
        {
            ModernMessageBoxHelper.Show("Le prix d'achat doit etre un nombre valide.", "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (!TryParseDecimal(TxtPrixVente.Text, out var prixVente))
        {
            ModernMessageBoxHelper.Show("Le prix de vente doit etre un nombre valide.", "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The quantity must be an invariant-culture integer. For example, "12" passes, "-1" parses
        // but fails the negative check, and "1.5" fails to parse.
        if (!int.TryParse(TxtQte.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantite) || quantite < 0)
        {
            ModernMessageBoxHelper.Show("La quantite doit etre un nombre entier superieur ou egal a 0.", "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Vérification licence
        if (!LicensingService.Instance.IsWriteAllowed)
        {
            ModernMessageBoxHelper.Show("Votre licence BelviTec est inactive ou expirée (mode lecture seule). Activez une licence pour ajouter des articles.", "Licence Requise", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Selections are stored through ToString, with an empty string as fallback, although
        // validation has already required both selections.
        var result = InventoryRepository.Instance.AddArticle(new NewArticleInput
        {
            Ugs = TxtUgs.Text.Trim(),
            Name = TxtNom.Text.Trim(),
            Category = CategoryComboBox.SelectedItem?.ToString() ?? string.Empty,
            Unit = UnitComboBox.SelectedItem?.ToString() ?? string.Empty,
            PurchasePrice = prixAchat,
            SalePrice = prixVente,
            Quantity = quantite,
            ImagePath = _selectedImagePath
        });

        // A missing CreatedArticle counts as failure even when Success is true, because
        // ArticleSaved needs the article to pass on.
        if (!result.Success || result.CreatedArticle is null)
        {
            ModernMessageBoxHelper.Show(result.ErrorMessage, "Enregistrement impossible", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Notifier le succès
        ArticleSaved?.Invoke(this, result.CreatedArticle);

        ModernMessageBoxHelper.Show("Article enregistre avec succes.", "Succes", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

        // Réinitialiser
        ResetForm(generateNewUgs: true);
    }

    private void ModifierAttribut_Click(object sender, MouseButtonEventArgs e)
    {
    }

    private void SelectImage_Click(object sender, MouseButtonEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images (*.jpg;*.jpeg;*.png;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.webp;*.bmp",
            Title = "Sélectionner une photo du produit"
        };

        if (dialog.ShowDialog() == true)
        {
            // Any exception from cropping falls back to the original file, so the chosen image is
            // still kept.
            try
            {
                _selectedImagePath = ImageProcessingHelper.SmartCropProductImage(dialog.FileName, true, 600, true);
            }
            catch
            {
                _selectedImagePath = dialog.FileName;
            }
            UpdateImagePreview();
        }
    }

    private void borderImage_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                // Only the first dropped file's extension is checked. GIF is accepted here
                // although the file dialog filter does not list it.
                var ext = System.IO.Path.GetExtension(files[0]).ToLowerInvariant();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp" || ext == ".bmp" || ext == ".gif")
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                    return;
                }
            }
        }
        // Reaching this line means the drop is refused, so the cursor shows that nothing can be
        // dropped.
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
                // When several files are dropped, only the first one is used.
                var filePath = files[0];
                var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp" || ext == ".bmp" || ext == ".gif")
                {
                    try
                    {
                        _selectedImagePath = ImageProcessingHelper.SmartCropProductImage(filePath, true, 600, true);
                    }
                    catch
                    {
                        _selectedImagePath = filePath;
                    }
                    UpdateImagePreview();
                }
                else
                {
                    // A file with an unlisted extension gives a notification. A drop that carries
                    // no files is ignored without any message.
                    ModernNotificationWindow.Show("Format d'image non supporté. Veuillez utiliser un fichier JPG, PNG, WEBP, BMP ou GIF.", "Format invalide", NotificationType.Warning);
                }
            }
        }
    }

    private void RemoveImage_Click(object sender, RoutedEventArgs e)
    {
        _selectedImagePath = null;
        UpdateImagePreview();
    }

    /// <summary>
    /// Switches the visuals between the image preview with its remove button and the placeholder
    /// with its dashed outline, based on _selectedImagePath.
    /// </summary>
    private void UpdateImagePreview()
    {
        if (!string.IsNullOrEmpty(_selectedImagePath))
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // The Uri constructor needs an absolute path. A relative path or unreadable file
                // throws and lands in the catch below.
                bitmap.UriSource = new Uri(_selectedImagePath!);
                // OnLoad decodes the whole file during EndInit, so the file is not held open after
                // the preview is built.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                imgProduct.Source = bitmap;
                borderPreview.Visibility = Visibility.Visible;
                panelPlaceholder.Visibility = Visibility.Collapsed;
                btnRemoveImage.Visibility = Visibility.Visible;
                rectDash.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // On failure the path is cleared and the method calls itself once; with a null
                // path it takes the else branch, so the recursion stops after one step.
                _selectedImagePath = null;
                UpdateImagePreview();
            }
        }
        else
        {
            imgProduct.Source = null;
            borderPreview.Visibility = Visibility.Collapsed;
            panelPlaceholder.Visibility = Visibility.Visible;
            btnRemoveImage.Visibility = Visibility.Collapsed;
            rectDash.Visibility = Visibility.Visible;
        }
    }

    private void borderImage_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // The hover overlay appears only when an image is present, but the green border highlight
        // applies in both states.
        if (!string.IsNullOrEmpty(_selectedImagePath))
        {
            borderHover.Visibility = Visibility.Visible;
        }
        // Glow border effect
        borderImage.BorderBrush = (System.Windows.Media.Brush)FindResource("BelviTecGreen");
        rectDash.Stroke = (System.Windows.Media.Brush)FindResource("BelviTecGreen");
    }

    private void borderImage_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        borderHover.Visibility = Visibility.Collapsed;
        // Leaving restores fixed grey brushes rather than the brushes the control held before
        // entering.
        borderImage.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 224, 224));
        rectDash.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
    }

    private void GenererUgs_Click(object sender, RoutedEventArgs e)
    {
        TxtUgs.Text = GenerateUniqueUgs();
    }

    private void AjouterCategorie_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SimpleInputDialog("Ajouter une categorie", "Nom de la categorie :")
        {
            Owner = System.Windows.Window.GetWindow(this)
        };

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The value the repository returns is reselected after the reload, so the new entry
            // appears selected. Repository exceptions surface as their message.
            var saved = InventoryRepository.Instance.AddCategory(dlg.InputValue);
            LoadReferenceData();
            CategoryComboBox.SelectedItem = saved;
        }
        catch (Exception ex)
        {
            ModernMessageBoxHelper.Show(ex.Message, "Erreur", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void SupprimerCategorie_Click(object sender, RoutedEventArgs e)
    {
        // SelectedItem is null when nothing is selected, or when the item is not a string.
        var selected = CategoryComboBox.SelectedItem as string;
        if (selected is null)
        {
            ModernMessageBoxHelper.Show("Veuillez sélectionner une catégorie à supprimer.", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        if (ModernMessageBoxHelper.Show($"Voulez-vous vraiment supprimer la catégorie '{selected}' ?", "Confirmation", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
        {
            // After deletion the list is reloaded and the first remaining category is selected. If
            // none remain, the selection stays empty.
            InventoryRepository.Instance.DeleteCategory(selected);
            LoadReferenceData();
            if (CategoryComboBox.Items.Count > 0)
            {
                CategoryComboBox.SelectedIndex = 0;
            }
        }
    }

    private void AjouterUnite_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SimpleInputDialog("Ajouter une unite", "Nom de l'unite :")
        {
            Owner = System.Windows.Window.GetWindow(this)
        };

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var saved = InventoryRepository.Instance.AddUnit(dlg.InputValue);
            LoadReferenceData();
            UnitComboBox.SelectedItem = saved;
        }
        catch (Exception ex)
        {
            ModernMessageBoxHelper.Show(ex.Message, "Erreur", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void SupprimerUnite_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as category deletion, applied to units.
        var selected = UnitComboBox.SelectedItem as string;
        if (selected is null)
        {
            ModernMessageBoxHelper.Show("Veuillez sélectionner une unité à supprimer.", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        if (ModernMessageBoxHelper.Show($"Voulez-vous vraiment supprimer l'unité '{selected}' ?", "Confirmation", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
        {
            InventoryRepository.Instance.DeleteUnit(selected);
            LoadReferenceData();
            if (UnitComboBox.Items.Count > 0)
            {
                UnitComboBox.SelectedIndex = 0;
            }
        }
    }

    private void LoadReferenceData()
    {
        // Both lists are fetched into new lists on every call, so the combo boxes reflect the
        // repository's current contents after each add or delete.
        var categories = InventoryRepository.Instance.GetCategories().ToList();
        var units = InventoryRepository.Instance.GetUnits().ToList();

        CategoryComboBox.ItemsSource = categories;
        UnitComboBox.ItemsSource = units;
    }

    /// <summary>
    /// Returns the first failing rule's message. The UGS uniqueness check queries the repository,
    /// so a hand-typed or already-used UGS is rejected at send time.
    /// </summary>
    private bool ValidateRequiredFields(out string error)
    {
        if (string.IsNullOrWhiteSpace(TxtUgs.Text))
        {
            error = "Le champ UGS est obligatoire.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(TxtNom.Text))
        {
            error = "Le champ Nom est obligatoire.";
            return false;
        }

        if (CategoryComboBox.SelectedItem is null)
        {
            error = "Veuillez selectionner une categorie.";
            return false;
        }

        if (UnitComboBox.SelectedItem is null)
        {
            error = "Veuillez selectionner une unite.";
            return false;
        }

        // This rejects only blank values; parsing and ranges are checked afterwards in
        // Envoyer_Click.
        if (string.IsNullOrWhiteSpace(TxtPrixAchat.Text) || string.IsNullOrWhiteSpace(TxtPrixVente.Text) || string.IsNullOrWhiteSpace(TxtQte.Text))
        {
            error = "Les champs de prix et quantite sont obligatoires.";
            return false;
        }

        if (InventoryRepository.Instance.UgsExists(TxtUgs.Text.Trim()))
        {
            error = "Cet UGS existe deja. Veuillez en generer un nouveau.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// With generateNewUgs false the UGS is left blank; every call here passes true. Clearing the
    /// image path and refreshing the preview restores the placeholder.
    /// </summary>
    private void ResetForm(bool generateNewUgs)
    {
        TxtNom.Text = string.Empty;
        TxtPrixAchat.Text = "0";
        TxtPrixVente.Text = "0";
        TxtQte.Text = "0";

        if (CategoryComboBox.Items.Count > 0)
        {
            CategoryComboBox.SelectedIndex = 0;
        }

        if (UnitComboBox.Items.Count > 0)
        {
            UnitComboBox.SelectedIndex = 0;
        }

        TxtUgs.Text = generateNewUgs ? GenerateUniqueUgs() : string.Empty;
        _selectedImagePath = null;
        UpdateImagePreview();
    }

    private static bool TryParseDecimal(string input, out decimal value)
    {
        // Commas become dots, so "12,5" and "12.5" both give 12.5. "1,234.5" becomes "1.234.5" and
        // fails, because group separators and inner spaces are not allowed. A leading minus sign
        // is accepted here.
        return decimal.TryParse(input.Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
    }

    private string GenerateUniqueUgs()
    {
        string ugs;
        do
        {
            // The code is "DESK-" plus the first 9 hex digits of a new GUID in upper case, 14
            // characters in all. The loop repeats until the repository reports the code unused.
            ugs = "DESK-" + Guid.NewGuid().ToString("N")[..9].ToUpperInvariant();
        } while (InventoryRepository.Instance.UgsExists(ugs));

        return ugs;
    }
}
