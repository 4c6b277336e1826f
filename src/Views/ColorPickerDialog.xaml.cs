/*
 * Lets the user pick an RGB color with three sliders, a hex text box or preset swatches, and keeps
 * all three in sync. Each handler writes to the other controls inside the _isUpdating flag, so the
 * change events those writes raise return early and don't feed back. SelectedHexColor holds the
 * latest choice, and the caller reads it after the dialog closes with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BelviTec.Views
{
    public partial class ColorPickerDialog : Window
    {
        /// <summary>
        /// Set while code is writing to the controls, so that their ValueChanged and TextChanged
        /// handlers ignore the change.
        /// </summary>
        private bool _isUpdating = false;
        public string SelectedHexColor { get; private set; } = "#3B82F6";

        public ColorPickerDialog(string initialHexColor)
        {
            InitializeComponent();

            // A null or empty argument keeps the default color.
            if (!string.IsNullOrEmpty(initialHexColor))
            {
                SelectedHexColor = initialHexColor;
            }

            // Deferred to Loaded so the named controls exist when the starting color is applied.
            this.Loaded += ColorPickerDialog_Loaded;
        }

        private void ColorPickerDialog_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateUIFromHex(SelectedHexColor);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdating) return;

            // ValueChanged can fire while InitializeComponent is still running, before every named
            // control has been assigned.
            if (SliderR == null || SliderG == null || SliderB == null || RectPreview == null || TxtHex == null)
                return;

            // The cast truncates, so a slider value of 127.9 becomes 127.
            byte r = (byte)SliderR.Value;
            byte g = (byte)SliderG.Value;
            byte b = (byte)SliderB.Value;

            Color color = Color.FromRgb(r, g, b);
            // X2 gives two upper-case hex digits for each channel. For example (59, 130, 246)
            // becomes "#3B82F6". Alpha is never written here.
            string hexString = $"#{r:X2}{g:X2}{b:X2}";

            _isUpdating = true;
            RectPreview.Fill = new SolidColorBrush(color);
            TxtHex.Text = hexString;
            SelectedHexColor = hexString;
            _isUpdating = false;
        }

        private void TxtHex_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating) return;

            string hex = TxtHex.Text.Trim();
            // Only a complete "#RRGGBB" or "#AARRGGBB" updates the color, so partial text typed
            // halfway is ignored.
            if (IsValidHex(hex))
            {
                UpdateUIFromHex(hex);
                SelectedHexColor = hex;
            }
        }

        /// <summary>
        /// Presets are Borders whose Tag holds the hex string.
        /// </summary>
        private void Preset_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is string color)
            {
                UpdateUIFromHex(color);
                SelectedHexColor = color;
            }
        }

        /// <summary>
        /// Input the converter can't parse throws and is ignored, which leaves the controls as they
        /// were. The sliders take only RGB, so any alpha in the string is not shown on them.
        /// </summary>
        private void UpdateUIFromHex(string hex)
        {
            _isUpdating = true;
            try
            {
                Color color = (Color)ColorConverter.ConvertFromString(hex);
                RectPreview.Fill = new SolidColorBrush(color);
                SliderR.Value = color.R;
                SliderG.Value = color.G;
                SliderB.Value = color.B;
                // The text is rewritten only when it differs, so updates coming from typing don't
                // reset the box.
                if (TxtHex.Text != hex)
                {
                    TxtHex.Text = hex;
                }
            }
            catch { }
            _isUpdating = false;
        }

        private bool IsValidHex(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return false;
            // The length is 7 for "#RRGGBB" or 9 for "#AARRGGBB". Both cases of hex digits are
            // accepted.
            if ((hex.Length != 7 && hex.Length != 9)) return false;
            if (!hex.StartsWith("#")) return false;

            for (int i = 1; i < hex.Length; i++)
            {
                char c = hex[i];
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f')))
                    return false;
            }
            return true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult also closes a modal dialog. The explicit Close covers a window
            // not shown with ShowDialog.
            this.DialogResult = false;
            this.Close();
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            // A true result tells the caller to take SelectedHexColor.
            this.DialogResult = true;
            this.Close();
        }
    }
}
