/*
 * A modal picker that shows category names with tick boxes and returns the ticked ones. The
 * constructor wraps each name in an unticked CategorySelectionItem and binds the list.
 * Generate_Click reads the same list back, rejects an empty choice, and closes with DialogResult
 * true, while Cancel closes with false. Callers read SelectedCategories after ShowDialog.
 */
using BelviTec.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BelviTec.Views
{
    /// <summary>
    /// IsSelected is the flag Generate_Click filters on.
    /// </summary>
    public class CategorySelectionItem
    {
        public bool IsSelected { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public partial class CategorySelectionWindow : Window
    {
        /// <summary>
        /// Stays empty unless Generate finds at least one ticked item.
        /// </summary>
        public List<string> SelectedCategories { get; private set; } = new List<string>();

        public CategorySelectionWindow(IEnumerable<string> categories)
        {
            InitializeComponent();

            // Names keep input order, duplicates included, and must be a List because
            // Generate_Click casts ItemsSource back to that type.
            var items = categories.Select(c => new CategorySelectionItem { Name = c, IsSelected = false }).ToList();
            CategoriesItemsControl.ItemsSource = items;
        }

        private void Generate_Click(object sender, RoutedEventArgs e)
        {
            SelectedCategories = ((List<CategorySelectionItem>)CategoriesItemsControl.ItemsSource)
                .Where(x => x.IsSelected)
                .Select(x => x.Name)
                .ToList();

            if (!SelectedCategories.Any())
            {
                ModernMessageBoxHelper.Show("Veuillez sélectionner au moins une catégorie.", "Sélection vide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // For a window opened with ShowDialog, this makes ShowDialog return true to the
            // caller.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
