/*
 * Promotion editor: it prefills a discount and a start/end date plus "HH:mm" time, validates them
 * on Apply and exposes the result through read-only properties. Apply and Remove both close with
 * DialogResult true, while Cancel closes with false. IsDeleted tells the caller that the promotion
 * should be removed rather than saved.
 */
using System;
using System.Globalization;
using System.Windows;

namespace BelviTec.Views
{
    public partial class AddPromoWindow : Window
    {
        public double DiscountPercentage { get; private set; }
        public DateTime? StartDate { get; private set; }
        public DateTime? ExpiryDate { get; private set; }
        /// <summary>
        /// True only after a confirmed Remove; it is what separates removal from Apply, since both
        /// end with DialogResult true.
        /// </summary>
        public bool IsDeleted { get; private set; } = false;

        /// <summary>
        /// When no current values are given, the defaults run from today at 08:00 to seven days
        /// later at 23:59. The discount is written with invariant culture so that it parses back in
        /// Apply.
        /// </summary>
        public AddPromoWindow(double currentDiscount = 0, DateTime? currentStart = null, DateTime? currentExpiry = null)
        {
            InitializeComponent();
            txtDiscount.Text = currentDiscount.ToString(CultureInfo.InvariantCulture);
            startDatePicker.SelectedDate = currentStart?.Date ?? DateTime.Today;
            txtStartTime.Text = currentStart?.ToString("HH:mm") ?? "08:00";
            endDatePicker.SelectedDate = currentExpiry?.Date ?? DateTime.Today.AddDays(7);
            txtEndTime.Text = currentExpiry?.ToString("HH:mm") ?? "23:59";
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // A comma is turned into a dot before invariant parsing. The range 0 to 100 is
            // inclusive, so 0 and 100 are both accepted.
            if (!double.TryParse(txtDiscount.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double discount) || discount < 0 || discount > 100)
            {
                Helpers.ModernMessageBoxHelper.Show("Veuillez saisir un pourcentage valide entre 0 et 100.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // TryParseExact with "HH:mm" gives a DateTime whose date part is not used; only its
            // hour and minute are taken below.
            if (startDatePicker.SelectedDate == null || !DateTime.TryParseExact(txtStartTime.Text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var startTime))
            {
                Helpers.ModernMessageBoxHelper.Show("Date ou heure de début invalide.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (endDatePicker.SelectedDate == null || !DateTime.TryParseExact(txtEndTime.Text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var endTime))
            {
                Helpers.ModernMessageBoxHelper.Show("Date ou heure de fin invalide.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DiscountPercentage = discount;
            // The picker's date is cut to midnight, then the parsed time is added, e.g. a chosen
            // day with "23:59" becomes that day at 23:59.
            StartDate = startDatePicker.SelectedDate.Value.Date.AddHours(startTime.Hour).AddMinutes(startTime.Minute);
            ExpiryDate = endDatePicker.SelectedDate.Value.Date.AddHours(endTime.Hour).AddMinutes(endTime.Minute);

            // An end equal to the start is rejected too. The properties already hold the new
            // values at this point, but DialogResult is not set, so the window stays open.
            if (ExpiryDate <= StartDate)
            {
                Helpers.ModernMessageBoxHelper.Show("La date de fin doit être après la date de début.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            var result = Helpers.ModernMessageBoxHelper.Show("Voulez-vous vraiment retirer la promotion ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                IsDeleted = true;
                // Setting DialogResult to true lets removal reach the caller through the same
                // result as Apply, with IsDeleted telling them apart.
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
