/*
 * Shows read-only details for a list of canvas elements in two tabs: formatted property text and
 * an SVG text box. The target list is set by the constructor, UpdateInfo or UpdateInfoList, and
 * each of them then calls RefreshDisplay. RefreshDisplay chooses the title, gets the property text
 * from GetDetailedProperties (which formats colours through GetBrushInfo) and fills the SVG tab.
 * With several targets, only the first one's properties are listed. The window stays above other
 * windows and can open on a chosen tab.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MiniVectorDraw;

namespace MiniVectorDraw
{
    public partial class InspectorWindow : Window
    {
        /// <summary>
        /// The list is stored by reference and not copied, so UpdateInfo(null) clears the same list
        /// object the caller passed to the constructor or UpdateInfoList.
        /// </summary>
        private List<FrameworkElement> _targetElements = new List<FrameworkElement>();

        public InspectorWindow(List<FrameworkElement> targetElements, int initialTabIndex = 0)
        {
            InitializeComponent();
            _targetElements = targetElements;
            RefreshDisplay();
            this.Topmost = true;

            // An out-of-range index is ignored and the default tab stays selected; with the two
            // tabs, -1 or 2 leave the properties tab shown.
            if (initialTabIndex >= 0 && initialTabIndex < TabsControl.Items.Count)
            {
                TabsControl.SelectedIndex = initialTabIndex;
            }
        }

        /// <summary>
        /// A non-null element replaces the target with a new one-item list; null empties the
        /// current list, which puts the window in its no-target state.
        /// </summary>
        public void UpdateInfo(FrameworkElement element = null)
        {
            if (element != null)
                _targetElements = new List<FrameworkElement> { element };
            else
                _targetElements.Clear();
            RefreshDisplay();
        }

        public void UpdateInfoList(List<FrameworkElement> elements)
        {
            _targetElements = elements;
            RefreshDisplay();
        }

        private void RefreshDisplay()
        {
            // An empty or null target resets all three text areas and returns, so the indexing
            // below always has at least one element.
            if (_targetElements == null || _targetElements.Count == 0)
            {
                TxtTitle.Text = "Inspecteur : Aucun élément ciblé.";
                TxtProperties.Text = "Aucun élément ciblé.";
                TxtSvgCode.Text = "";
                return;
            }

            var first = _targetElements[0];

            // Titre
            if (_targetElements.Count > 1)
            {
                // For example, three selected Rectangle elements give the title "Inspecteur :
                // Rectangle (+2 autres)".
                TxtTitle.Text = $"Inspecteur : {first.GetType().Name} (+{_targetElements.Count - 1} autres)";
                TxtProperties.Text = $"Sélection multiple ({_targetElements.Count} éléments).\n\n" +
                                     "Affichage des propriétés du premier élément :\n" +
                                     GetDetailedProperties(first);
            }
            else
            {
                string typeName = first.GetType().Name;
                // A DimensionTag or ConcentricArcTag in Tag replaces the WPF class name, but only
                // in the title; the property text still shows the class name.
                if (first.Tag is DimensionTag) typeName = "Cotation";
                if (first.Tag is ConcentricArcTag) typeName = "Arc Concentrique";

                TxtTitle.Text = $"Inspecteur : {first.Name} ({typeName})";
                TxtProperties.Text = GetDetailedProperties(first);
            }

            TxtSvgCode.Text = GenerateSvgCode(_targetElements);
        }

        /// <summary>
        /// Builds plain text in three parts: general data for any element, then at most one
        /// specific section, then rendering data. The specific section is chosen by Tag first and
        /// element class second, so a Shape tagged as a dimension or arc gets that section instead
        /// of the shape section.
        /// </summary>
        private string GetDetailedProperties(FrameworkElement element)
        {
            StringBuilder sb = new StringBuilder();
            bool isDimension = element.Tag is DimensionTag;
            bool isConcentric = element.Tag is ConcentricArcTag;

            // 1. Infos Générales
            sb.AppendLine("## Général");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Nom : \t\t{element.Name}");
            sb.AppendLine($"Type WPF : \t{element.GetType().Name}");
            bool isLocked = BaseAdorner.GetIsLocked(element);
            sb.AppendLine($"Verrouillé : \t{(isLocked ? "OUI" : "Non")}");

            // Canvas.GetLeft and GetTop return NaN when no position was set, and that case is
            // shown as 0.
            double x = Canvas.GetLeft(element);
            double y = Canvas.GetTop(element);
            sb.AppendLine($"Position X : \t{(double.IsNaN(x) ? "0" : x.ToString("F1"))}");
            sb.AppendLine($"Position Y : \t{(double.IsNaN(y) ? "0" : y.ToString("F1"))}");
            // ActualWidth and ActualHeight come from layout, so they are 0 until the element has
            // been measured and arranged.
            sb.AppendLine($"Largeur : \t{element.ActualWidth:F1}");
            sb.AppendLine($"Hauteur : \t{element.ActualHeight:F1}");
            sb.AppendLine();

            // 2. Propriétés Spécifiques
            if (isDimension)
            {
                if (element.Tag is DimensionTag dim)
                {
                    sb.AppendLine("## Propriétés Cotation");
                    sb.AppendLine("----------------------------------------");
                    sb.AppendLine($"Type : \t\t{dim.Type}");
                    sb.AppendLine($"Point 1 : \t{dim.Point1.X:F0}, {dim.Point1.Y:F0}");
                    sb.AppendLine($"Point 2 : \t{dim.Point2.X:F0}, {dim.Point2.Y:F0}");
                    // Straight-line distance between the two points, whatever dim.Type is; for
                    // example (0,0) and (30,40) give 50.00 px.
                    double d = Math.Sqrt(Math.Pow(dim.Point2.X - dim.Point1.X, 2) + Math.Pow(dim.Point2.Y - dim.Point1.Y, 2));
                    sb.AppendLine($"Valeur : \t{d:F2} px");
                    sb.AppendLine();
                }
            }
            else if (isConcentric)
            {
                if (element.Tag is ConcentricArcTag arc)
                {
                    sb.AppendLine("## Propriétés Arc Concentrique");
                    sb.AppendLine("----------------------------------------");
                    sb.AppendLine($"Centre : \t{arc.Center.X:F0}, {arc.Center.Y:F0}");
                    sb.AppendLine($"Rayon X : \t{arc.RadiusX:F1}");
                    sb.AppendLine($"Rayon Y : \t{arc.RadiusY:F1}");
                    sb.AppendLine($"Flèche Début : \t{arc.IsStartArrow}");
                    sb.AppendLine($"Flèche Fin : \t{arc.IsEndArrow}");
                    sb.AppendLine();
                }
            }
            else if (element is System.Windows.Controls.Image img)
            {
                sb.AppendLine("## Propriétés Image");
                sb.AppendLine("----------------------------------------");
                if (img.Source is BitmapSource src)
                {
                    sb.AppendLine($"Source : \t{src.PixelWidth} x {src.PixelHeight} pixels");
                    sb.AppendLine($"Format : \t{src.Format}");
                    if (img.Source.ToString().StartsWith("file:///"))
                    {
                        sb.AppendLine($"Chemin : \t{System.IO.Path.GetFileName(img.Source.ToString())}");
                    }
                }
                sb.AppendLine($"Étirement : \t{img.Stretch}");
                sb.AppendLine();
            }
            else if (element is System.Windows.Controls.TextBlock tb)
            {
                sb.AppendLine("## Propriétés Texte");
                sb.AppendLine("----------------------------------------");
                sb.AppendLine($"Contenu : \t\"{tb.Text}\"");
                sb.AppendLine($"Police : \t{tb.FontFamily.Source}");
                sb.AppendLine($"Taille : \t{tb.FontSize:F1}");
                sb.AppendLine($"Style : \t{tb.FontStyle} / {tb.FontWeight}");
                sb.AppendLine($"Couleur : \t{GetBrushInfo(tb.Foreground)}");
                sb.AppendLine();
            }
            else if (element is Shape shape)
            {
                sb.AppendLine("## Apparence Forme");
                sb.AppendLine("----------------------------------------");
                sb.AppendLine($"Contour : \t{GetBrushInfo(shape.Stroke)}");
                sb.AppendLine($"Remplissage : \t{GetBrushInfo(shape.Fill)}");

                double px = shape.StrokeThickness;
                // Converts at 96 px per inch and 25.4 mm per inch; a 2 px stroke shows as 0.53 mm.
                double mm = (px * 25.4) / 96.0;
                sb.AppendLine($"Épaisseur : \t{px:F2} px ({mm:F2} mm)");

                // An empty dash array is reported as solid, the same as a null one.
                if (shape.StrokeDashArray != null && shape.StrokeDashArray.Count > 0)
                    sb.AppendLine($"Pointillés : \t{string.Join(",", shape.StrokeDashArray)}");
                else
                    sb.AppendLine("Pointillés : \tSolide");

                // Géométrie Path
                if (shape is Path path)
                {
                    // On convertit explicitement le résultat en Tags ici
                    if (path.Tag is Tags pTag)
                        sb.AppendLine($"Géométrie : \tPath ({pTag.Kind})");
                    else
                        sb.AppendLine("Géométrie : \tPath complexe");
                }
                else if (shape is Polyline poly)
                {
                    // Only the vertex count is shown, not the coordinates.
                    sb.AppendLine($"Points : \t{poly.Points.Count} sommets");
                }

                sb.AppendLine();
            }

            // 3. Transformations & Effets
            sb.AppendLine("## Rendu & Effets");
            sb.AppendLine("----------------------------------------");
            // P0 formats the 0 to 1 opacity as a whole percentage in the current culture, so 0.5
            // shows as 50 percent.
            sb.AppendLine($"Opacité : \t{element.Opacity:P0}");
            sb.AppendLine($"Visibilité : \t{element.Visibility}");

            // Transform.Identity is compared by reference, so a separate transform that does
            // nothing still enters this block; transform types not listed below, such as
            // TranslateTransform, add no line.
            if (element.RenderTransform != null && element.RenderTransform != Transform.Identity)
            {
                if (element.RenderTransform is RotateTransform rot)
                    sb.AppendLine($"Rotation : \t{rot.Angle:F1}°");
                else if (element.RenderTransform is ScaleTransform st)
                    sb.AppendLine($"Échelle : \t{st.ScaleX:F2} x {st.ScaleY:F2}");
                else if (element.RenderTransform is TransformGroup)
                    sb.AppendLine("Transform : \tGroupe (Complexe)");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Solid colours become #AARRGGBB text; half-transparent red (A 128, R 255) gives
        /// "#80FF0000" followed by a 50 percent opacity note, while a fully opaque colour shows the
        /// hex code alone.
        /// </summary>
        private string GetBrushInfo(Brush brush)
        {
            if (brush == null) return "Aucun";
            if (brush is SolidColorBrush scb)
            {
                string hex = $"#{scb.Color.A:X2}{scb.Color.R:X2}{scb.Color.G:X2}{scb.Color.B:X2}";
                if (scb.Color.A < 255) return $"{hex} (Opacité: {scb.Color.A / 255.0:P0})";
                return hex;
            }
            // Only image and linear gradient brushes get a label; any other brush, such as a
            // radial gradient, falls back to its class name.
            if (brush is ImageBrush) return "Image/Texture";
            if (brush is LinearGradientBrush) return "Dégradé";
            return brush.GetType().Name;
        }


        /// <summary>
        /// The SVG of the inspected elements, framed on their combined bounds as Save as SVG does.
        /// </summary>
        private string GenerateSvgCode(List<FrameworkElement> elements)
        {
            try
            {
                return SvgService.GenerateSvgString(elements, SvgService.CalculateBoundsInternal(elements));
            }
            catch (Exception ex)
            {
                return "Erreur SVG : " + ex.Message;
            }
        }

        /// <summary>
        /// Reading this gives an index that can be passed back as initialTabIndex to reopen the
        /// window on the same tab.
        /// </summary>
        public int SelectedTabIndex
        {
            get { return TabsControl.SelectedIndex; }
            set { TabsControl.SelectedIndex = value; }
        }
    }
}
