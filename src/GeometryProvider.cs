/*
 * Builds WPF geometry for a drawing surface: a circular arc through three points, a clockwise
 * elliptical arc around a centre, a straight segment, and filled four-point arrowheads for their
 * ends. Each shape is returned as one GeometryGroup. The three-point arc falls back to the
 * straight-segment builder when its points are collinear. Every arrowhead is made the same way: a
 * head pointing along +X with its tip at the origin is rotated to the direction of travel and
 * moved onto the end point. A separate routine thins a freehand polyline by distance, joins the
 * remaining points with quadratic Bézier segments through their midpoints, and returns the frozen
 * geometry inside a Path.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MiniVectorDraw
{
	// ---------------------
	// УТИЛІТАРНИЙ КЛАС: Провайдер геометрії для малювання.
	// ---------------------

	internal class GeometryProvider
	{
        /// <summary>
        /// Створення геометрії дуги через три точки (2 сегменти).
        /// Creates arc geometry through three points (2 segments).
        /// </summary>
		public static Geometry CreateArcGeometry(Point p1, Point p2, Point p3,
			bool startArrow = false, bool endArrow = false, double thickness = 2.0)
		{
			// The group holds the arc and up to two arrowheads, so the caller receives a single
			// Geometry.
			var group = new GeometryGroup();

			// 1. Перевірка на лінійність / Check if points are collinear (straight line)
			double den = 2 * (p1.X * (p2.Y - p3.Y) + p2.X * (p3.Y - p1.Y) + p3.X * (p1.Y - p2.Y));
			// This expression is the negative of the cross product computed below, and den equals
			// twice that cross product, so passing the test keeps den away from zero before the
			// divisions. Points that are nearly collinear still pass and give a very distant
			// centre and a huge radius.
			if (Math.Abs((p2.Y - p1.Y) * (p3.X - p2.X) - (p2.X - p1.X) * (p3.Y - p2.Y)) < 0.001)
			{
				// Якщо точки на одній лінії, малюємо просто лінію зі стрілками 
				// If collinear, draw a simple line with arrows
				return CreateArrowGeometry(p1, p3, thickness, startArrow, endArrow);
			}

			// 2. Знаходимо Центр Арки (Окружність)
			// Формула перетину перпендикулярів / Circumcenter formula
			double numX = (p1.X * p1.X + p1.Y * p1.Y) * (p2.Y - p3.Y) +
							(p2.X * p2.X + p2.Y * p2.Y) * (p3.Y - p1.Y) +
							(p3.X * p3.X + p3.Y * p3.Y) * (p1.Y - p2.Y);

			double numY = (p1.X * p1.X + p1.Y * p1.Y) * (p3.X - p2.X) +
							(p2.X * p2.X + p2.Y * p2.Y) * (p1.X - p3.X) +
							(p3.X * p3.X + p3.Y * p3.Y) * (p2.X - p1.X);

			// Worked example: p1=(0,0), p2=(1,1), p3=(2,0) give den=-4, numX=-4 and numY=0, so the
			// centre is (1,0) and r is 1. The cross product is -2 there, so the sweep is
			// Counterclockwise.
			double cX = numX / den;
			double cY = numY / den;
			Point centerPt = new Point(cX, cY);
			// All three points are the same distance from the circumcentre, so measuring to p1
			// alone is enough.
			double r = Maths.GetDistance(centerPt, p1); // Радіус / Radius

			// 3. Визначаємо напрямок дуги (Sweep Direction)
			// Векторний добуток / Cross product
			double cross = (p2.X - p1.X) * (p3.Y - p2.Y) - (p2.Y - p1.Y) * (p3.X - p2.X);

			// SweepDirection: Counterclockwise (0) or Clockwise (1)
			SweepDirection sweep = cross < 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;

			// Clockwise multiplier (+1 or -1) for orthogonal vectors
			// Множник для ортогональних векторів (+1 або -1)
			bool isClockwise = (sweep == SweepDirection.Clockwise);

			// --- Arrow Generation ---
			// --- Генерація стрілки ---
			// tip: tip of the arrow, centerPt: center of the arc to determine the tangent angle
			// tip: кінчик стрілки, centerPt: центр арки для визначення кута дотичної
			Geometry CreateHead(Point tip, Point centerPt, bool isStartTip)
			{
				// Радіальний вектор (від центра до кінчика) / Radial vector
				double vecX = tip.X - centerPt.X;
				double vecY = tip.Y - centerPt.Y;

				// Ортогональний вектор (дотичний до кола) / Orthogonal vector (tangent to circle)
				// Для Clockwise: (-y, x) ; Для CCW: (y, -x)
				double multiplier = isClockwise ? 1 : -1;

				// Вектор "Вперед" по руху / Forward motion vector
				double moveX = -vecY * multiplier;
				// The forward vector is the radius turned a quarter turn, with its sign set by the
				// sweep. For a tip at (r,0) from the centre with Clockwise, this gives (0,r), an
				// angle of π/2, which points down the screen.
				double moveY = vecX * multiplier;

				double angleRad = Math.Atan2(moveY, moveX);

				// Start arrow forward point is opposite to perimeter forward
				// Стрілка на початку "дивиться" назад по руху, тому кут +PI
				if (isStartTip) angleRad += Math.PI;

				// The head length is three times the stroke thickness but never under 8: thickness
				// 2 gives 8, and thickness 4 gives 12.
				double s = thickness * 3;
				if (s < 8) s = 8;

				// The tip is at the origin, the barbs are at (-s, ±0.4s), and the notch at (-0.7s,
				// 0) gives the head its swept-back outline.
				var pts = new Point[] {
				new Point(0,0), new Point(-1*s, -0.4*s), new Point(-0.7*s, 0), new Point(-1*s, 0.4*s)
			};

				// Обертання XY по Z / XY rotation around Z
				for (int i = 0; i < pts.Length; i++)
				{
					// Each point is rotated by angleRad about the tip, then moved so the tip lands
					// on tip.
					double x = pts[i].X, y = pts[i].Y;
					double rx = x * Math.Cos(angleRad) - y * Math.Sin(angleRad);
					double ry = x * Math.Sin(angleRad) + y * Math.Cos(angleRad);
					pts[i] = new Point(rx + tip.X, ry + tip.Y);
				}

				var g = new PathGeometry();
				var f = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
				f.Segments.Add(new LineSegment(pts[1], true));
				f.Segments.Add(new LineSegment(pts[2], true));
				f.Segments.Add(new LineSegment(pts[3], true));
				g.Figures.Add(f);
				RenderOptions.SetEdgeMode(g, EdgeMode.Unspecified);
				return g;
			}

			// --- Дуга / Arc ---
			var arcGeo = new PathGeometry();
			// The figure is left open, so no chord is drawn from p3 back to p1.
			var fArc = new PathFigure { StartPoint = p1, IsClosed = false };

			// Малюємо через p2 до p3 (дуга як 2 сегменти)
			// Draw through p2 to p3 (arc as 2 segments)
			// A sub-arc is large when the third point and the centre lie on opposite sides of its chord.
			static double Side(Point a, Point b, Point q) => (b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X);
			bool large1 = Side(p1, p2, p3) * Side(p1, p2, centerPt) < 0;
			bool large2 = Side(p2, p3, p1) * Side(p2, p3, centerPt) < 0;
			fArc.Segments.Add(new ArcSegment(p2, new Size(r, r), 0, large1, sweep, true));
			// The arc is drawn as p1 to p2, then p2 to p3, each with radius r, no rotation,
			// its own isLargeArc flag and the shared sweep.
			fArc.Segments.Add(new ArcSegment(p3, new Size(r, r), 0, large2, sweep, true));

			arcGeo.Figures.Add(fArc);
			group.Children.Add(arcGeo);

			if (startArrow) group.Children.Add(CreateHead(p1, centerPt, true));
			if (endArrow) group.Children.Add(CreateHead(p3, centerPt, false));

			return group;
		}


		/// <summary>
		/// Створення еліптичної дуги (якщo Rx != Ry)
		/// </summary>
		public static Geometry CreateConcentricArcGeometry(
			Point center,
			Point startPoint,
			Point endPoint,
			double radiusX,
			double radiusY,
			bool startArrow = false,
			bool endArrow = false,
			double thickness = 2.0)
		{
			// Локальна функція малювання стрілки (адаптована для еліпсів)
			// Local function to draw arrow (adapted for ellipses)
			Geometry CreateArrowHead(Point tip, double angleDeg, bool isStart)
			{
				// Початковий кут + 90 градусів для напрямку руху
				// Initial angle + 90 for movement direction
				double angleRad = (angleDeg * (Math.PI / 180)) + (Math.PI / 2);
				// Adding a quarter turn to the radial angle gives a tangent direction, and the
				// start head gets a further half turn so it faces backwards.
				if (isStart) angleRad += Math.PI; // Поворот на 180 для початку / 180 rotation for start

				double s = thickness * 3;
				if (s < 8) s = 8;
				var pts = new Point[] { new Point(0, 0), new Point(-s, -s * 0.4), new Point(-s * 0.7, 0), new Point(-s, s * 0.4) };

				double cos = Math.Cos(angleRad);
				double sin = Math.Sin(angleRad);

				for (int i = 0; i < pts.Length; i++)
				{
					double x = pts[i].X, y = pts[i].Y;
					double rx = (x * cos) - (y * sin);
					double ry = (x * sin) + (y * cos);
					pts[i] = new Point(rx + tip.X, ry + tip.Y);
				}

				var g = new PathGeometry();
				var f = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
				f.Segments.Add(new LineSegment(pts[1], true));
				f.Segments.Add(new LineSegment(pts[2], true));
				f.Segments.Add(new LineSegment(pts[3], true));
				g.Figures.Add(f);
				RenderOptions.SetEdgeMode(g, EdgeMode.Unspecified);
				return g;
			}

			// Degenerate radii return an empty geometry, so no arc and no arrowheads are drawn.
			if (radiusX < 0.001 || radiusY < 0.001)
				return new PathGeometry();

			// 1. Кути початку та кінця
			// 1. Start and end angles
			double startAngle = Maths.GetAngleFromPoint(center.X, center.Y, startPoint.X, startPoint.Y);
			double endAngle = Maths.GetAngleFromPoint(center.X, center.Y, endPoint.X, endPoint.Y);

			// 2. Різниця кутів (Sweep)
			// 2. Angle sweep difference
			double sweep = endAngle - startAngle;
			// A negative sweep is wrapped by one turn. Start 300 and end 30 give -270, which
			// becomes 90, a small arc. Start 10 and end 250 give 240, a large arc.
			if (sweep < 0) sweep += 360;

			// Only a sweep of more than half a turn sets the large-arc flag; exactly 180 stays
			// small.
			bool isLargeArc = sweep > 180.0;

			// 3. Координати точок
			var isClockwise = SweepDirection.Clockwise;
			// The arc ends are computed from the two angles with Maths.GetPointOnEllipse rather
			// than taken from startPoint and endPoint. The direction is always Clockwise.
			var (sx, sy) = Maths.GetPointOnEllipse(center.X, center.Y, radiusX, radiusY, startAngle);
			Point pStart = new(sx, sy);

			var (ex, ey) = Maths.GetPointOnEllipse(center.X, center.Y, radiusX, radiusY, endAngle);
			Point pEnd = new(ex, ey);

			var group = new GeometryGroup();
			var arcGeo = new PathGeometry();
			var fArc = new PathFigure { StartPoint = pStart, IsClosed = false };

			// Сегмент еліпса
			// Ellipse segment
			fArc.Segments.Add(new ArcSegment(
				pEnd,
				new Size(radiusX, radiusY),
				0,
				isLargeArc,
				isClockwise,
				true
			));

			arcGeo.Figures.Add(fArc);
			group.Children.Add(arcGeo);

			if (startArrow) group.Children.Add(CreateArrowHead(pStart, startAngle, true));
			if (endArrow) group.Children.Add(CreateArrowHead(pEnd, endAngle, false));

			return group;
		}


		/// <summary>
		/// This is the minimum head length for the public CreateArrowHead; the local head builders
		/// repeat the value 8 inline.
		/// </summary>
		const double MinArrowSize = 8.0;

		public static Geometry CreateArrowHead(Point tip, Point basePoint, double thickness)
		{
			// The head points from basePoint toward tip. If the two points coincide, Atan2(0,0) is
			// 0 and the head points along +X.
			double angleRad = Math.Atan2(tip.Y - basePoint.Y, tip.X - basePoint.X);
			double s = thickness * 3;
			if (s < MinArrowSize) s = MinArrowSize;
			var pts = new Point[] {
				new Point(0,0), new Point(-1*s, -0.4*s), new Point(-0.7*s, 0), new Point(-1*s, 0.4*s)
			};
			for (int i = 0; i < pts.Length; i++)
			{
				double x = pts[i].X, y = pts[i].Y;
				double rx = x * Math.Cos(angleRad) - y * Math.Sin(angleRad);
				double ry = x * Math.Sin(angleRad) + y * Math.Cos(angleRad);
				pts[i] = new Point(rx + tip.X, ry + tip.Y);
			}
			var g = new PathGeometry();
			var f = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
			f.Segments.Add(new LineSegment(pts[1], true));
			f.Segments.Add(new LineSegment(pts[2], true));
			f.Segments.Add(new LineSegment(pts[3], true));
			g.Figures.Add(f);
			RenderOptions.SetEdgeMode(g, EdgeMode.Unspecified);
			return g;
		}

		/// <summary>
		/// Pointes de flèche d'une courbe lissée (FinalizeDrawing, SmoothPathAdorner) : sans pointe
		/// demandée, la courbe est rendue telle quelle.
		/// </summary>
		public static Geometry AddArrowHeads(Geometry curve, PointCollection normPoints, bool isStartArrow, bool isEndArrow, double thickness)
		{
			if (!isStartArrow && !isEndArrow) return curve;
			GeometryGroup combinedGeom = new GeometryGroup();
			combinedGeom.Children.Add(curve);

			// An arrowhead needs a direction taken from two points, so a stroke with fewer
			// than two points gets none; the start head sits on the first point and is
			// aimed from the second.
			if (isStartArrow && normPoints.Count > 1)
			{
				combinedGeom.Children.Add(CreateArrowHead(normPoints[0], normPoints[1], thickness));
			}
			if (isEndArrow && normPoints.Count > 1)
			{
				// The end head sits on the last point and takes its direction from the
				// point before it.
				combinedGeom.Children.Add(CreateArrowHead(normPoints.Last(), normPoints[normPoints.Count - 2], thickness));
			}

			if (combinedGeom.CanFreeze) combinedGeom.Freeze();
			return combinedGeom;
		}


		/// <summary>
		/// Створення чистої геометрії для відрізка зі стрілками (без обертання Transform)
		/// </summary>
		public static Geometry CreateArrowGeometry(
			Point p1, Point p2,
			double thickness,
			bool hasStartArrow, bool hasEndArrow)
		{
			// Локальна функція малювання однієї стрілки
			// Local function to draw one arrow
			PathGeometry CreateArrowHead(Point tip, double angleRad, bool isStart)
			{
				// angleRad is the direction from p1 to p2. Turning it by π makes the start head
				// point back past p1.
				if (isStart)
					angleRad += Math.PI; // Розвернути на 180 градусів / Turn 180 degrees

				// Розмір стрілки масштабуємо від товщини ліній
				// Arrow size scales with line thickness
				double len = thickness * 0.2;
				// len scales the template. Thickness 2 gives 0.4, which is raised to 1, for a head
				// 10 long and 10 wide; thickness 10 gives len 2 and a 20 by 20 head. These heads
				// are wider, relative to their length, than the arc heads.
				if (len < 1) len = 1;

				// Локальні точки стрілки (вказують вправо, 0,0 - вершина). Множимо на len для розміру.
				// Local arrow points (pointing right, 0,0 is vertex). Multiply by len for size.
				var points = new Point[]
				{
					new Point(0, 0),
					new Point(-10 * len, -5 * len),
					new Point(-7 * len, 0),
					new Point(-10 * len, 5 * len)
				};

				// Обертаємо та переносимо
				// Rotate and translate
				for (int i = 0; i < points.Length; i++)
				{
					double x = points[i].X;
					double y = points[i].Y;
					double rotX = x * Math.Cos(angleRad) - y * Math.Sin(angleRad);
					double rotY = x * Math.Sin(angleRad) + y * Math.Cos(angleRad);
					points[i] = new Point(rotX + tip.X, rotY + tip.Y);
				}

				var figure = new PathFigure
				{
					StartPoint = points[0],
					IsClosed = true,
					IsFilled = true
				};
				figure.Segments.Add(new LineSegment(points[1], true));
				figure.Segments.Add(new LineSegment(points[2], true));
				figure.Segments.Add(new LineSegment(points[3], true));

				var g = new PathGeometry();
				g.Figures.Add(figure);
				RenderOptions.SetEdgeMode(g, EdgeMode.Unspecified);
				return g;
			}

			// Group combining everything / Група параметрів, що об'єднує все
			var group = new GeometryGroup();

			// Макет основної лінії / Main line layout
			var mainLine = new LineGeometry(p1, p2);
			// The line is added before the heads, and each head covers the last part of the line
			// at its end.
			group.Children.Add(mainLine);

			// Кут нахилу лінії / Line angle
			double angle = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);

			// Start arrow / Стрілка на старті
			if (hasStartArrow)
				group.Children.Add(CreateArrowHead(p1, angle, true));

			// End arrow / Стрілка в кінці
			if (hasEndArrow)
				group.Children.Add(CreateArrowHead(p2, angle, false));

			return group;
		}

		/// <summary>
		/// Перетворення ламаної лінії на гладку криву (квадратичні криві Безьє)
		/// </summary>
		public static System.Windows.Shapes.Path ConvertPolylineToSmoothPath(
			PointCollection rawPoints,
			double tolerance)
		{
			// Fewer than two raw points give an empty Path with no Data.
			if (rawPoints.Count < 2)
				return new System.Windows.Shapes.Path();

			// 1. Фільтруємо занадто близькі точки
			// 1. Filter too close points
			var optimized = new PointCollection { rawPoints[0] };
			Point lastAdded = rawPoints[0];

			for (int i = 1; i < rawPoints.Count; i++)
			{
				// A point is kept only when it is strictly farther than tolerance from the last
				// kept point, not from its raw neighbour. A run of small steps is therefore
				// thinned until the distance builds up. A tolerance of 0 drops only exact repeats.
				if (Maths.GetDistance(rawPoints[i], lastAdded) > tolerance)
				{
					optimized.Add(rawPoints[i]);
					lastAdded = rawPoints[i];
				}
			}

			// The final raw point is put back if thinning dropped it, so the curve ends where the
			// stroke ended. The comparison uses exact Point equality.
			if (optimized.Last() != rawPoints.Last())
				optimized.Add(rawPoints.Last());

			// This can still be true: raw points A, B, A, with B within tolerance, leave only A,
			// because the last point equals the kept one.
			if (optimized.Count < 2) return new System.Windows.Shapes.Path();

			// 2. Створюємо квадратичні сегменти Безьє через середини
			// 2. Create quadratic Bezier segments via midpoints
			var geo = new PathGeometry();
			var figure = new PathFigure { StartPoint = optimized[0] };

			if (optimized.Count == 2)
				figure.Segments.Add(new LineSegment(optimized[1], true));
			else
			{
				// Each segment uses the current point as its control and ends at the midpoint to
				// the next point, so neighbouring curves meet on the line between their controls.
				// The last segment ends on the final point instead.
				for (int i = 0; i < optimized.Count - 1; i++)
				{
					Point p0 = optimized[i];
					Point p1 = optimized[i + 1];
					// Якщо це передостання точка, то DrawTo кінець, інакше середина
					// If it is the second to last, then DrawTo is the end, otherwise it is the middle
					Point end = (i == optimized.Count - 2) ? p1 : new Point((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2);
					// Tracing A, B, C: the first segment has control A and ends at the midpoint of
					// AB, which is straight because its control equals its start. The second
					// segment has control B and ends at C.
					figure.Segments.Add(new QuadraticBezierSegment(p0, end, true));
				}
			}

			geo.Figures.Add(figure);
			if (geo.CanFreeze) geo.Freeze();

			// Only Data is set; stroke, thickness and fill are left to the caller.
			return new System.Windows.Shapes.Path { Data = geo };
		}
	}
}
