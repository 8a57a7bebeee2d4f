/*
 * Provides stateless geometry helpers: points on ellipses, circles and cubic Bézier curves, angles
 * and distances between points, rotation about a center, angle normalisation, bounding boxes, and
 * arc length to angle conversion. Every method is a pure function of its arguments, so call order
 * never matters. Angles are in degrees and go through Math.Cos, Math.Sin and Math.Atan2 in WPF's
 * Y-down coordinates. A positive angle therefore turns clockwise on screen, with 0° pointing right
 * and 90° pointing down. GetAngleFromPoint and GetPointOnEllipse share this convention, so an
 * angle read by one can be fed back into the other.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace MiniVectorDraw
{
    public static class Maths
    {
        // === CONSTANTS ===
        private const double DegToRad = Math.PI / 180.0;
        private const double RadToDeg = 180.0 / Math.PI;

        /// <summary>
        /// Calcule un point X,Y sur une ellipse à partir d'un angle donné.
        /// </summary>
        public static (double X, double Y) GetPointOnEllipse(double centerX, double centerY, double radiusX, double radiusY, double angleDegrees)
        {
            // Uses the polar form of the ellipse, r(θ) = rx·ry / √((ry·cosθ)² + (rx·sinθ)²), so
            // the point lies on the ray at the true angle from the center rather than at the
            // parametric angle. With rx = 100 and ry = 50, 0° gives r = 50 and scale = 100, so (cx
            // + 100, cy); 90° gives r ≈ 100 and scale = 50, so (cx, cy + 50).
            double angleRad = angleDegrees * DegToRad;
            double y = radiusY * Math.Cos(angleRad);
            double x = radiusX * Math.Sin(angleRad);
            double r = Math.Sqrt(y * y + x * x);

            // r is zero when both radii are zero, or when one radius is zero at an angle where the
            // other term also vanishes (ry = 0 at 0°); the center is returned instead of dividing
            // by zero.
            if (r == 0) return (centerX, centerY);

            double scale = radiusX * radiusY / r;
            double finalX = centerX + scale * Math.Cos(angleRad);
            double finalY = centerY + scale * Math.Sin(angleRad);

            return (finalX, finalY);
        }

        /// <summary>
        /// Calcule l'angle (en degrés) d'un point par rapport au centre de l'ellipse
        /// </summary>
        public static double GetAngleFromPoint(double centerX, double centerY, double pointX, double pointY)
        {
            double deltaX = pointX - centerX;
            double deltaY = pointY - centerY;

            // Math.Atan2 donne des angles en radians (-PI à PI)
            double angle = Math.Atan2(deltaY, deltaX) * RadToDeg;

            // On normalise pour avoir 0-360 comme sur une montre
            if (angle < 0)
            {
                // Atan2 covers (-180°, 180°], so one addition of 360 maps every negative into [0,
                // 360). A point straight above the center (deltaX 0, deltaY -10) gives -90,
                // returned as 270; a point on the center gives 0.
                angle += 360;
            }

            return angle;
        }

        /// <summary>
        /// Calcule la distance euclidienne entre deux points (x1, y1) et (x2, y2).
        /// Formule : sqrt((x2 - x1)² + (y2 - y1)²)
        /// </summary>
        public static double Distance(double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Calcule la distance euclidienne entre deux points.
        /// Utilise le théorème de Pythagore : d = √((x₂ - x₁)² + (y₂ - y₁)²).
        /// </summary>
        /// <param name="point1">Le premier point (ex: position de la souris)</param>
        /// <param name="point2">Le second point (ex: centre de la roue)</param>
        /// <returns>La distance absolue en pixels (toujours positif).</returns>
        public static double GetDistance(Point point1, Point point2)
        {
            return Math.Sqrt(Math.Pow(point1.X - point2.X, 2) + Math.Pow(point1.Y - point2.Y, 2));
        }

        /// <summary>
        /// Fais tourner un point autour d'un centre selon un angle donné.
        /// </summary>
        /// <param name="pointToRotate">Le point à modifier</param>
        /// <param name="centerX">Coordonnée X du centre de rotation</param>
        /// <param name="centerY">Coordonnée Y du centre de rotation</param>
        /// <param name="angleInDegrees">L'angle en degrés (0-360)</param>
        /// <returns>Le nouveau point après rotation</returns>
        public static Point RotatePoint(Point pointToRotate, double centerX, double centerY, double angleInDegrees)
        {
            // Conversion en radians
            double angleInRadians = angleInDegrees * DegToRad;

            // Example: rotating (10, 0) about (0, 0) by 90° gives about (0, 10), which lies below
            // the center on a Y-down canvas, i.e. a clockwise turn.
            double cosTheta = Math.Cos(angleInRadians);
            double sinTheta = Math.Sin(angleInRadians);

            // Formule de rotation matricielle
            double x = (pointToRotate.X - centerX) * cosTheta - (pointToRotate.Y - centerY) * sinTheta;
            double y = (pointToRotate.X - centerX) * sinTheta + (pointToRotate.Y - centerY) * cosTheta;

            // On reporte la position absolue (car Math.cos donne une position relative au centre 0,0)
            return new Point(x + centerX, y + centerY);
        }

        /// <summary>
        /// Calcule les coordonnées d'un point sur un cercle à un angle donné (sens horaire avec zéro à droite).
        /// </summary>
        public static Point GetPointOnCircle(Point center, double radius, double angleDegrees)
        {
            double angleRad = angleDegrees * DegToRad;
            return new Point(
                center.X + radius * Math.Cos(angleRad),
                center.Y + radius * Math.Sin(angleRad)
            );
        }

        /// <summary>
        /// Recadre un angle pour qu'il soit toujours entre 0 et 360 degrés.
        /// </summary>
        public static double NormalizeAngle(double angle)
        {
            // C# % keeps the sign of the dividend, so -30 % 360 is -30 and needs the +360 to
            // become 330, while 725 becomes 5; results stay in [0, 360).
            double a = angle % 360;
            return a < 0 ? a + 360 : a;
        }

        /// <summary>
        /// amount is not clamped: 0 returns start, 1 returns end, and values outside 0..1
        /// extrapolate; start 10, end 20, amount 0.25 gives 12.5.
        /// </summary>
        public static double Lerp(double start, double end, double amount) => start + (end - start) * amount;

        /// <summary>
        /// Calcule un nouveau point (x, y) à partir d'un point de départ, 
        /// d'une distance et d'un angle donnés. (Principe du Cercle)
        /// </summary>
        /// <returns>Un Tuple (X, Y) représentant les coordonnées du point calculé.</returns>
        public static (double X, double Y) GetPointFromDistanceAngle(double startX, double startY, double distance, double angleDegrees)
        {
            // Conversion des degrés en Radians (requis par Math.Cos et Math.Sin)
            double angleRad = angleDegrees * DegToRad;

            // Calcul du decalage en X et Y
            double x = startX + distance * Math.Cos(angleRad);
            // Same computation as GetPointOnCircle but returning a tuple; a negative distance
            // places the point on the opposite side of the start.
            double y = startY + distance * Math.Sin(angleRad);

            return (x, y);
        }

        /// <summary>
        /// Calcule les bornes (BBox) brutes d'un ensemble de points sans aucune marge.
        /// </summary>
        /// <param name="points">La liste des coordonnées (X, Y).</param>
        /// <returns>Un tuple contenant minX, minY, maxX, maxY.</returns>
        public static (double minX, double minY, double maxX, double maxY) GetRawBounds(IEnumerable<(double X, double Y)> points)
        {
            // double.MinValue is the most negative double, so the first point always sets all four
            // values. With no points the initial values come back unchanged (min above max), so
            // callers need to detect empty input themselves; a single point gives a zero-size box,
            // and NaN coordinates fail every comparison and are skipped.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            foreach (var p in points)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Converts a physical linear distance (arc length) into an angular displacement in degrees.
        /// Formula: θ(°) = (arcLength / radius) × (180 / π)
        /// </summary>
        /// <param name="radius">The rotation radius of the point from the center.</param>
        /// <param name="arcLength">The physical linear distance traveled by the point along the curve.</param>
        /// <returns>The angular displacement in degrees. Returns 0 if radius is zero to prevent division by zero.</returns>
        public static double GetAngularDisplacement(double radius, double arcLength)
        {
            // Example: radius 100 and arc length 50 give 0.5 rad, about 28.65°; a negative arc
            // length yields a negative angle.
            if (radius <= 0) return 0;
            return (arcLength / radius) * RadToDeg;
        }

        /// <summary>
        /// Computes the required angular offset to displace a point by a specific physical distance along its circular arc.
        /// </summary>
        /// <param name="radius">The rotation radius of the point.</param>
        /// <param name="distance">The physical linear distance to displace.</param>
        /// <returns>The angle offset in degrees (sign of the distance preserved).</returns>
        public static double GetAngleOffsetForDistance(double radius, double distance)
        {
            // Gives the same value as GetAngularDisplacement, because d·360 / (2πr) equals (d /
            // r)·(180 / π); radius 100 and distance 50 again give about 28.65°.
            if (radius <= 0) return 0;

            // Use the formula: angle = (d * 360) / (2 * PI * r)
            return (distance * 360.0) / (2 * Math.PI * radius);
        }

        /// <summary>
        /// Calcule les coordonnées d'un point sur une courbe de Bézier cubique classique.
        /// </summary>
        /// <param name="p0">Le point de départ</param>
        /// <param name="p1">La première poignée de contrôle</param>
        /// <param name="p2">La deuxième poignée de contrôle</param>
        /// <param name="p3">Le point d'arrivée</param>
        /// <param name="t">Le paramètre d'avancement sur la courbe (de 0.0 à 1.0)</param>
        /// <returns>Un objet Point représentant les coordonnées calculées</returns>
        public static Point GetPointOnCubicBezier(Point p0, Point p1, Point p2, Point p3, double t)
        {
            // The Bernstein weights u³, 3u²t, 3ut² and t³ always sum to 1, so t = 0 returns p0, t
            // = 1 returns p3 and t = 0.5 gives (p0 + 3·p1 + 3·p2 + p3) / 8. t is not clamped, so
            // values outside 0..1 extend the curve past its end points.
            double u = 1.0 - t;
            double t2 = t * t;
            double u2 = u * u;
            double u3 = u2 * u;
            double t3 = t2 * t;

            double x = u3 * p0.X + 3 * u2 * t * p1.X + 3 * u * t2 * p2.X + t3 * p3.X;
            double y = u3 * p0.Y + 3 * u2 * t * p1.Y + 3 * u * t2 * p2.Y + t3 * p3.Y;

            return new Point(x, y);
        }
    }
}
