/*
 * Builds the WPF elements that mark ultrasonic defects and probe angles on a drawing canvas, and
 * provides two static text parsers. CreerVisuelDefaut returns a Canvas anchored at the defect
 * point. It holds either a red dot scaled by dB or, for the NV class, a rotated red line, followed
 * by a leader line and a numbered bubble whose drag handlers keep the leader attached.
 * CreerAnnotationSonde returns a fixed label above a stem. Both read the exam-mode flag from
 * _context.CurrentSettings once, when they build the element, so changing the mode later does not
 * alter elements already built.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using static MiniVectorDraw.MainWindow;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using FontStyles = System.Windows.FontStyles;
using FontWeights = System.Windows.FontWeights;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace MiniVectorDraw
{
    // =================================================================
    // MODULE ULTRASCAN (UT)
    // =================================================================

    /// <summary>
    /// Module de gestion des contrôles par ultrasons (Ultrascan).
    /// Ce module calcule la physique des ondes, le champ proche et le faisceau.
    /// </summary>
    public partial class UTModule
    {
        // =================================================================
        // 1. VISUEL DÉFAUT (GRAPHISME ROND ROUGE)
        // =================================================================

        private FrameworkElement CreerVisuelDefaut(Point pos, string numero, string classification, double angleIncidenceDeg, double tailleMm, double dbVal, double deltaVal)
        {
            // 1. Vérification Mode Examen (Simple calcul, pas de lecture de fichier)
            bool isExam = (_context.CurrentSettings != null && _context.CurrentSettings.IsExamMode);

            // Turning off hit testing in exam mode makes the whole marker, including its invisible
            // symbol, ignore the mouse.
            Canvas container = new Canvas { IsHitTestVisible = !isExam };

            // --- PARAMÈTRES D'APPARENCE ---
            double scaleFactor = 1.0;
            // The class test ignores case and surrounding spaces, so " nv " selects the line
            // symbol, while null or empty text falls through to the dot.
            bool isNv = !string.IsNullOrEmpty(classification) && classification.Trim().ToUpper() == "NV";

            if (!isNv)
            {
                // Size grows linearly with dB: 20 dB gives 1.5 and 0 dB gives 1.0. Anything at or
                // below -28 dB is clamped to 0.3, so the dot never shrinks to nothing.
                scaleFactor = 1.0 + (dbVal / 40.0);
                if (scaleFactor < 0.3) scaleFactor = 0.3;
            }

            // --- SYMBOLE ---
            Shape symbole;

            if (isNv)
            {
                // The line is built vertical, so adding 90 plus the delta turns it to the
                // incidence angle; 45° with a delta of 0 rotates it by 135°.
                double renderAngle = angleIncidenceDeg + 90 + deltaVal;
                // The line runs from -rayonPixel/2 to +rayonPixel/2, so its total length is
                // tailleMm times this factor and it is centred on the defect point; 10 mm gives
                // about 37.8 units.
                double rayonPixel = tailleMm * Constants.PxPerMm;
                double diametreTrait = 2;

                // Hitbox
                var hitbox = new Line
                {
                    X1 = 0,
                    Y1 = -rayonPixel / 2,
                    X2 = 0,
                    Y2 = rayonPixel / 2,
                    Stroke = Brushes.Transparent,
                    StrokeThickness = 20,
                    RenderTransform = new RotateTransform(renderAngle)
                };
                // This transparent, 20-unit-thick copy widens the area that registers mouse hits.
                // RotateTransform turns around (0,0), the midpoint of both lines, so the hitbox
                // and the red line stay aligned.
                Canvas.SetLeft(hitbox, 0);
                Canvas.SetTop(hitbox, 0);
                container.Children.Add(hitbox);

                // Trait Rouge
                var line = new Line
                {
                    X1 = 0,
                    Y1 = -rayonPixel / 2,
                    X2 = 0,
                    Y2 = rayonPixel / 2,
                    Stroke = Brushes.Red,
                    StrokeThickness = diametreTrait,
                    RenderTransform = new RotateTransform(renderAngle)
                };
                symbole = line;
                Canvas.SetLeft(symbole, 0);
                Canvas.SetTop(symbole, 0);
            }
            else
            {
                // The base diameter of 2 is scaled by the dB factor: at 20 dB the dot is 2 × 1.5 ×
                // 3.7795 ≈ 11.3 units across.
                double diametrePixel = 2.0 * scaleFactor * Constants.PxPerMm;
                symbole = new Ellipse
                {
                    Width = diametrePixel,
                    Height = diametrePixel,
                    Fill = Brushes.Red,
                    Stroke = Brushes.Black,
                    StrokeThickness = 0.5 * scaleFactor
                };
                // Offsetting by half the diameter centres the dot on the container origin, which
                // is the defect point.
                Canvas.SetLeft(symbole, -diametrePixel / 2);
                Canvas.SetTop(symbole, -diametrePixel / 2);
            }

            // En mode examen, on rend le symbole invisible
            if (isExam) symbole.Opacity = 0.0;
            // In exam mode the symbol stays in the tree at zero opacity, so the marker keeps its
            // place but shows nothing.
            container.Children.Add(symbole);

            // En mode Examen, on s'arrête ici (Pas de bulle, pas de curseur)
            if (isExam)
            {
                Canvas.SetLeft(container, pos.X);
                Canvas.SetTop(container, pos.Y);
                // Both return paths set the same very high z-index, so markers stack above
                // siblings with lower values.
                Panel.SetZIndex(container, 2147483547);
                return container;
            }

            // --- LONGUEUR DE LA LIGNE ---
            double LIGNE_LONGUEUR_FIXE = 100;

            // --- LIGNE DE RENVOI ---
            var ligneRenvoi = new Line
            {
                X1 = 0,
                Y1 = 0,
                X2 = 0,
                Y2 = LIGNE_LONGUEUR_FIXE,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Opacity = 1,
                IsHitTestVisible = false
            };
            // The leader starts at the defect point and first ends 100 units below, where the
            // bubble's top edge sits. It is not hit-testable, so clicks pass through to the
            // bubble.
            container.Children.Add(ligneRenvoi);

            // --- BULLE ---
            double diametre = 20;
            // The transparent background makes the whole 20-unit square, not just the drawn
            // circle, react to the mouse.
            Canvas bulleGroup = new Canvas
            {
                Width = diametre,
                Height = diametre,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };

            var ellipse = new Ellipse
            {
                Width = diametre,
                Height = diametre,
                Fill = Brushes.White,
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };
            bulleGroup.Children.Add(ellipse);

            // The top padding of 3 pushes the number down inside the 20-unit square. Hit testing
            // is off so that presses reach bulleGroup.
            var texte = new TextBlock
            {
                Text = numero,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Center,
                Width = diametre,
                Height = diametre,
                Padding = new Thickness(0, 3, 0, 0),
                IsHitTestVisible = false
            };
            bulleGroup.Children.Add(texte);

            Canvas.SetLeft(bulleGroup, -(diametre / 2));
            Canvas.SetTop(bulleGroup, LIGNE_LONGUEUR_FIXE); // Positionné à la fin de la ligne
            container.Children.Add(bulleGroup);

            // --- INTERACTION BULLE ---
            bool isDragging = false;
            // The handlers below capture isDragging and clickOffset, so each marker keeps its own
            // drag state.
            Point clickOffset = new Point(0, 0);

            bulleGroup.MouseLeftButtonDown += (s, e) =>
            {
                isDragging = true;
                // Storing where inside the bubble the press happened lets the move handler
                // subtract it, so the bubble does not jump to put its corner under the cursor.
                clickOffset = e.GetPosition(bulleGroup);
                // Capture keeps MouseMove and MouseLeftButtonUp arriving even if the cursor leaves
                // the bubble during a fast drag. Setting Handled stops the press from routing up
                // to parent elements.
                bulleGroup.CaptureMouse();
                e.Handled = true;
            };

            bulleGroup.MouseMove += (s, e) =>
            {
                if (isDragging)
                {
                    // Positions are relative to the container, whose origin is the defect point,
                    // so they serve directly as the bubble's Canvas offsets.
                    Point parentPos = e.GetPosition(container);
                    double newLeft = parentPos.X - clickOffset.X;
                    double newTop = parentPos.Y - clickOffset.Y;
                    Canvas.SetLeft(bulleGroup, newLeft);
                    Canvas.SetTop(bulleGroup, newTop);
                    // The leader's end follows the bubble's top centre: a bubble moved to (30, 80)
                    // gives a leader ending at (40, 80).
                    ligneRenvoi.X2 = newLeft + diametre / 2;
                    ligneRenvoi.Y2 = newTop;
                }
            };

            bulleGroup.MouseLeftButtonUp += (s, e) =>
            {
                isDragging = false;
                // Releasing capture returns mouse input to normal hit testing; otherwise the
                // bubble would keep receiving every mouse event.
                bulleGroup.ReleaseMouseCapture();
                e.Handled = true;
            };

            Canvas.SetLeft(container, pos.X);
            Canvas.SetTop(container, pos.Y);
            Panel.SetZIndex(container, 2147483547);

            return container;
        }

        // =================================================================
        // 2. ANNOTATION DE SONDE (angle en degrés)
        // =================================================================

        private FrameworkElement CreerAnnotationSonde(Point pos, string texteAngle)
        {
            // Si mode examen, on retourne juste un conteneur vide non interactif
            if (_context.CurrentSettings != null && _context.CurrentSettings.IsExamMode)
            {
                // In exam mode the caller still gets an element, but it is empty and has no
                // position, so nothing is drawn.
                return new Canvas { IsHitTestVisible = false };
            }

            Canvas container = new Canvas { IsHitTestVisible = false };

            TextBlock txt = new TextBlock
            {
                Text = texteAngle,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black,
                Background = Brushes.Transparent
            };
            // The text starts 10 units left of the point and 55 above it, which places it over the
            // crossbar at -40.
            Canvas.SetLeft(txt, -10);
            Canvas.SetTop(txt, -55);
            container.Children.Add(txt);

            // The stem rises 40 units from the probe point and is topped by a 16-unit crossbar
            // centred on it.
            var lineTop = new Line { X1 = -8, Y1 = -40, X2 = 8, Y2 = -40, Stroke = Brushes.Black, StrokeThickness = 1 };
            container.Children.Add(lineTop);

            var lineDown = new Line { X1 = 0, Y1 = 0, X2 = 0, Y2 = -40, Stroke = Brushes.Black, StrokeThickness = 1 };
            container.Children.Add(lineDown);

            Canvas.SetLeft(container, pos.X);
            Canvas.SetTop(container, pos.Y);

            return container;
        }

        // --- Helpers de Validation ---
        internal static bool gp(string angleTxt)
        {
            if (string.IsNullOrWhiteSpace(angleTxt)) return false;
            // Returns true only when the text parses to a value within 0.1 of zero. The degree
            // sign is removed and commas become dots first, so "0,05°" gives true and "-0.2" gives
            // false, while "1.234,5" becomes "1.234.5", fails to parse and gives false.
            if (double.TryParse(angleTxt.Replace("°", "").Replace(",", ".").Trim(),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val))
            {
                return Math.Abs(val) < 0.1;
            }
            return false;
        }

        internal static double gs(string val, double def = 0)
        {
            if (string.IsNullOrWhiteSpace(val)) return def;
            // Uses the same normalisation as gp; NumberStyles.Any already allows leading and
            // trailing whitespace. "12,5°" yields 12.5, while empty, whitespace-only or
            // unparseable text such as "abc" yields def.
            if (!double.TryParse(val.Replace("°", "").Replace(",", "."),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double res)) return def;
            return res;
        }

        // --- DTO Physique ---
        private class ParametresPhysiques
        {
            public bool IsZero;
            public double Velocity;
            public double DiameterMm;
            public double FreqHz;
            public double LambdaM = 0;
            public double TanGamma = 0;
            public double ChampProcheMm = 0;
            public double GainFactor;
        }

        private class DefautPhysique
        {
            /// <summary>
            /// Unset properties take the defaults below, for instance a radius of 3, a reference
            /// amplitude of 1.0 and a delta of 90.
            /// </summary>
            public Point Position { get; set; }
            public double Rayon { get; set; } = 3;
            public string ID { get; set; }
            public FrameworkElement Visuel { get; set; }
            public FrameworkElement FaisceauVisuel { get; set; }
            public double AmplitudeRef { get; set; } = 1.0;
            public double Delta { get; set; } = 90.0;
            public double Angle { get; set; } = 0;
            public string Classification { get; set; }
            public double Orientation { get; set; } = 0.0;
            public double dB { get; set; } = 0.0;
        }
    }
}
