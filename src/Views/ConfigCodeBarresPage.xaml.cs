/*
 * Lets the user choose a label sheet layout in one of three modes: a single thermal label, a
 * predefined model from a fixed catalogue, or a custom sheet whose label size is derived from
 * paper size, margins, gaps and grid counts. It draws a to-scale preview of that layout on a
 * canvas and passes it on to the next step. Every input change funnels into UpdatePreview, which
 * reads the active mode's controls and validates the layout; only a valid layout is copied into
 * the _current* fields, and the canvas is then redrawn from scratch. BtnSuivant_Click writes those
 * fields into the shared BarcodeSession.CurrentTemplate, so the saved layout is the last one that
 * passed validation, or the field defaults if none has. LoadTemplate fills the controls from that
 * same shared template when the page is built, and two flags stop construction-time events and
 * programmatic text writes from triggering redraws. Millimetre values are used directly as canvas
 * units, so one preview unit equals one millimetre.
 */
using System.Windows;
using System.Windows.Controls;
using BelviTec.Models;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Globalization;

namespace BelviTec.Views
{
    public partial class ConfigCodeBarresPage : UserControl
    {
        /// <summary>
        /// Last valid layout accepted by UpdatePreview, in millimetres, which BtnSuivant_Click
        /// copies into the session template. These initial values are only saved if every preview
        /// since the page was built was rejected.
        /// </summary>
        private double _currentPaperWidth = 210;
        private double _currentPaperHeight = 297;
        private double _currentLabelWidth = 38.1;
        private double _currentLabelHeight = 21.2;
        private int _currentCols = 5;
        private int _currentRows = 13;
        private double _currentMarginTop = 10.7;
        private double _currentMarginLeft = 4.6;
        private double _currentMarginBottom = 10.7;
        private double _currentMarginRight = 4.6;
        private double _currentGapHoriz = 2.5;
        /// <summary>
        /// Stays false until the constructor has filled the combo and loaded the template, so
        /// UpdatePreview ignores every event raised during construction and draws only once at the
        /// end.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// Set while code writes into text boxes itself (LoadTemplate, SetTextSilently), so that
        /// Input_TextChanged skips those writes instead of redrawing once per field or re-entering
        /// UpdatePreview.
        /// </summary>
        private bool _isUpdatingText = false;
        /// <summary>
        /// Vertical gap between label rows of the last valid layout, written to GapVertic by
        /// BtnSuivant_Click.
        /// </summary>
        private double _currentGapVertic = 0;

        /// <summary>
        /// The order matters here. Controls must exist before the combo is filled, and the combo
        /// and radio buttons must be set before the first preview reads them. _isLoaded is raised
        /// just before the single explicit UpdatePreview call, so selection and check-state events
        /// raised earlier do not draw a half-initialised layout.
        /// </summary>
        public ConfigCodeBarresPage()
        {
            InitializeComponent();
            PopulateModels();
            LoadTemplate();
            _isLoaded = true;
            // First real draw. If the loaded values are valid it also stores them in the _current*
            // fields, so pressing Suivant without any edit saves what was loaded, with a custom
            // label size recomputed from margins and gaps.
            UpdatePreview();
        }

        /// <summary>
        /// Builds the fixed catalogue shown in ComboModeles. A4 sheets in several categories come
        /// first, each with PaperType "Personnalise", followed by single-label thermal formats with
        /// PaperType "Thermique". The Name strings are display text only; UpdatePreview takes the
        /// layout from the numeric fields and copies them verbatim, without recomputing the label
        /// size.
        /// </summary>
        private void PopulateModels()
        {
            // Thermal entries set no margins and some set no gaps, so those properties keep
            // whatever defaults LabelTemplateDef declares. For A4 entries whose left and right
            // margins (or top and bottom margins) are both 0, UpdatePreview centres the grid on
            // that axis instead of starting it at the paper edge.
            var models = new List<LabelTemplateDef>
            {
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-01 (210 x 297 mm)", Usage = "Format standard BC-01", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 1, Rows = 1, LabelWidth = 210, LabelHeight = 297, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-02 (210 x 148.5 mm)", Usage = "Format standard BC-02", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 1, Rows = 2, LabelWidth = 210, LabelHeight = 148.5, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-03 (210 x 105 mm)", Usage = "Format standard BC-03", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 1, Rows = 2, LabelWidth = 210, LabelHeight = 105, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-04 (105 x 148.5 mm)", Usage = "Format standard BC-04", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 2, LabelWidth = 105, LabelHeight = 148.5, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-05 (210 x 48 mm)", Usage = "Format standard BC-05", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 1, Rows = 6, LabelWidth = 210, LabelHeight = 48, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-06 (105 x 99 mm)", Usage = "Format standard BC-06", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 3, LabelWidth = 105, LabelHeight = 99, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-07 (97 x 70 mm)", Usage = "Format standard BC-07", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 4, LabelWidth = 97, LabelHeight = 70, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-08 (105 x 74.25 mm)", Usage = "Format standard BC-08", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 4, LabelWidth = 105, LabelHeight = 74.25, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-09 (105 x 58 mm)", Usage = "Format standard BC-09", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 5, LabelWidth = 105, LabelHeight = 58, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-10 (91 x 57 mm)", Usage = "Format standard BC-10", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 5, LabelWidth = 91, LabelHeight = 57, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-11 (97 x 47 mm)", Usage = "Format standard BC-11", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 6, LabelWidth = 97, LabelHeight = 47, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-12 (70 x 67.7 mm)", Usage = "Format standard BC-12", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 4, LabelWidth = 70, LabelHeight = 67.7, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-13 (105 x 49.5 mm)", Usage = "Format standard BC-13", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 6, LabelWidth = 105, LabelHeight = 49.5, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-14 (70 x 74.25 mm)", Usage = "Format standard BC-14", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 4, LabelWidth = 70, LabelHeight = 74.25, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-15 (105 x 42.3 mm)", Usage = "Format standard BC-15", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 7, LabelWidth = 105, LabelHeight = 42.3, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-17 (70 x 50.8 mm)", Usage = "Format standard BC-17", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 5, LabelWidth = 70, LabelHeight = 50.8, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-18 (96 x 33.8 mm)", Usage = "Format standard BC-18", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 8, LabelWidth = 96, LabelHeight = 33.8, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-19 (70 x 48.5 mm)", Usage = "Format standard BC-19", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 4, LabelWidth = 70, LabelHeight = 48.5, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-20 (105 x 35 mm)", Usage = "Format standard BC-20", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 8, LabelWidth = 105, LabelHeight = 35, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-21 (105 x 37 mm)", Usage = "Format standard BC-21", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 8, LabelWidth = 105, LabelHeight = 37, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-22 (64.5 x 47 mm)", Usage = "Format standard BC-22", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 6, LabelWidth = 64.5, LabelHeight = 47, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-23 (105 x 33 mm)", Usage = "Format standard BC-23", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 9, LabelWidth = 105, LabelHeight = 33, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-24 (63.6 x 46.6 mm)", Usage = "Format standard BC-24", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 6, LabelWidth = 63.6, LabelHeight = 46.6, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-25 (97 x 28 mm)", Usage = "Format standard BC-25", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 10, LabelWidth = 97, LabelHeight = 28, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-26 (70 x 42.42 mm)", Usage = "Format standard BC-26", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 7, LabelWidth = 70, LabelHeight = 42.42, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-27 (64.5 x 40 mm)", Usage = "Format standard BC-27", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 7, LabelWidth = 64.5, LabelHeight = 40, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-28 (63.5 x 38.1 mm)", Usage = "Format standard BC-28", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 7, LabelWidth = 63.5, LabelHeight = 38.1, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-29 (64.5 x 33.8 mm)", Usage = "Format standard BC-29", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 8, LabelWidth = 64.5, LabelHeight = 33.8, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-30 (48.5 x 47 mm)", Usage = "Format standard BC-30", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 4, Rows = 6, LabelWidth = 48.5, LabelHeight = 47, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-31 (70 x 37.1 mm)", Usage = "Format standard BC-31", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 8, LabelWidth = 70, LabelHeight = 37.1, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-33 (70 x 31.5 mm)", Usage = "Format standard BC-33", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 9, LabelWidth = 70, LabelHeight = 31.5, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-35 (70 x 25 mm)", Usage = "Format standard BC-35", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 11, LabelWidth = 70, LabelHeight = 25, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-36 (52.5 x 29.4 mm)", Usage = "Format standard BC-36", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 4, Rows = 10, LabelWidth = 52.5, LabelHeight = 29.4, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-37 (48.5 x 25.4 mm)", Usage = "Format standard BC-37", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 4, Rows = 11, LabelWidth = 48.5, LabelHeight = 25.4, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-38 (52.5 x 21.2 mm)", Usage = "Format standard BC-38", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 4, Rows = 14, LabelWidth = 52.5, LabelHeight = 21.2, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-39 (48.5 x 20 mm)", Usage = "Format standard BC-39", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 4, Rows = 14, LabelWidth = 48.5, LabelHeight = 20, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-40 (38 x 21.2 mm)", Usage = "Format standard BC-40", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 5, Rows = 13, LabelWidth = 38, LabelHeight = 21.2, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Modèles BC", Name = "BC-41 (48 x 16.6 mm)", Usage = "Format standard BC-41", Popularity = "", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 4, Rows = 17, LabelWidth = 48, LabelHeight = 16.6, MarginTop = 2, MarginBottom = 2, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                
                new LabelTemplateDef { Category = "A4 - Prix / Produits", Name = "33 Étiquettes (63.5 x 24 mm)", Usage = "Prix, code-barres, boutiques, inventaire", Popularity = "⭐⭐⭐⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 11, LabelWidth = 63.5, LabelHeight = 24, MarginTop = 12, MarginBottom = 12, MarginLeft = 7, MarginRight = 7, GapHoriz = 2.5, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Prix / Produits", Name = "21 Étiquettes (63.5 x 38.1 mm)", Usage = "Retail, alimentation, pharmacie", Popularity = "⭐⭐⭐⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 7, LabelWidth = 63.5, LabelHeight = 38.1, MarginTop = 15, MarginBottom = 15, MarginLeft = 7, MarginRight = 7, GapHoriz = 2.5, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Prix / Produits", Name = "24 Étiquettes (70 x 37 mm)", Usage = "Produits magasin, étiquettes prix premium", Popularity = "⭐⭐⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 8, LabelWidth = 70, LabelHeight = 37, MarginTop = 0.5, MarginBottom = 0.5, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Prix / Produits", Name = "65 Étiquettes (38 x 21 mm)", Usage = "Mini prix, bijoux, pharmacie", Popularity = "⭐⭐⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 5, Rows = 13, LabelWidth = 38, LabelHeight = 21, MarginTop = 8, MarginBottom = 8, MarginLeft = 6, MarginRight = 6, GapHoriz = 2, GapVertic = 0 },
                
                // Adresse / Bureau
                new LabelTemplateDef { Category = "A4 - Adresse / Bureau", Name = "14 Étiquettes (99.1 x 38.1 mm)", Usage = "Courrier, enveloppes, entreprises", Popularity = "⭐⭐⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 7, LabelWidth = 99.1, LabelHeight = 38.1, MarginTop = 15, MarginBottom = 15, MarginLeft = 4.9, MarginRight = 4.9, GapHoriz = 2, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Adresse / Bureau", Name = "16 Étiquettes (99 x 34 mm)", Usage = "Très populaire dans les bureaux", Popularity = "⭐⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 8, LabelWidth = 99, LabelHeight = 34, MarginTop = 12.5, MarginBottom = 12.5, MarginLeft = 6, MarginRight = 6, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Adresse / Bureau", Name = "10 Étiquettes (105 x 57 mm)", Usage = "Grandes adresses, logistique, stockage", Popularity = "⭐⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 5, LabelWidth = 105, LabelHeight = 57, MarginTop = 6, MarginBottom = 6, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                
                // Logistique
                new LabelTemplateDef { Category = "A4 - Logistique", Name = "8 Étiquettes (105 x 74 mm)", Usage = "Colis, entrepôts, QR Code géant", Popularity = "⭐⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 4, LabelWidth = 105, LabelHeight = 74, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Logistique", Name = "4 Grandes Étiquettes (105 x 148.5 mm)", Usage = "Palettes, gros colis, stockage industriel", Popularity = "⭐⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 2, Rows = 2, LabelWidth = 105, LabelHeight = 148.5, MarginTop = 0, MarginBottom = 0, MarginLeft = 0, MarginRight = 0, GapHoriz = 0, GapVertic = 0 },
                
                // Petites étiquettes Industrielles
                new LabelTemplateDef { Category = "A4 - Industriel", Name = "84 Étiquettes (46 x 11 mm)", Usage = "Laboratoire, pharmacie, petits codes", Popularity = "⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 4, Rows = 21, LabelWidth = 46, LabelHeight = 11, MarginTop = 33, MarginBottom = 33, MarginLeft = 13, MarginRight = 13, GapHoriz = 0, GapVertic = 0 },
                new LabelTemplateDef { Category = "A4 - Industriel", Name = "189 Étiquettes (25.4 x 10 mm)", Usage = "Mini inventaire, sérialisation", Popularity = "⭐⭐", PaperType = "Personnalise", PageWidth = 210, PageHeight = 297, Columns = 7, Rows = 27, LabelWidth = 25.4, LabelHeight = 10, MarginTop = 13.5, MarginBottom = 13.5, MarginLeft = 16.1, MarginRight = 16.1, GapHoriz = 0, GapVertic = 0 },
                
                // Thermique - Retail / Prix
                new LabelTemplateDef { Category = "Thermique - Retail / Prix", Name = "40 x 20 mm", Usage = "Supermarché, alimentation, boutique", Popularity = "⭐⭐⭐⭐⭐", PaperType = "Thermique", PageWidth = 40, PageHeight = 20, Columns = 1, Rows = 1, LabelWidth = 40, LabelHeight = 20, GapHoriz = 2, GapVertic = 2 },
                new LabelTemplateDef { Category = "Thermique - Retail / Prix", Name = "50 x 30 mm", Usage = "Prix, code-barres, stock", Popularity = "⭐⭐⭐⭐⭐", PaperType = "Thermique", PageWidth = 50, PageHeight = 30, Columns = 1, Rows = 1, LabelWidth = 50, LabelHeight = 30, GapVertic = 2 },
                new LabelTemplateDef { Category = "Thermique - Retail / Prix", Name = "58 x 40 mm", Usage = "Pharmacie, mini logistique", Popularity = "⭐⭐⭐⭐", PaperType = "Thermique", PageWidth = 58, PageHeight = 40, Columns = 1, Rows = 1, LabelWidth = 58, LabelHeight = 40, GapVertic = 3 },
                
                // Thermique - Logistique
                new LabelTemplateDef { Category = "Thermique - Logistique", Name = "80 x 50 mm", Usage = "Très populaire en entrepôt", Popularity = "⭐⭐⭐⭐", PaperType = "Thermique", PageWidth = 80, PageHeight = 50, Columns = 1, Rows = 1, LabelWidth = 80, LabelHeight = 50, GapVertic = 3 },
                new LabelTemplateDef { Category = "Thermique - Logistique", Name = "100 x 50 mm", Usage = "Gros barcode, QR code", Popularity = "⭐⭐⭐", PaperType = "Thermique", PageWidth = 100, PageHeight = 50, Columns = 1, Rows = 1, LabelWidth = 100, LabelHeight = 50, GapVertic = 3 },
                new LabelTemplateDef { Category = "Thermique - Logistique", Name = "100 x 150 mm", Usage = "Le STANDARD d'expédition (Amazon, DHL, UPS)", Popularity = "⭐⭐⭐⭐⭐", PaperType = "Thermique", PageWidth = 100, PageHeight = 150, Columns = 1, Rows = 1, LabelWidth = 100, LabelHeight = 150, GapVertic = 3 },
                
                // Thermique - Industrie
                new LabelTemplateDef { Category = "Thermique - Industrie", Name = "30 x 20 mm", Usage = "Mini codes", Popularity = "⭐⭐⭐", PaperType = "Thermique", PageWidth = 30, PageHeight = 20, Columns = 1, Rows = 1, LabelWidth = 30, LabelHeight = 20 },
                new LabelTemplateDef { Category = "Thermique - Industrie", Name = "60 x 40 mm", Usage = "Très courant en industrie", Popularity = "⭐⭐⭐⭐", PaperType = "Thermique", PageWidth = 60, PageHeight = 40, Columns = 1, Rows = 1, LabelWidth = 60, LabelHeight = 40 },
                new LabelTemplateDef { Category = "Thermique - Industrie", Name = "70 x 50 mm", Usage = "Usage mixte", Popularity = "⭐⭐⭐", PaperType = "Thermique", PageWidth = 70, PageHeight = 50, Columns = 1, Rows = 1, LabelWidth = 70, LabelHeight = 50 }
            };

            // Items are LabelTemplateDef instances, which UpdatePreview and BtnSuivant_Click read
            // back through SelectedItem.
            ComboModeles.ItemsSource = models;
            if (models.Count > 0)
            {
                // Preselects the first entry so that switching to model mode shows a layout at
                // once; the selection event this raises during construction is ignored by
                // UpdatePreview. With an empty list SelectedItem stays null and model mode draws
                // nothing.
                ComboModeles.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Copies the shared session template into the controls. Only two modes can come out of it:
        /// PaperType "Thermique" checks the thermal radio, and any other value checks the custom
        /// one. A layout saved from a predefined A4 model therefore reopens as a custom sheet, with
        /// its values in the custom fields.
        /// </summary>
        private void LoadTemplate()
        {
            // This is the same object that BtnSuivant_Click later modifies in place.
            var t = BarcodeSession.CurrentTemplate;
            // Suppresses Input_TextChanged for all the writes below; the flag is cleared at the
            // end of the method.
            _isUpdatingText = true;
            
            if (t.PaperType == "Thermique")
            {
                // Checking a radio here may raise PaperType_Changed, whose UpdatePreview call
                // returns at once because _isLoaded is still false.
                RadioThermique.IsChecked = true;
            }
            else
            {
                RadioPersonnalise.IsChecked = true;
            }

            // The thermal width and height fields are filled from the label size, not the page
            // size. For thermal layouts the two are equal, because UpdatePreview sets label equal
            // to paper in that mode.
            if (TxtThermiqueLargeur != null)
                TxtThermiqueLargeur.Text = t.LabelWidth.ToString("0.#", CultureInfo.InvariantCulture);
            if (TxtThermiqueHauteur != null)
                TxtThermiqueHauteur.Text = t.LabelHeight.ToString("0.#", CultureInfo.InvariantCulture);

            // Custom mode never reads a stored label size; it recomputes it from these page,
            // margin, gap and grid values, so the reloaded label size can differ from the saved
            // one. The format 0.# keeps at most one decimal with a dot, so 42.42 reloads as 42.4
            // and 210.0 as 210, and GetDouble parses the dot back under the invariant culture.
            if (TxtLargeurPapier != null)
                TxtLargeurPapier.Text = t.PageWidth.ToString("0.#", CultureInfo.InvariantCulture);
            if (TxtHauteurPapier != null)
                TxtHauteurPapier.Text = t.PageHeight.ToString("0.#", CultureInfo.InvariantCulture);
            // Grid counts use default integer formatting, which GetInt parses back with the same
            // culture.
            if (TxtColonnes != null)
                TxtColonnes.Text = t.Columns.ToString();
            if (TxtLignes != null)
                TxtLignes.Text = t.Rows.ToString();
            if (TxtMargeSup != null)
                TxtMargeSup.Text = t.MarginTop.ToString("0.#", CultureInfo.InvariantCulture);
            if (TxtMargeBas != null)
                TxtMargeBas.Text = t.MarginBottom.ToString("0.#", CultureInfo.InvariantCulture);
            if (TxtMargeGauche != null)
                TxtMargeGauche.Text = t.MarginLeft.ToString("0.#", CultureInfo.InvariantCulture);
            if (TxtMargeDroite != null)
                TxtMargeDroite.Text = t.MarginRight.ToString("0.#", CultureInfo.InvariantCulture);
            if (TxtEcartHoriz != null)
                TxtEcartHoriz.Text = t.GapHoriz.ToString("0.#", CultureInfo.InvariantCulture);
            if (TxtEcartVertic != null)
                TxtEcartVertic.Text = t.GapVertic.ToString("0.#", CultureInfo.InvariantCulture);
            
            // Cleared before the constructor raises _isLoaded and calls UpdatePreview, so later
            // user edits redraw normally.
            _isUpdatingText = false;
        }

        /// <summary>
        /// Makes visible only the panel matching the checked radio button, then redraws. The early
        /// return covers events raised before these controls are assigned.
        /// </summary>
        private void PaperType_Changed(object sender, RoutedEventArgs e)
        {
            if (RadioThermique == null || PanelThermique == null || PanelPersonnalise == null || PanelModele == null) return;

            // Each comparison uses == true because IsChecked is a nullable bool; an unchecked or
            // null state collapses the panel.
            PanelThermique.Visibility = RadioThermique.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelModele.Visibility = RadioModele.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelPersonnalise.Visibility = RadioPersonnalise.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            UpdatePreview();
        }

        /// <summary>
        /// Every text change triggers a full redraw, unless the change came from code that set
        /// _isUpdatingText.
        /// </summary>
        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingText) return;
            UpdatePreview();
        }

        /// <summary>
        /// Redraws whatever mode is active. UpdatePreview only reads the combo in model mode, so a
        /// selection change in any other mode just repeats the current drawing.
        /// </summary>
        private void ComboModeles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>
        /// Parses a millimetre value and falls back to defaultValue when the box is missing or its
        /// text does not parse. Commas are turned into dots first, so both "12,5" and "12.5" give
        /// 12.5 under the invariant culture. A value with a thousands comma such as "1,234.5"
        /// becomes "1.234.5" and falls back. Empty text also falls back, while negative numbers are
        /// accepted here and left for UpdatePreview's checks.
        /// </summary>
        private double GetDouble(TextBox tb, double defaultValue)
        {
            if (tb != null && double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double result)) return result;
            return defaultValue;
        }

        /// <summary>
        /// Parses grid counts with the current culture and no comma handling, so "3.0" or "3,0"
        /// fall back to defaultValue. Zero and negative counts are returned as parsed and rejected
        /// later by UpdatePreview.
        /// </summary>
        private int GetInt(TextBox tb, int defaultValue)
        {
            if (tb != null && int.TryParse(tb.Text, out int result)) return result;
            return defaultValue;
        }

        /// <summary>
        /// Writes computed text into a box without letting Input_TextChanged redraw. The comparison
        /// skips writes that would change nothing, so an unchanged value raises no text change at
        /// all.
        /// </summary>
        private void SetTextSilently(TextBox tb, string text)
        {
            if (tb != null && tb.Text != text)
            {
                _isUpdatingText = true;
                tb.Text = text;
                _isUpdatingText = false;
            }
        }

        /// <summary>
        /// Central recompute-and-draw routine, called from the constructor and from every input
        /// handler. It gathers the layout for the active mode, rejects any non-positive size or
        /// count, and records the accepted values in the _current* fields. It then rebuilds the
        /// canvas: the paper, one dashed rectangle per label that fits, and dimension lines for the
        /// paper width and height.
        /// </summary>
        private void UpdatePreview()
        {
            // During construction, or when the canvas is not available, neither the drawing nor
            // the _current* fields change.
            if (!_isLoaded || PreviewCanvas == null) return;

            // The canvas is cleared before validation. An invalid layout therefore leaves it empty
            // rather than still showing the previous drawing, while the _current* fields keep the
            // previous valid layout.
            PreviewCanvas.Children.Clear();

            // Valeurs par defaut si non initialisees
            double paperWidth = 210;
            double paperHeight = 297;
            // Label size starts at 0 so that model mode with no selected item fails the check
            // below and draws nothing.
            double labelWidth = 0;
            double labelHeight = 0;
            int cols = 1;
            int rows = 1;
            double marginTop = 0;
            double marginLeft = 0;
            double marginBottom = 0;
            double marginRight = 0;
            double gapHoriz = 0;
            double gapVertic = 0;

            // Thermal mode is a single label covering the whole page. Margins and gaps stay 0
            // whatever the custom fields contain.
            if (RadioThermique.IsChecked == true)
            {
                // Unparsable width or height falls back to 60 x 35 mm. Zero or negative entries
                // are kept and make the layout invalid below.
                paperWidth = GetDouble(TxtThermiqueLargeur, 60);
                paperHeight = GetDouble(TxtThermiqueHauteur, 35);
                // Because the label equals the paper, the validation below only needs the thermal
                // width and height to be positive.
                labelWidth = paperWidth;
                labelHeight = paperHeight;
                cols = 1;
                rows = 1;
            }
            else
            {
                // Model mode copies every dimension from the selected catalogue entry unchanged;
                // nothing is derived here.
                if (RadioModele != null && RadioModele.IsChecked == true)
                {
                    // The type pattern also filters out a null selection. In that case every value
                    // keeps its initial default, and the zero label size gets the layout rejected.
                    if (ComboModeles.SelectedItem is LabelTemplateDef model)
                    {
                        paperWidth = model.PageWidth;
                        paperHeight = model.PageHeight;
                        labelWidth = model.LabelWidth;
                        labelHeight = model.LabelHeight;
                        cols = model.Columns;
                        rows = model.Rows;
                        marginTop = model.MarginTop;
                        marginBottom = model.MarginBottom;
                        marginLeft = model.MarginLeft;
                        marginRight = model.MarginRight;
                        gapHoriz = model.GapHoriz;
                        gapVertic = model.GapVertic;

                        // Unlike the invariant formatting used elsewhere, these interpolated
                        // strings use the current culture, so the decimal separator follows system
                        // settings. For BC-40 (5 columns, 13 rows) the layout line reads 5 col. x
                        // 13 lig. (65 étiquettes/page).
                        if (TxtFormat != null)
                        {
                            TxtFormat.Text = $"Dimensions : {model.PageWidth:0.#} x {model.PageHeight:0.#} mm";
                            TxtAgencement.Text = $"Disposition : {model.Columns} col. x {model.Rows} lig. ({model.Columns * model.Rows} étiquettes/page)";
                            TxtPopularite.Text = model.Popularity;
                            TxtUsage.Text = model.Usage;
                        }
                    }
                }
                else
                {
                    // Personnalise
                    paperWidth = GetDouble(TxtLargeurPapier, 210);
                    // Paper, grid, margins and gaps come from the text boxes, each with its own
                    // fallback for unparsable text; only the label size is derived.
                    paperHeight = GetDouble(TxtHauteurPapier, 297);
                    
                    cols = GetInt(TxtColonnes, 3);
                    rows = GetInt(TxtLignes, 7);
                    
                    marginTop = GetDouble(TxtMargeSup, 15.1);
                    marginBottom = GetDouble(TxtMargeBas, 15.1);
                    marginLeft = GetDouble(TxtMargeGauche, 7.2);
                    marginRight = GetDouble(TxtMargeDroite, 7.2);
                    gapHoriz = GetDouble(TxtEcartHoriz, 2.5);
                    gapVertic = GetDouble(TxtEcartVertic, 0);
                    
                    // Without this guard the size would be divided by a zero count. With it, a
                    // non-positive count leaves the label size at 0; the clamp below lifts that to
                    // 1, and the count check further down then rejects the layout.
                    if (cols > 0 && rows > 0)
                    {
                        // The width left after both margins and the gaps between columns is shared
                        // equally. With 210 mm paper, 7.2 mm side margins, a 2.5 mm gap and 3
                        // columns: (210 - 7.2 - 7.2 - 2.5 x 2) / 3 = 190.6 / 3 ≈ 63.5 mm.
                        labelWidth = (paperWidth - marginLeft - marginRight - (gapHoriz * (cols - 1))) / cols;
                        // Same rule vertically: 297 mm paper, 15.1 mm top and bottom margins, no
                        // gap and 7 rows give 266.8 / 7 ≈ 38.1 mm.
                        labelHeight = (paperHeight - marginTop - marginBottom - (gapVertic * (rows - 1))) / rows;
                    }
                    
                    // When margins and gaps use up the paper, the derived size would be zero or
                    // negative. Clamping to 1 mm keeps such layouts valid, so they are drawn and
                    // stored as 1 mm labels rather than rejected.
                    if (labelWidth < 1) labelWidth = 1;
                    if (labelHeight < 1) labelHeight = 1;

                    // The derived size is shown with one decimal, written silently so that it does
                    // not trigger another preview; the Run elements show the same figures inline.
                    SetTextSilently(TxtLargeurEtiquette, labelWidth.ToString("0.0", CultureInfo.InvariantCulture));
                    SetTextSilently(TxtHauteurEtiquette, labelHeight.ToString("0.0", CultureInfo.InvariantCulture));
                    if (RunLargeur != null) RunLargeur.Text = labelWidth.ToString("0.0", CultureInfo.InvariantCulture);
                    if (RunHauteur != null) RunHauteur.Text = labelHeight.ToString("0.0", CultureInfo.InvariantCulture);
                }
            }

            // Gate for storing and drawing. On failure the method returns with an empty canvas and
            // the _current* fields untouched, so BtnSuivant_Click saves the last valid layout
            // instead of the invalid input.
            if (paperWidth <= 0 || paperHeight <= 0 || cols <= 0 || rows <= 0 || labelWidth <= 0 || labelHeight <= 0)
                return;
            
            // Stocker les valeurs actuelles pour les utiliser au moment du clic sur Suivant
            _currentPaperWidth = paperWidth;
            // Stored before any drawing, so these fields match the layout being drawn.
            _currentPaperHeight = paperHeight;
            _currentLabelWidth = labelWidth;
            _currentLabelHeight = labelHeight;
            _currentCols = cols;
            _currentRows = rows;
            _currentMarginTop = marginTop;
            _currentMarginBottom = marginBottom;
            _currentMarginLeft = marginLeft;
            _currentMarginRight = marginRight;
            _currentGapHoriz = gapHoriz;
            _currentGapVertic = gapVertic;
            
            // Couleurs premium
            var paperFill = new SolidColorBrush(Colors.White);
            var paperStroke = new SolidColorBrush(Color.FromRgb(203, 213, 225)); // Slate 300
            var labelFill = new SolidColorBrush(Colors.White);
            var labelStroke = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // Slate 400

            // Bordure élargie pour laisser la place aux cotations
            double borderOffset = 35;
            // The canvas is the paper plus 35 units on every side. That border holds the dimension
            // lines drawn 18 units outside the top and right edges; an A4 sheet gives a 280 x 367
            // canvas.
            PreviewCanvas.Width = paperWidth + (borderOffset * 2);
            PreviewCanvas.Height = paperHeight + (borderOffset * 2);

            // 1. Dessiner le papier physique (Ombre et fond blanc)
            var paperRect = new Rectangle
            {
                Width = paperWidth,
                Height = paperHeight,
                Fill = paperFill,
                Stroke = paperStroke,
                StrokeThickness = 0.5,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 15,
                    ShadowDepth = 4,
                    Opacity = 0.08,
                    Color = Colors.Black
                }
            };
            // Every paper coordinate is shifted by borderOffset, so a canvas position equals
            // borderOffset plus the millimetre position on the page.
            Canvas.SetLeft(paperRect, borderOffset);
            Canvas.SetTop(paperRect, borderOffset);
            // Added first, so the label rectangles and dimension lines added later sit above it in
            // the canvas drawing order.
            PreviewCanvas.Children.Add(paperRect);

            // 2. Dessiner les contours de chaque étiquette
            double startX = marginLeft;
            // By default the grid starts at the top and left margins; the next two blocks may
            // replace these starting points to centre the grid.
            double startY = marginTop;

            // Centrer automatiquement les étiquettes si les marges Haut/Gauche et Bas/Droite sont absentes (0)
            if (marginLeft == 0 && marginRight == 0 && paperWidth > 0)
            {
                // Centring applies only when both margins on an axis are 0 and the grid fits. For
                // BC-40, 5 columns of 38 mm with no gap take 190 mm, so the grid starts (210 -
                // 190) / 2 = 10 mm from the left. A grid wider than the paper keeps its start at
                // 0.
                double totalLabelsWidth = cols * labelWidth + System.Math.Max(0, cols - 1) * gapHoriz;
                if (totalLabelsWidth <= paperWidth)
                {
                    startX = (paperWidth - totalLabelsWidth) / 2.0;
                }
            }

            if (marginTop == 0 && marginBottom == 0 && paperHeight > 0)
            {
                // Same rule vertically. BC-40 has 2 mm top and bottom margins, so it is not
                // centred and starts 2 mm down. BC-36 has 0 margins and 10 rows of 29.4 mm = 294
                // mm, so it starts (297 - 294) / 2 = 1.5 mm down.
                double totalLabelsHeight = rows * labelHeight + System.Math.Max(0, rows - 1) * gapVertic;
                if (totalLabelsHeight <= paperHeight)
                {
                    startY = (paperHeight - totalLabelsHeight) / 2.0;
                }
            }

            // Rows form the outer loop and columns the inner one; each label steps by its own size
            // plus the gap.
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // For the third column (col = 2) of BC-40: 35 + 10 + 2 x (38 + 0) = 121 on the
                    // canvas.
                    double x = borderOffset + startX + (col * (labelWidth + gapHoriz));
                    double y = borderOffset + startY + (row * (labelHeight + gapVertic));

                    // Labels that would cross the right or bottom paper edge are not drawn. The
                    // 0.1 tolerance keeps a label whose edge falls on the paper edge, such as the
                    // fourth 52.5 mm column of BC-36 ending at exactly 210 mm, even if rounding in
                    // the sum pushes it marginally past.
                    if (x + labelWidth <= borderOffset + paperWidth + 0.1 && y + labelHeight <= borderOffset + paperHeight + 0.1)
                    {
                        var labelRect = new Rectangle
                        {
                            Width = labelWidth,
                            Height = labelHeight,
                            Stroke = labelStroke,
                            StrokeThickness = 0.5,
                            StrokeDashArray = new DoubleCollection { 4, 4 }, // Pointillé
                            RadiusX = 2.5, // Coins arrondis doux
                            RadiusY = 2.5,
                            Fill = labelFill
                        };

                        Canvas.SetLeft(labelRect, x);
                        Canvas.SetTop(labelRect, y);
                        PreviewCanvas.Children.Add(labelRect);
                    }
                }
            }

            // 3. Axes de cotation / flèches premium
            DrawCotation(borderOffset, borderOffset, borderOffset + paperWidth, borderOffset, 0, -18, $"{paperWidth:0.0} mm", true);
            // The call above draws the paper width 18 units above the top edge, and this one draws
            // the height 18 units right of the right edge, both inside the 35-unit border.
            // Individual labels get no dimension lines.
            DrawCotation(borderOffset + paperWidth, borderOffset, borderOffset + paperWidth, borderOffset + paperHeight, 18, 0, $"{paperHeight:0.0} mm", true);
        }

        /// <summary>
        /// Draws one dimension line: the segment from start to end moved by (offsetX, offsetY), a
        /// diagonal tick at each end, and a text centred on the segment. isMain selects a thicker
        /// line, larger ticks and larger text. Orientation is decided from the unshifted start and
        /// end Y values.
        /// </summary>
        private void DrawCotation(double startX, double startY, double endX, double endY, double offsetX, double offsetY, string text, bool isMain = false)
        {
            var cotColor = new SolidColorBrush(Color.FromRgb(59, 130, 246)); // Azur
            // Both calls on this page pass isMain, so they use a 0.6 line and 3-unit ticks;
            // otherwise the values would be 0.4 and 2.
            double lineThickness = isMain ? 0.6 : 0.4;
            double delta = isMain ? 3.0 : 2.0;

            // Shifting both ends by the same offset keeps the segment parallel to the measured
            // edge; for the paper width the line runs at y = 35 - 18 = 17.
            double x1 = startX + offsetX;
            double y1 = startY + offsetY;
            double x2 = endX + offsetX;
            double y2 = endY + offsetY;

            // Trait d'axe
            PreviewCanvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = cotColor, StrokeThickness = lineThickness });

            // Segments whose Y ends differ by less than 0.1 count as horizontal; everything else,
            // diagonals included, is treated as vertical.
            bool isHorizontal = System.Math.Abs(startY - endY) < 0.1;
            var textBackColor = new SolidColorBrush(Color.FromRgb(15, 23, 42)); // Slate 900 for premium dark text bg

            // Each tick runs from (x - delta, y + delta) to (x + delta, y - delta), a 45 degree
            // slash through the end point reaching 3 units each way when isMain is set. Both
            // orientations draw the same slash.
            if (isHorizontal)
            {
                // Flèches / Ticks
                PreviewCanvas.Children.Add(new Line { X1 = x1 - delta, Y1 = y1 + delta, X2 = x1 + delta, Y2 = y1 - delta, Stroke = cotColor, StrokeThickness = lineThickness + 0.2 });
                PreviewCanvas.Children.Add(new Line { X1 = x2 - delta, Y1 = y2 + delta, X2 = x2 + delta, Y2 = y2 - delta, Stroke = cotColor, StrokeThickness = lineThickness + 0.2 });
            }
            else
            {
                // Flèches / Ticks
                PreviewCanvas.Children.Add(new Line { X1 = x1 - delta, Y1 = y1 + delta, X2 = x1 + delta, Y2 = y1 - delta, Stroke = cotColor, StrokeThickness = lineThickness + 0.2 });
                PreviewCanvas.Children.Add(new Line { X1 = x2 - delta, Y1 = y2 + delta, X2 = x2 + delta, Y2 = y2 - delta, Stroke = cotColor, StrokeThickness = lineThickness + 0.2 });
            }

            // The dark background covers the part of the line under the text so the blue figures
            // stay readable.
            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = isMain ? 7 : 5.5,
                Foreground = cotColor,
                Background = textBackColor,
                Padding = new Thickness(1.5, 0, 1.5, 0),
                FontWeight = FontWeights.SemiBold
            };
            // Measuring with unbounded space fills DesiredSize with the text's natural size before
            // layout, which the centring below needs.
            textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            if (isHorizontal)
            {
                // The text is centred on the segment midpoint horizontally and on the line
                // vertically.
                Canvas.SetLeft(textBlock, x1 + (x2 - x1) / 2 - textBlock.DesiredSize.Width / 2);
                Canvas.SetTop(textBlock, y1 - textBlock.DesiredSize.Height / 2);
            }
            else
            {
                // RenderTransform rotates around the element's top-left corner without affecting
                // layout, so after a -90 degree turn the text extends upward and to the right of
                // its anchor. Placing the anchor height/2 left of the line centres it across the
                // line. Placing it width/2 below the midpoint makes the text span equally above
                // and below the midpoint.
                textBlock.RenderTransform = new RotateTransform(-90);
                Canvas.SetLeft(textBlock, x1 - textBlock.DesiredSize.Height / 2);
                Canvas.SetTop(textBlock, y1 + (y2 - y1) / 2 + textBlock.DesiredSize.Width / 2);
            }
            // Added last, so the text and its background are painted over the axis line and the
            // ticks.
            PreviewCanvas.Children.Add(textBlock);
        }

        /// <summary>
        /// Saves the layout into the shared session template and moves on to the design step. The
        /// template object is modified in place, so the values stay in the session even when the
        /// hosting window is not a MainWindow and no navigation happens.
        /// </summary>
        private void BtnSuivant_Click(object sender, RoutedEventArgs e)
        {
            var template = BarcodeSession.CurrentTemplate;
            // Paper type follows the active mode. A catalogue model passes on its own type, so
            // thermal catalogue entries are saved as Thermique and reopen in thermal mode through
            // LoadTemplate. Model mode with nothing selected saves Personnalise.
            if (RadioThermique.IsChecked == true)
            {
                template.PaperType = "Thermique";
            }
            else if (RadioModele != null && RadioModele.IsChecked == true)
            {
                if (ComboModeles.SelectedItem is LabelTemplateDef model)
                {
                    template.PaperType = model.PaperType;
                }
                else
                {
                    template.PaperType = "Personnalise";
                }
            }
            else
            {
                template.PaperType = "Personnalise";
            }

            // Dimensions come from the last valid preview, not from the text boxes, so input that
            // failed validation is never saved.
            template.PageWidth = _currentPaperWidth;
            template.PageHeight = _currentPaperHeight;
            template.LabelWidth = _currentLabelWidth;
            template.LabelHeight = _currentLabelHeight;
            template.Columns = _currentCols;
            template.Rows = _currentRows;
            template.MarginTop = _currentMarginTop;
            template.MarginLeft = _currentMarginLeft;
            template.MarginBottom = _currentMarginBottom;
            template.MarginRight = _currentMarginRight;
            template.GapHoriz = _currentGapHoriz;
            template.GapVertic = _currentGapVertic;

            // Window.GetWindow returns null when the control is not hosted in a window, in which
            // case the pattern match fails and nothing further happens.
            if (Window.GetWindow(this) is MainWindow mw)
            {
                mw.NavigateToDesignCodeBarres();
            }
        }

        /// <summary>
        /// Replaces the main content with a new ImprimerArticlesPage instance. Nothing from this
        /// page is written to the session template on this path, so unsaved edits are dropped.
        /// </summary>
        private void BtnRetour_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mw)
            {
                mw.MainContent.Content = new ImprimerArticlesPage();
            }
        }
    }
}
