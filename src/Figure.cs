/*
 * Defines the plain data objects that the drawing tool attaches to its shapes and keeps for its
 * ultrasonic views. Tags, ConcentricArcTag and DimensionTag carry the geometry needed to redraw
 * shapes. HandleDef binds a draggable handle to its visuals and to a position callback.
 * TraducteurInfo gathers one probe's WPF elements together with its gain, gate, DAC and tandem
 * state, while IndicationData, CartoPoint and DacData with DacPoint are report records. Beyond
 * default values and the computed ModeTandemActif these types hold no logic, so the code that
 * fills them must keep linked objects consistent.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MiniVectorDraw;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiniVectorDraw
{
    // Tags : informations de forme attachées aux éléments dessinés
    public class Tags
    {
        /// <summary>
        /// Defaults to "Unknown" so that a tag created without a kind still has a readable value;
        /// the other members start out null.
        /// </summary>
        public string Kind { get; set; } = "Unknown";
        public PointCollection Points { get; set; }   // Polyligne / polygone arrondis
        public double? Smoothing { get; set; }        // Rayon de lissage pour polylignes
        public Point[] ExtraPoints { get; set; }      // Points additionnels (ex: pour un Arc)
        public object OriginalUserTag { get; set; }   // Sauvegarde du tag utilisateur original
    }

    // Sous-classe pour arcs concentriques
    public class ConcentricArcTag
    {
        /// <summary>
        /// Separate X and Y radii allow an elliptical arc, and the start and end points with the
        /// two arrow flags describe a single arc segment.
        /// </summary>
        public Point Center { get; set; }
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        public bool IsStartArrow { get; set; }
        public bool IsEndArrow { get; set; }
    }

    // Objet Métier Dimension
    public class DimensionTag
    {
        // Type : "Aligned", "Horizontal", "Vertical", "Free"
        public string Type { get; set; }

        // Points physiques (mm)
        public Point Point1 { get; set; }
        public Point Point2 { get; set; }
        /// <summary>
        /// Stored in mm like Point1 and Point2 but kept apart from them, so the position of the
        /// dimension line can change without altering the measured points.
        /// </summary>
        public Point OffsetPoint { get; set; } // Position de la ligne de cote

        public bool IsProjected { get; set; } // "Mesure projetée" (Horizontale/Verticale)
        public string CustomText { get; set; } = "";
        public bool FixedText { get; set; } = true;
        public bool ShowStartLine { get; set; } = true; // Ligne report gauche/haut
        public bool ShowEndLine { get; set; } = true;   // Ligne report droite/bas
        public bool ShowStartArrow { get; set; } = true;
        public bool ShowEndArrow { get; set; } = true;
    }

    // État de visualisation pour le calcul UT
    public class UTBeamVisualizationSettings
    {
        public bool ShowAScan { get; set; }
        public bool ShowTransmitted { get; set; }
        public bool ShowConversion { get; set; }
        public bool ShowSurfaceWave { get; set; }
        public bool ShowLargeur6dB { get; set; }
        public bool ShowDiffraction { get; set; }
        public bool ShowBackwallEcho { get; set; }
    }

    public class UTBeamPath
    {
        public UTBeamType BeamType { get; set; }
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        public double Energy { get; set; } = 1.0;
        public int BounceIndex { get; set; }
        public bool IsConversion { get; set; }
    }

    // Classe pour gérer les poignées (Aimants)EditPointType
    // utilisée dans SetupHandles en place de Tags
    public class HandleDef
    {
        /// <summary>
        /// These are public fields rather than properties, except V_LabelContainer, and
        /// System.Text.Json skips fields under its default options.
        /// </summary>
        public bool IsTop;
        public int Index;
        public BeamPointType Type;
        public string LabelID;
        public MesureProfil SourceData;
        public bool IsWeldEdge;
        public FrameworkElement WeldVisual; 
        public FrameworkElement WeldLine;   
        public FrameworkElement WeldCircle; 
        /// <summary>
        /// WeldGreenHandle, WeldAxisGreenHandle and LinkedDef point at other HandleDef objects, so
        /// handles can reference each other in pairs or cycles; nothing here keeps those links
        /// symmetric.
        /// </summary>
        public HandleDef WeldGreenHandle;   
        public Border V_LabelContainer { get; set; } // Le fond de cartouche qui bouge
        public PointCollection ContextPoints;
        public HandleDef LinkedDef;
        public FrameworkElement VisualElement;

        // Élément à ne pas effacer
        public FrameworkElement StaticMarker;        

        public TextBlock IdLabel;

        // La fonction dynamique centrale
        public Action<Point> OnPositionChanged;

        // --- Propriétés pour la "Mesure de Soudure" ---
        public bool IsWeldAxis;
        public Line WeldAxisLine;
        public HandleDef WeldAxisGreenHandle;
        public FrameworkElement WeldAxisLabel;
        public FrameworkElement V_VisualElement;
        public FrameworkElement V_Tige;
        public TextBlock V_Label;


        // --- Propriétés pour les indications laser Petita ---
        public FrameworkElement Petita_Line;
        public FrameworkElement Petita_Arrow;
        public TextBlock Petita_Label;
        public FrameworkElement Petita_ProbeVisual;

    }

    /// <summary>
    /// Holds one probe's whole state: the WPF elements drawn for it plus the numeric settings for
    /// its beam, A-scan, gate and DAC display.
    /// </summary>
    public class TraducteurInfo
    {
        public FrameworkElement Visuel { get; set; }
        public Polyline Faisceau { get; set; }
        public Polyline FaisceauDiv1 { get; set; }
        public Polyline FaisceauDiv2 { get; set; }
        public Polyline FaisceauRayleigh { get; set; }
        public Polyline FaisceauConversion { get; set; }
        public Ellipse PointDefaut { get; set; }
        /// <summary>
        /// Multiplied by Constants.FREQ_MULTIPLIER, the default 4.0 becomes 4,000,000 Hz.
        /// </summary>
        public double Frequency { get; set; } = 4.0; // MHz
        public string Angle { get; set; }
        public double PS { get; set; }
        public bool IsFlipped { get; set; }

        public Border InfoLabelContainer { get; set; }
        public TextBlock InfoLabelText { get; set; }
        public Border USUnitContainer { get; set; }

        public Border AScanContainer { get; set; }
        public Polyline AScanSignal { get; set; }
        public TextBlock AScanInfo { get; set; }
        public bool IsHFMode { get; set; }
        public double ZoomStart { get; set; }
        public double ZoomWidth { get; set; }

        public Rectangle GateRect { get; set; }
        public Canvas GateVisualGroup { get; set; }
        public Canvas ZoomCanvas { get; set; }
        public Polyline ZoomSignal { get; set; }

        public TextBlock TxtRangePS { get; set; }
        public TextBlock TxtSoundPath { get; set; }
        public TextBlock TxtDepth { get; set; }
        public TextBlock TxtSurfaceDist { get; set; }
        public TextBlock TxtAmplitude { get; set; }
        public TextBlock TxtLeg { get; set; }
        public TextBlock ConversionLabel { get; set; }
        /// <summary>
        /// The setter is internal, so only code in this assembly can change it; it is a flag,
        /// separate from the ConversionLabel text block above.
        /// </summary>
        public bool HasConversionLabel { get; internal set; }

        public Polyline DacVisualCurve { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until assigned; nothing here ties it to IsDacActive,
        /// so check both before reading it.
        /// </summary>
        public List<DacPoint> CurrentDacPoints { get; set; }
        public bool IsDacActive { get; set; }
        public bool ShowExtraDacCurves { get; set; }
        public Polyline DacCurveMinus6dB { get; set; }
        public Polyline DacCurveMinus12dB { get; set; }
        public Point LastProbePos { get; set; }

        public TextBlock TxtRefGain { get; set; }
        public TextBlock TxtAvg { get; set; }

        public double GateLevel { get; set; } = 0.4;
        public double GateStart { get; set; } = 10.0;
        public double GateWidth { get; set; } = 50.0;
        /// <summary>
        /// A second, fractional description of the gate alongside GateStart and GateWidth; the two
        /// pairs have independent defaults and no code here keeps them in step.
        /// </summary>
        public double GateStartPct { get; set; } = 0.3;
        public double GateWidthPct { get; set; } = 0.2;
        /// <summary>
        /// Gain and ReferenceGain both start at 25.0, so their difference starts at 0 dB; GainPt1
        /// starts higher, at 41.0.
        /// </summary>
        public double Gain { get; set; } = 25.0;
        public double ReferenceGain { get; set; } = 25.0;
        public double GainPt1 { get; set; } = 41.0;
        /// <summary>
        /// At the default 0.015 dB/mm, 100 mm of material accounts for 1.5 dB.
        /// </summary>
        public double AttenuationMatiere { get; set; } = 0.015; // Coef d'atténuation matière (dB/mm)

        public Border PSTooltip { get; set; }
        public TextBlock PSTooltipText { get; set; }

        public TraducteurInfo PartenaireTandem { get; set; }
        // important "=> Partenaire != null;" pour que le flag se mette à jour tout seul
        public bool ModeTandemActif => PartenaireTandem != null;
        public Line VisuelLienTandem { get; set; }

        /// <summary>
        /// Created together with the object, so it stays non-null unless replaced with null, and
        /// every flag starts false.
        /// </summary>
        public UTBeamVisualizationSettings BeamVisuSettings { get; set; } = new UTBeamVisualizationSettings();
        public Canvas ScreenCanvas { get; set; }
        public TextBox TxtGainInput { get; set; }
        public TextBlock TxtFooter { get; set; }
        public Button BtnPorteRef { get; set; }
        public Button BtnMultiRef { get; set; }
    }

    /// <summary>
    /// Every value, numeric ones included, is stored as text, so parsing and unit handling fall to
    /// the reader; Classification defaults to "V" and Delta to "90".
    /// </summary>
    public class IndicationData {
        public string NomIndic { get; set; }
        public string Angle { get; set; }
        public string dB { get; set; }
        public string Classification { get; set; } = "V";
        public string Reference { get; set; }
        public string XRef { get; set; }
        public string Longueur { get; set; }
        public string Xhm { get; set; }
        public string petita { get; set; }
        public string PS { get; set; }
        public string CoteY { get; set; }
        public string CoteAB { get; set; }
        public string CoteZ { get; set; }
        public string ATracer { get; set; }
        public string Delta { get; set; } = "90";
    }

    public class CartoPoint
    {
        public int Numero { get; set; }
        public double ValeurMesuree { get; set; }
        /// <summary>
        /// Keeps the measured and corrected values side by side; the accented name is a valid
        /// identifier and, under System.Text.Json defaults, becomes the JSON key exactly as
        /// written.
        /// </summary>
        public double ValeurCorrigée { get; set; }
        public double Angle { get; set; }
    }

    public class DacData
    {
        public string Nom { get; set; }
        public string Fréquence { get; set; }
        public string Bloc { get; set; }
        public string PosteUTS { get; set; }
        public string Date { get; set; }
        public double R100 { get; set; } // Amplitude plafond
        /// <summary>
        /// Nullable, unlike TraducteurInfo.GainPt1, which defaults to 41.0, so a missing entry
        /// stays distinct from any number.
        /// </summary>
        public double? GainPt1 { get; set; } // Gain du premier point (null si non saisi)
        /// <summary>
        /// Has no initializer, so Points is null until assigned; R100 is a plain double and reads 0
        /// when unset.
        /// </summary>
        public List<DacPoint> Points { get; set; }
    }

    public class DacPoint
    {
        public double PS { get; set; } // Profondeur
        public double Amplitude { get; set; } // Hauteur écran %
    }
}
