/*
 * Holds one page button's number and selection state for a pager, and derives its background, text
 * and border colors from that state. The colors are strings computed on each read from IsSelected,
 * so they have no state of their own and always agree with it.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.Printing;
using System.Reflection.Metadata.Ecma335;
using System.Text.Json.Serialization;
using System.Web;
using BelviTec.Models;
using Microsoft.Win32;
using QuestPDF.Drawing.Exceptions;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Drawing;
using SQLite;
using ZXing.Rendering;
using Match = System.Text.RegularExpressions.Match;
using Rectangle = System.Drawing.Rectangle;
using Regex = System.Text.RegularExpressions.Regex;
using System.Resources;
using System.Security.Policy;

namespace BelviTec.Views
{
    public class PageNumberModel
    {
        public int Number { get; set; }           // Display number
        public bool IsSelected { get; set; }      // Selected state

        // Derived colors
        public string Background => IsSelected ? "#4F46E5" : "White";     // Selected = Indigo, else White
        /// <summary>
        /// With IsSelected true, the text is White on the #4F46E5 background; otherwise it is
        /// #1A1D1F on White.
        /// </summary>
        public string Foreground => IsSelected ? "White" : "#1A1D1F";     // Text white if selected, else black
        /// <summary>
        /// When selected, the border uses the same color as the background, so it blends into the
        /// fill.
        /// </summary>
        public string BorderBrush => IsSelected ? "#4F46E5" : "#EFEFEF";  // Border color
    }
}
