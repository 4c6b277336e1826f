/*
 * Edits a label template's element list in place. ElementsList holds one row per element in
 * template order, so the selected list index doubles as the element index. LoadFields copies the
 * selected element into the editors while _isLoading is raised, and Field_Changed writes every
 * editor back into that element on each change. Adding or deleting rebuilds the list through
 * RefreshList. Saving puts this template object into BarcodeSession.SavedTemplates, persists it
 * with SaveAll and opens the label printing page.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelviTec.Models;

namespace BelviTec.Views
{
    /// <summary>
    /// Edits the elements of BarcodeSession.CurrentTemplate, saves the template into
    /// BarcodeSession.SavedTemplates and returns to the label printing page.
    /// </summary>
    public partial class DesignCodeBarresPage : UserControl
    {
        // Display names understood by BarcodeHelper; any other name falls back to Code 128.
        private static readonly string[] BarcodeFormats =
        {
            "Code 128", "EAN-13", "EAN-8", "UPC-A", "UPC-E", "Code 39", "Code 93", "QR Code",
            "PDF 417", "Aztec Code", "Data Matrix", "Codabar", "ITF (2 of 5)", "MSI", "Plessey"
        };

        /// <summary>
        /// Holds the object CurrentTemplate returned; every element edit lands on it directly, and
        /// Enregistrer puts this same object into the saved list.
        /// </summary>
        private readonly BarcodeTemplate _template;
        // True until the constructor has loaded the first element, so no handler runs before
        // _template is set.
        private bool _isLoading = true;

        public DesignCodeBarresPage()
        {
            InitializeComponent();
            _template = BarcodeSession.CurrentTemplate;
            // A template with no element list gets an empty one, so Count and the indexing below
            // cannot fail on null.
            _template.Elements ??= new System.Collections.Generic.List<BarcodeDesignElement>();

            TxtNomModele.Text = _template.Name;
            // The invariant culture with "0.#" shows 50 and 25.5 as "Étiquette 50 x 25.5 mm", with
            // a dot whatever the system culture.
            TxtTailleEtiquette.Text = string.Format(CultureInfo.InvariantCulture,
                "Étiquette {0:0.#} x {1:0.#} mm", _template.LabelWidth, _template.LabelHeight);
            ComboFormat.ItemsSource = BarcodeFormats;

            // Selects the first element, or nothing when there are none; the LoadFields call
            // inside clears _isLoading, which is what lets the handlers run after construction.
            RefreshList(0);
        }

        /// <summary>
        /// Valid only while RefreshList keeps the list rows and Elements in the same order; gives
        /// null when no row is selected.
        /// </summary>
        private BarcodeDesignElement? SelectedElement =>
            ElementsList.SelectedIndex >= 0 && ElementsList.SelectedIndex < _template.Elements.Count
                ? _template.Elements[ElementsList.SelectedIndex]
                : null;

        /// <summary>
        /// Any type other than "Barcode" or "Image", including null, is labelled as text; a Barcode
        /// element with Content "123" shows "Code-barres : 123".
        /// </summary>
        private static string ElementLabel(BarcodeDesignElement el)
        {
            string type = el.Type switch
            {
                "Barcode" => "Code-barres",
                "Image" => "Image",
                _ => "Texte"
            };
            return el.Type == "Image" ? $"{type} : {el.ImageSourceType}" : $"{type} : {el.Content}";
        }

        /// <summary>
        /// Rebuilds the element list (one ListBoxItem per element, in template order) and selects
        /// the given index, clamped to the list.
        /// </summary>
        private void RefreshList(int selectIndex)
        {
            ElementsList.Items.Clear();
            foreach (var el in _template.Elements)
            {
                ElementsList.Items.Add(new ListBoxItem { Content = ElementLabel(el) });
            }

            // After deleting the last of three elements, index 2 becomes Min(2, 1) = 1, the new
            // last row; on an empty list the result is -1, meaning no selection.
            int index = Math.Min(selectIndex, _template.Elements.Count - 1);
            ElementsList.SelectedIndex = index;
            // Setting the same index (or -1 on an empty list) raises no SelectionChanged, so the
            // fields are loaded explicitly.
            LoadFields(SelectedElement);
        }

        private void ElementsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes made while loading, including the one raised by RefreshList,
            // which loads the fields itself.
            if (_isLoading) return;
            LoadFields(SelectedElement);
        }

        private void LoadFields(BarcodeDesignElement? el)
        {
            // Raised while the editors are filled, so the change events these assignments fire do
            // not write half-loaded values back into the element.
            _isLoading = true;
            try
            {
                // With nothing selected the panel is disabled but keeps the previous values, and
                // UpdateTypePanels(null) shows the text layout.
                PanelProprietes.IsEnabled = el != null;
                if (el != null)
                {
                    var inv = CultureInfo.InvariantCulture;
                    // An unknown Type shows the first item, but the element is not changed until
                    // the next field edit, when Field_Changed writes that item's Tag over it.
                    ComboType.SelectedItem = ComboType.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => (string)i.Tag == el.Type) ?? ComboType.Items[0];
                    TxtContenu.Text = el.Content;
                    TxtX.Text = el.X.ToString("0.##", inv);
                    TxtY.Text = el.Y.ToString("0.##", inv);
                    TxtLargeur.Text = el.Width.ToString("0.##", inv);
                    TxtHauteur.Text = el.Height.ToString("0.##", inv);
                    TxtTaillePolice.Text = el.FontSize.ToString("0.##", inv);
                    ChkGras.IsChecked = el.IsBold;
                    // An unknown format shows Code 128, which the next edit then writes back into
                    // the element.
                    ComboFormat.SelectedItem = BarcodeFormats.Contains(el.BarcodeFormat) ? el.BarcodeFormat : BarcodeFormats[0];
                    // With no matching source the combo has no selection, and Field_Changed then
                    // keeps the element's own ImageSourceType.
                    ComboSourceImage.SelectedItem = ComboSourceImage.Items.OfType<ComboBoxItem>()
                        .FirstOrDefault(i => (string)i.Tag == el.ImageSourceType);
                }
                UpdateTypePanels(el?.Type);
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void UpdateTypePanels(string? type)
        {
            // An unknown type other than null shows only the content panel: the text, barcode and
            // image panels stay collapsed.
            PanelContenu.Visibility = type == "Image" ? Visibility.Collapsed : Visibility.Visible;
            PanelTexte.Visibility = type == "Text" || type == null ? Visibility.Visible : Visibility.Collapsed;
            PanelCodeBarres.Visibility = type == "Barcode" ? Visibility.Visible : Visibility.Collapsed;
            PanelImage.Visibility = type == "Image" ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Any field edit is written straight to the selected element; unparsable numbers keep the
        /// element's previous value.
        /// </summary>
        private void Field_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            var el = SelectedElement;
            if (el == null) return;

            if (ComboType.SelectedItem is ComboBoxItem typeItem && typeItem.Tag is string type)
                el.Type = type;
            el.Content = TxtContenu.Text;
            // X and Y accept any parsed value, including negative ones.
            el.X = GetDouble(TxtX, el.X);
            el.Y = GetDouble(TxtY, el.Y);
            // Width and height are held at 1 or more, so "0" is stored as 1.
            el.Width = Math.Max(1, GetDouble(TxtLargeur, el.Width));
            el.Height = Math.Max(1, GetDouble(TxtHauteur, el.Height));
            double fontSize = GetDouble(TxtTaillePolice, el.FontSize);
            // A zero or negative font size is ignored and the previous size is kept.
            if (fontSize > 0) el.FontSize = fontSize;
            el.IsBold = ChkGras.IsChecked == true;
            if (ComboFormat.SelectedItem is string format)
                el.BarcodeFormat = format;
            if (ComboSourceImage.SelectedItem is ComboBoxItem srcItem && srcItem.Tag is string source)
                el.ImageSourceType = source;

            UpdateTypePanels(el.Type);
            // Only the selected row's label is updated, so the list is not rebuilt on each
            // keystroke.
            if (ElementsList.SelectedItem is ListBoxItem listItem)
                listItem.Content = ElementLabel(el);
        }

        /// <summary>
        /// "12,5" becomes "12.5" and parses to 12.5; "1,234.5" becomes "1.234.5", which fails, so
        /// the old value is kept, as it is for empty text.
        /// </summary>
        private static double GetDouble(TextBox tb, double defaultValue)
        {
            // Same parsing as ConfigCodeBarresPage: a comma is accepted as decimal separator.
            if (double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double result)) return result;
            return defaultValue;
        }

        private void BtnAjouter_Click(object sender, RoutedEventArgs e)
        {
            // The new element is appended and becomes the last row, which RefreshList then
            // selects.
            _template.Elements.Add(new BarcodeDesignElement());
            RefreshList(_template.Elements.Count - 1);
        }

        private void BtnSupprimer_Click(object sender, RoutedEventArgs e)
        {
            int index = ElementsList.SelectedIndex;
            // Nothing happens when no row is selected.
            if (index < 0 || index >= _template.Elements.Count) return;
            _template.Elements.RemoveAt(index);
            // Selects the element that moved into the removed slot, or the new last one when the
            // last row was deleted.
            RefreshList(index);
        }

        private void BtnEnregistrer_Click(object sender, RoutedEventArgs e)
        {
            // A blank name is saved as "Nouveau Modèle"; any other name is trimmed.
            _template.Name = string.IsNullOrWhiteSpace(TxtNomModele.Text) ? "Nouveau Modèle" : TxtNomModele.Text.Trim();

            // A template already saved under the same Id is replaced in place; otherwise it is
            // added to the saved list.
            var saved = BarcodeSession.SavedTemplates;
            // Templates are matched by Id: if none matches, this one is appended. If the match is
            // this same object, the list is left as it is. If the match is another object with
            // this Id, this one replaces the first such entry at its position.
            var existing = saved.FirstOrDefault(t => t.Id == _template.Id);
            if (existing == null)
                saved.Add(_template);
            else if (!ReferenceEquals(existing, _template))
                saved[saved.IndexOf(existing)] = _template;

            // The saved list has already been changed in memory when SaveAll runs; on failure the
            // error is shown and the page stays open.
            try
            {
                BarcodeSession.SaveAll();
            }
            catch (Exception ex)
            {
                ModernNotificationWindow.Show("Échec de l'enregistrement du modèle : " + ex.Message, "Erreur", NotificationType.Error);
                return;
            }

            ModernNotificationWindow.Show($"Modèle « {_template.Name} » enregistré.", "Étiquetage", NotificationType.Success);
            // The page only navigates when it sits inside MainWindow; the new printing page
            // rereads the saved templates and the current template.
            if (Window.GetWindow(this) is MainWindow mw)
            {
                mw.MainContent.Content = new ImprimerArticlesPage();
            }
        }

    }
}
