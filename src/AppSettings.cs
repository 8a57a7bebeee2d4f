/*
 * User preferences saved as JSON in the per-user settings file (MainWindow.CONFIG_FILE_NAME).
 * InitSettings reads it at start, LoadSettings copies the values into the window's fields and
 * SaveConfig writes them back. LoadSettings copies most values without a check, so every default
 * below matches the initial value of the field it feeds. WindowState is the int value of
 * System.Windows.WindowState; the text enums are stored as numbers.
 */
using System.Collections.Generic;
using System.Windows;

namespace MiniVectorDraw
{
    public class AppSettings
    {
        // Explorateur
        public string ModelsDirectoryPath { get; set; } = "";
        public string ImagesDirectoryPath { get; set; } = "";
        public bool ShowExplorerPanel { get; set; } = true;
        public bool IsExplorerPinned { get; set; } = true;
        public List<string> TreeExpandedPaths { get; set; } = new List<string>();
        public List<string> TreeImagesExpandedPaths { get; set; } = new List<string>();
        public double ExplorerZoomLevel { get; set; } = 1.0;

        // Options (fenêtre Paramètres)
        public bool IsInspectorEnabled { get; set; } = false;
        public bool IsToolTipVisible { get; set; } = true;
        public bool IsPedagogicalMode { get; set; } = false;
        public bool IsExamMode { get; set; } = false;
        public string AngularUnit { get; set; } = "Mm";

        // Inspecteur (NaN = pas encore placé)
        public double InspectorLeft { get; set; } = double.NaN;
        public double InspectorTop { get; set; } = double.NaN;
        public double InspectorWidth { get; set; } = 550;
        public double InspectorHeight { get; set; } = 400;
        public int InspectorTabIndex { get; set; } = 0;

        // Fenêtre principale (NaN = position et taille par défaut)
        public double WindowLeft { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        public double WindowWidth { get; set; } = double.NaN;
        public double WindowHeight { get; set; } = double.NaN;
        public int WindowState { get; set; } = 0;

        // Couleurs (#AARRGGBB)
        public string StrokeColorHex { get; set; } = "#FF000000";
        public string FillColorHex { get; set; } = "#00FFFFFF";
        public bool UseFillColor { get; set; } = false;

        // Style de trait
        public double Thickness { get; set; } = 3.0;
        public List<double>? DashArray { get; set; } = null;
        public string StartCapTag { get; set; } = "Round";
        public string EndCapTag { get; set; } = "Round";
        public double SmoothingTolerance { get; set; } = 10;

        // Police et texte
        public string DefaultFontFamily { get; set; } = "Calibri";
        public double DefaultFontSize { get; set; } = 12;
        public string DefaultFontWeight { get; set; } = "Normal";
        public string DefaultFontStyle { get; set; } = "Normal";
        public bool DefaultUnderline { get; set; } = false;
        public bool DefaultStrikethrough { get; set; } = false;
        public TextAlignment DefaultTextAlignment { get; set; } = TextAlignment.Left;
        public VerticalAlignment DefaultVerticalAlignment { get; set; } = VerticalAlignment.Top;
        public TextWrapping DefaultTextWrapping { get; set; } = TextWrapping.NoWrap;

        // Zone d'impression (0 = aucune)
        public double PrintAreaWidthPx { get; set; } = 0;
        public double PrintAreaHeightPx { get; set; } = 0;

        // Cotations
        public double CurrentScaleFactor { get; set; } = 1.0;
        public double DimensionStrokeMultiplier { get; set; } = 1.0;
        public bool DimensionScaleText { get; set; } = true;

        // Derniers sous-outils choisis
        public string LastRectangleSubTool { get; set; } = "Rectangle";
        public string LastEllipseSubTool { get; set; } = "Cercle";
        public string LastArcSubTool { get; set; } = "Arc";
        public string LastDimSubTool { get; set; } = "DimLinear";
        public string LastPolySubTool { get; set; } = "Polyligne";
        public string LastBezierSubTool { get; set; } = "BezierQuad";
    }
}
