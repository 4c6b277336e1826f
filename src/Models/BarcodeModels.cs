/*
 * Defines a label-sheet design, persists lists of them as indented JSON in a file under the user's
 * application-data folder, and keeps one in-memory session list that is loaded once and written
 * back whole. The session's static constructor loads through the repository, which gives default
 * elements to any loaded template that has none; the session then fills in a colour where the
 * stored one is empty. A failed load is remembered so that the next save first copies the
 * unreadable file to a timestamped backup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;

namespace BelviTec.Models
{
    /// <summary>
    /// With the defaults, three 63.5-wide columns, two 2.5 gaps and 7.2 side margins add up to
    /// 209.9 against PageWidth 210, and seven 38.1-tall rows with 15.1 top and bottom margins add
    /// up to 296.9 against PageHeight 297.
    /// </summary>
    public class BarcodeTemplate
    {
        // string id and name declared below at Identity Section
        public double MarginTop { get; set; } = 15.1;
        public double MarginLeft { get; set; } = 7.2;
        public double MarginRightLabel { get; set; } = 2.5;
        public double MarginBottomLabel { get; set; } = 0.0;
        public double MarginBottom { get; set; } = 15.1;
        public double MarginRight { get; set; } = 7.2;
        public double GapVertic { get; set; } = 0.0;
        public double GapHoriz { get; set; } = 2.5;

        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Nouveau Modèle";
        public string PaperType { get; set; } = "Personnalise";
        public double PageWidth { get; set; } = 210.0;
        public double PageHeight { get; set; } = 297.0;
        public double LabelWidth { get; set; } = 63.5;
        public double LabelHeight { get; set; } = 38.1;
        public int Columns { get; set; } = 3;
        public int Rows { get; set; } = 7;
        public List<BarcodeDesignElement> Elements { get; set; } = new List<BarcodeDesignElement>();
        public string HexColor { get; set; } = "#10B981"; // Màu ngẫu nhiên cho bo viền sidebar

        /// <summary>
        /// Runs on every construction, including when System.Text.Json builds an instance while
        /// loading, so a loaded template first gets a random colour and the default elements, then
        /// values present in the JSON replace them.
        /// </summary>
        public BarcodeTemplate()
        {
            AssignRandomColor();
            InitializeDefaultElements();
        }

        public void AssignRandomColor()
        {
            var colors = new[] { "#10B981", "#3B82F6", "#F59E0B", "#EF4444", "#8B5CF6", "#EC4899", "#06B6D4", "#F97316" };
            var rnd = new Random(Guid.NewGuid().GetHashCode());
            HexColor = colors[rnd.Next(colors.Length)];
        }

        public void InitializeDefaultElements()
        {
            // A non-empty list is left alone, so repeat calls are harmless; a null or empty list
            // becomes name text, a Code 128 barcode, bold price text and a smaller categories
            // line.
            if (Elements != null && Elements.Count > 0) return;
            Elements = new List<BarcodeDesignElement>
            {
                new BarcodeDesignElement { Type = "Text",    Content = "{{name}}",       X = 15, Y = 10,  Width = 250, Height = 30, FontSize = 12, IsBold = false, TextAlignment = "Center", FontFamily = "Segoe UI" },
                new BarcodeDesignElement { Type = "Barcode", Content = "{{barcode}}",    X = 40, Y = 45,  Width = 200, Height = 55, BarcodeFormat = "Code 128" },
                new BarcodeDesignElement { Type = "Text",    Content = "{{price}}",      X = 15, Y = 110, Width = 250, Height = 25, FontSize = 10, IsBold = true,  TextAlignment = "Center", FontFamily = "Segoe UI" },
                new BarcodeDesignElement { Type = "Text",    Content = "{{categories}}", X = 15, Y = 138, Width = 250, Height = 22, FontSize = 8,  IsBold = false, TextAlignment = "Center", FontFamily = "Segoe UI" }
            };
        }
    }

    public static class BarcodeTemplateRepository
    {
        private static readonly string _dataFilePath;
        private static readonly JsonSerializerOptions _serializerOptions = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>
        /// Set when reading or parsing the file throws; SaveTemplates reads it to back the file up
        /// once before overwriting it.
        /// </summary>
        private static bool _loadFailed;

        static BarcodeTemplateRepository()
        {
            string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Falls back to the application's base directory when no application-data folder is
            // reported; CreateDirectory does nothing if the folder already exists.
            if (string.IsNullOrEmpty(baseFolder)) baseFolder = AppDomain.CurrentDomain.BaseDirectory;
            string appDataPath = System.IO.Path.Combine(baseFolder, "BelviTec", "Data");
            Directory.CreateDirectory(appDataPath);
            _dataFilePath = System.IO.Path.Combine(appDataPath, "barcode_templates.json");
        }

        public static List<BarcodeTemplate> LoadTemplates()
        {
            // A missing file is not a failure: it returns an empty list without setting
            // _loadFailed.
            if (!File.Exists(_dataFilePath)) return new List<BarcodeTemplate>();
            try
            {
                string json = File.ReadAllText(_dataFilePath);
                var list = JsonSerializer.Deserialize<List<BarcodeTemplate>>(json) ?? new List<BarcodeTemplate>();

                // Validation/Healing after loading from JSON
                foreach (var tpl in list)
                {
                    // Needed because the deserializer assigns a stored empty array over the
                    // constructor's defaults.
                    if (tpl.Elements == null || tpl.Elements.Count == 0)
                    {
                        tpl.InitializeDefaultElements();
                    }
                }

                return list;
            }
            catch { _loadFailed = true; return new List<BarcodeTemplate>(); }
        }

        public static void SaveTemplates(IEnumerable<BarcodeTemplate> templates)
        {
            // Serializes before touching the disk, so a serialization exception leaves the file
            // and the backup flag unchanged.
            string json = JsonSerializer.Serialize(templates, _serializerOptions);
            // Keeps a copy of a file that could not be loaded before it is replaced.
            if (_loadFailed && File.Exists(_dataFilePath))
            {
                // The backup path appends a local-time yyyyMMddHHmmss stamp and .bak; clearing the
                // flag means later saves overwrite without copying.
                File.Copy(_dataFilePath, _dataFilePath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak");
                _loadFailed = false;
            }
            File.WriteAllText(_dataFilePath, json);
        }
    }

    /// <summary>
    /// Session locale en mémoire liant les modèles sauvegardés et le template actuellement édité.
    /// </summary>
    public static class BarcodeSession
    {
        public static ObservableCollection<BarcodeTemplate> SavedTemplates { get; }
        /// <summary>
        /// Starts as a fresh default template that is not a member of SavedTemplates.
        /// </summary>
        public static BarcodeTemplate CurrentTemplate { get; set; } = new BarcodeTemplate();

        static BarcodeSession()
        {
            SavedTemplates = new ObservableCollection<BarcodeTemplate>();
            foreach (var tpl in BarcodeTemplateRepository.LoadTemplates())
            {
                // A colour read from JSON is kept; only a null or empty one is replaced.
                if (string.IsNullOrEmpty(tpl.HexColor)) tpl.AssignRandomColor();
                SavedTemplates.Add(tpl);
            }
        }

        public static void SaveAll()
        {
            BarcodeTemplateRepository.SaveTemplates(SavedTemplates);
        }
    }

    /// <summary>
    /// Modèle de planche d'étiquettes proposé dans la configuration (dimensions en mm).
    /// </summary>
    public class LabelTemplateDef
    {
        /// <summary>
        /// Mirrors BarcodeTemplate's geometry without MarginRightLabel or MarginBottomLabel, and
        /// every number defaults to zero.
        /// </summary>
        public string Category { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Usage { get; set; } = string.Empty;
        public string Popularity { get; set; } = string.Empty;
        public string PaperType { get; set; } = string.Empty;
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }
        public double LabelWidth { get; set; }
        public double LabelHeight { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public double GapHoriz { get; set; }
        public double GapVertic { get; set; }
    }
}
