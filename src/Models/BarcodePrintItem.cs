/*
 * Wraps an article for the barcode printing list with a selection flag and a copy count that
 * notify bound views when they change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BelviTec.Views;

namespace BelviTec.Models
{
    public class BarcodePrintItem : INotifyPropertyChanged
    {
        public ArticleItem Article { get; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value is ignored, so listeners hear only real changes.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        private int _copies;
        public int Copies
        {
            get => _copies;
            set
            {
                if (_copies != value)
                {
                    _copies = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Writes the backing fields directly, so constructing an item raises no PropertyChanged;
        /// the defaults give one unselected copy.
        /// </summary>
        public BarcodePrintItem(ArticleItem article, bool isSelected = false, int copies = 1)
        {
            Article = article;
            _isSelected = isSelected;
            _copies = copies;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters call this without
        /// arguments.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
