/*
 * Backs the UT/FTU inspection window. The three indication grids share one collection, so a row
 * typed in the circular, top or profile tab appears in all three, while the UT profile, advanced
 * profile, FTU circular and FTU profile readings each have their own list. Draw buttons parse the
 * centre, diameter and circumference boxes, create the UTModule from the owning MainWindow when
 * needed, hand it the rows and then bring the owner to the front. Edits, pastes, inserts,
 * deletions, a procedure change or a new dB reference all lead to RecalculerTableau, which fills
 * Incertitude and EpCorrigee and then refreshes the result boxes or the profile statistics. The
 * FTU circular list also drives the profile point combos and the X position box, one flip flag is
 * shared by the circular and FTU views, and save and load choose the FTU or UT file format from
 * the selected tab header.
 */
using MiniVectorDraw.GestionIncertitudes;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using MiniVectorDraw;

namespace MiniVectorDraw
{
    public partial class UTWindow : Window
    {
        /// <summary>
        /// Built in ChargerProcedures from the JSON file in the application's Resources folder.
        /// Every recompute returns at once while it is null, so no Incertitude or EpCorrigee value
        /// is filled before the constructor has loaded the procedures.
        /// </summary>
        private GestionIncertitudes.CalculateurIncertitude? _calculateurIncertitude;
        /// <summary>
        /// Toggled by the circle button and passed as the last argument of DrawCircAnalysis. It
        /// starts false, which matches the button's dotted caption set in XAML.
        /// </summary>
        private bool _isCerclePlein = false;
        /// <summary>
        /// One flag shared by the circular-view and FTU flip buttons. Toggling either button
        /// changes the next drawing in both views, which is why switching to the FTU tab resyncs
        /// that tab's button caption from this flag.
        /// </summary>
        private bool _isFlippedHorizontal = false;
        /// <summary>
        /// Single store of indication rows. The top and profile properties below are set to this
        /// same instance in the constructor, so the three grids edit the same rows.
        /// </summary>
        public ObservableCollection<IndicationData> ListeIndicationsCircUT { get; set; }
        public ObservableCollection<IndicationData> ListeIndicationsDessusUT { get; set; }
        public ObservableCollection<IndicationData> ListeIndicationsProfilUT { get; set; }
        /// <summary>
        /// Points of the simple UT profile. The profile drawing and the calibration block both take
        /// Min and Max of PositionX over this list, so they refuse to run while it is empty.
        /// </summary>
        public ObservableCollection<MesureProfil> ListeMesuresProfilUT { get; set; }
        public ObservableCollection<MesureProfil> ListeMesuresProfilUTAvance { get; set; }
        /// <summary>
        /// FTU circular readings. Their order in the list, not their Id, sets each point's position
        /// around the circumference: step = circumference / row count, position = index × step.
        /// </summary>
        public ObservableCollection<MesureFTU> ListeMesuresFTU { get; set; }
        /// <summary>
        /// FTU profile readings with their own dB values. They are compared with the same tbRef
        /// reference as the circular readings and feed the profile statistics boxes.
        /// </summary>
        public ObservableCollection<MesureProfil> ListeMesuresProfilFTU { get; set; }
        private readonly List<Color> _paletteCouleurs = new List<Color>();
        public bool ModeProjectionPleine { get; set; } = false;
        /// <summary>
        /// Created on load when the owner is a MainWindow, or on demand by a draw button. The
        /// handler that only places indications requires it to exist already and does not create
        /// it.
        /// </summary>
        private UTModule? _utModule;
        /// <summary>
        /// Rotation of the circular view, taken from SldRotation. The starting 270 matches the
        /// slider's XAML value, and the FTU tab label also reads this value when that tab is
        /// opened.
        /// </summary>
        private double _rotation90Active = 270;
        /// <summary>
        /// Amont/Centre/Aval point counts remembered between openings of the profile configuration
        /// dialog. Only the simple UT profile reads and updates them; the FTU profile and the
        /// calibration block pass their own fixed counts.
        /// </summary>
        private ProfilPointConfig _memoireConfigProfil = new ProfilPointConfig { Amont = 3, Centre = 1, Aval = 3 };
       
        public UTWindow()
        {
            // InitializeComponent runs first so the named controls exist. Defaults set in XAML,
            // such as a checked radio button, already fire their handlers during this call, before
            // later controls are created, which is why those handlers check for null controls.
            InitializeComponent();

            // Initialisation Circulaire UT
            ListeIndicationsCircUT = new ObservableCollection<IndicationData>();
            // Aliasing makes the top and profile grids show the circular rows. Save writes these
            // rows once, and load refills all three grids with a single Clear and Add pass.
            ListeIndicationsDessusUT = ListeIndicationsCircUT;
            ListeIndicationsProfilUT = ListeIndicationsCircUT;
            ListeMesuresProfilUT = new ObservableCollection<MesureProfil>();
            ListeMesuresProfilUTAvance = new ObservableCollection<MesureProfil>();
            ListeMesuresFTU = new ObservableCollection<MesureFTU>();
            ListeMesuresProfilFTU = new ObservableCollection<MesureProfil>();

            // ItemsSource is assigned in code, not bound in XAML. Each grid gets the list that its
            // draw, copy and paste handlers later read back through grid.ItemsSource.
            if (DataGridIndicationsCirculaire != null)
                DataGridIndicationsCirculaire.ItemsSource = ListeIndicationsCircUT;
            if (DataGridIndicationsDessus != null)
                DataGridIndicationsDessus.ItemsSource = ListeIndicationsCircUT;
            if (DataGridIndicationsProfilUT != null)
                DataGridIndicationsProfilUT.ItemsSource = ListeIndicationsProfilUT;
            if (DataGridMesuresProfilUT != null)
                DataGridMesuresProfilUT.ItemsSource = ListeMesuresProfilUT;
            if (DataGridMesuresProfilUTAvance != null)
                DataGridMesuresProfilUTAvance.ItemsSource = ListeMesuresProfilUTAvance; 
            if (DataGridMesuresFTUCirc != null)
                DataGridMesuresFTUCirc.ItemsSource = ListeMesuresFTU;
            if (DataGridProfil != null)
                DataGridProfil.ItemsSource = ListeMesuresProfilFTU;

            // Sets the initial rotation label, the reference and profile panels and the point
            // combos, then fills the procedure combo. Selecting the first procedure fires
            // CbProcedures_SelectionChanged, which runs a first recompute on the still-empty
            // lists.
            MiseAJourBoutonsCirculaire();
            UpdateVisibilityReference();
            UpdateVisibilityProfil();
            RafraichirCombosProfil();
            ChargerProcedures();

            // Owner can only be assigned after the constructor returns, so the drawing module and
            // the pedagogical/exam settings are taken here once the window has loaded. Without a
            // MainWindow owner the module stays null until a draw button tries again.
            this.Loaded += (s, e) =>
            {
                if (this.Owner is MainWindow mw)
                {
                    if (_utModule == null) _utModule = new UTModule(mw);
                    _utModule.ParentWindow = this;
                    if (mw.CurrentSettings != null)
                        UpdatePedagogicalMode(mw.CurrentSettings.IsPedagogicalMode, mw.CurrentSettings.IsExamMode);
                }
            };
            // The circumference sets the step between FTU points, so the X position box is
            // recomputed on every change to this text box.
            TxtCirconference.TextChanged += (s, e) => MettreAJourCoteX();


        }

        // --- 1. GESTION VUE CIRCULAIRE UT ---

        private void MiseAJourBoutonsCirculaire()
        {
            // The label shows the slider angle and that angle plus 90, both wrapped to 360. For
            // example, slider 270 reads "Sens horaire : 0°" and slider 300 reads 30°. The null
            // checks cover calls made before these controls exist.
            if (LblRotation != null)
            {
                double rotIU = _rotation90Active % 360;
                double rotReelle = (rotIU + 90) % 360;
                LblRotation.Text = $"Rotation : {rotIU:F0}° (Sens horaire : {rotReelle:F0}°)";
            }

            if (BtnFlipH != null)
            {
                BtnFlipH.Content = _isFlippedHorizontal ? "Flip : ON" : "Flip : OFF";
                BtnFlipH.FontWeight = _isFlippedHorizontal ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        private void BtnFlipH_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the shared flag, updates this button's caption and weight, then redraws at
            // once through the circular draw handler.
            _isFlippedHorizontal = !_isFlippedHorizontal;
            MiseAJourBoutonsCirculaire();
            BtnTracer_Click(sender, e);
        }

        private void BtnCerclePlein_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between a solid and a dotted circle, updates the caption, and redraws with
            // the new style through the same handler.
            _isCerclePlein = !_isCerclePlein;
            BtnCerclePlein.Content = _isCerclePlein ? "Cercle : PLEIN" : "Cercle : POINTILLÉ";
            BtnCerclePlein.FontWeight = _isCerclePlein ? FontWeights.Bold : FontWeights.Normal;
            BtnTracer_Click(sender, e);
        }

        private void BtnTracer_Click(object sender, RoutedEventArgs e)
        {
            // 1. VÉRIFICATION DES CHAMPS
            var champsAVerifier = new (TextBox tb, string nom)[]
            {
        (TxtCentreX, "Centre X"),
        (TxtCentreY, "Centre Y"),
        (TxtDiametre, "Diamètre"),
        (TxtCirconference, "Circonférence"),
        (TxtProfil, "Profil Présenté")
            };

            // Every listed box must hold a number. The first bad one shows a message and receives
            // focus, and nothing is drawn.
            if (!VerifierChamps(champsAVerifier)) return;

            // 2. RÉCUPÉRATION DES DONNÉES DU DATAGRID
            IEnumerable<IndicationData>? indications = DataGridIndicationsCirculaire.ItemsSource as IEnumerable<IndicationData>;

            // Rows are read back from the grid's ItemsSource, which is the shared indication
            // collection set in the constructor. A null source stops the drawing with only a trace
            // message.
            if (indications == null)
            {
                System.Diagnostics.Trace.WriteLine("!!! ERREUR : L'ItemsSource du DataGrid est NULL");
                return;
            }

            // 3. CONVERSION DES VALEURS (Maintenant qu'on sait qu'elles existent)
            if (!double.TryParse(TxtCentreX.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double cx)) return;
            if (!double.TryParse(TxtCentreY.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double cy)) return;
            // Values are parsed the same way VerifierChamps tested them, a comma read as a dot.
            // The diameter is halved into a radius in the call below, so a diameter of 200 gives a
            // radius of 100.
            if (!double.TryParse(TxtDiametre.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double diam)) return;
            if (!double.TryParse(TxtCirconference.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double circonf)) return;
            if (!double.TryParse(TxtProfil.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double profilPres)) return;

            if (_utModule == null)
            {
                if (this.Owner is MainWindow mw) _utModule = new UTModule(mw);
                else { MessageBox.Show("Erreur : Impossible d'accéder à la fenêtre principale."); return; }
            }

            // Appel Module Traceur
            _utModule.DrawCircAnalysis(
                indications,
                cx, cy, diam / 2.0,
               circonf,
                _rotation90Active,
                _isFlippedHorizontal,
                profilPres,
                _isCerclePlein
            );

            // Brings the main drawing window to the front after each drawing while this window
            // stays open.
            this.Owner.Activate(); // Redonner le focus à MainWindow
        }

        private void SldCircRotation_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider writes straight into the rotation used by the circular drawing. The
            // redraw below runs only when a module exists and the circular tab is showing;
            // otherwise only the label changes.
            _rotation90Active = SldRotation.Value; // On change directement
            MiseAJourBoutonsCirculaire(); // On rafraichit l'affichage des degrés

            // On vérifie si on est bien sur l'onglet d'analyse
            if (_utModule != null)
            {
                var tabItem = MainTabControl.SelectedItem as TabItem;
                if (tabItem != null && tabItem.Header.ToString() == "Vue Circulaire UT")
                {
                    // Null event arguments are passed because BtnTracer_Click never reads its
                    // arguments.
                    BtnTracer_Click(sender, null);
                }
            }
            
        }

       
        private void BtnTracerDessus_Click(object sender, RoutedEventArgs e)
        {
            // Only the centre is required for the top view. The rows and their lengths are read
            // leniently below.
            var champsAVerifier = new (TextBox tb, string nom)[] { (TxtCentreX, "Centre X"), (TxtCentreY, "Centre Y") };
            if (!VerifierChamps(champsAVerifier)) return;

            var indications = DataGridIndicationsDessus.ItemsSource as IEnumerable<IndicationData>;
            if (indications == null) return;

            // As in every box, a comma is read as a dot before the invariant parse. A failed
            // parse leaves 0.
            double.TryParse(TxtCentreX.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double cx);
            double.TryParse(TxtCentreY.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double cy);

            // --- CALCUL DE LA LONGUEUR COMPENSÉE ---
            double maxLineEnd = 0;    // Pour la longueur totale du trait (X de départ + Longueur)
            double ftuScale = 400;    // Échelle de référence pour convertir le Nombre de FTU en X

            foreach (var ind in indications)
            {
                // Only rows whose "À tracer" cell contains an x, in either case, count toward the
                // drawn length. Blank cells are skipped.
                if (!string.IsNullOrWhiteSpace(ind.ATracer) && ind.ATracer.ToLower().Contains('x'))
                {
                    // 1. Nettoyage et Lecture
                    string refTxt = ind.Reference?.Replace(",", ".").Trim();
                    string xRefTxt = ind.XRef?.Replace(",", ".").Trim();
                    string longTxt = ind.Longueur?.Replace(",", ".").Trim();

                    // Commas were replaced with dots above, so the invariant parse accepts either
                    // decimal mark. Text that still fails to parse counts as 0.
                    double.TryParse(refTxt, NumberStyles.Any, CultureInfo.InvariantCulture, out double rawFTU);
                    double.TryParse(xRefTxt, NumberStyles.Any, CultureInfo.InvariantCulture, out double rawXRef);
                    double.TryParse(longTxt, NumberStyles.Any, CultureInfo.InvariantCulture, out double rawLen);

                    // 2. Création de l'extrémité réelle du trait en X
                    double startX = (rawFTU * ftuScale) + rawXRef;
                    // For example, Reference 2, X réf. 50 and Longueur 30 give a start of 2 × 400
                    // + 50 = 850 and an end of 880.
                    double endX = startX + rawLen;

                    // 3. Mise à jour du maximum
                    if (endX > maxLineEnd) maxLineEnd = endX;
                }
            }

            // 4. Longueur de tracé (valeur par défaut si aucun trait)
            if (maxLineEnd == 0) maxLineEnd = 1200;


            // Adds a margin of 200 past the furthest end. From the example, 880 becomes 1080. With
            // no marked rows, or with every end at or below 0, the default 1200 gives 1400.
            double longueurTrace = maxLineEnd + 200;
         

            // The module is created here if the window was loaded without one. Without a
            // MainWindow owner the handler returns without drawing.
            if (_utModule == null)
            {
                if (this.Owner is MainWindow mw) _utModule = new UTModule(mw);
                else return;
            }

            // On passe notre sécurité dans le module !
            _utModule.DrawFlatAnalysis(indications, longueurTrace, cx, cy);

            this.Owner.Activate();
        }

        private void BtnTracerProfilUT_Click(object sender, RoutedEventArgs e)
        {
            // 1. VÉRIFICATION
            if (ListeMesuresProfilUT.Count == 0)
            {
                // Min and Max below need at least one point, so an empty table stops with a
                // message.
                MessageBox.Show("Le tableau des points est vide.");
                return;
            }

            if (_utModule == null)
            {
                if (this.Owner is MainWindow mw)
                    _utModule = new UTModule(mw);
                else
                    return;
            }

            // The profile is positioned from the centre boxes, read with the invariant culture. A
            // bad value stops silently, without the warning that VerifierChamps would give.
            if (!double.TryParse(TxtCentreX.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double cx)) return;
            if (!double.TryParse(TxtCentreY.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double cy)) return;

            // 3. PARAMÈTRES DE CONFIGURATION POUR LES POINTS
            // On ouvre la fenêtre de configuration
            ProfilConfigWindow configWin = new ProfilConfigWindow(_memoireConfigProfil.Amont, _memoireConfigProfil.Centre, _memoireConfigProfil.Aval);

            // The dialog opens pre-filled with the remembered counts. After Validate the new
            // counts are stored; after Cancel the previous counts stay, and the profile is still
            // drawn with them.
            if (configWin.ShowDialog() == true)
            {
                // SI VOUS CLIQUEZ SUR "VALIDER" :
                // On met à jour la configuration choisie
                _memoireConfigProfil.Amont = configWin.ValAmont;
                _memoireConfigProfil.Centre = configWin.ValCentre;
                _memoireConfigProfil.Aval = configWin.ValAval;

                
            }

            
            // Centres the profile horizontally on Centre X using the mm-to-pixel factor. Positions
            // 0 to 100 span 100 × 3.7795 = 377.95 units, so the origin is cx − 188.98. originY is
            // offset 100 from Centre Y.
            double minX = ListeMesuresProfilUT.Min(m => m.PositionX);
            double maxX = ListeMesuresProfilUT.Max(m => m.PositionX);
            double longueurTotaleMm = (maxX - minX) * Constants.PxPerMm;
            double originX = cx - (longueurTotaleMm / 2.0);
            double originY = cy + 100;

            // The same factor is passed as the X and Y scale so the profile keeps its proportions.
            // The flags select UT mode with X-axis text and the title block, and the remembered
            // point counts go last.
            _utModule.DrawProfilLongitudinal(
                ListeMesuresProfilUT,
                originX,
                originY,
                Constants.PxPerMm,
                Constants.PxPerMm,
                false,    // Mode UT
                true,     // Afficher le texte de l'axe X
                true,    // Afficher le cartouche 
                     _memoireConfigProfil // On passe la config choisie
            );

            // 5. FIN
            this.Owner.Activate();

        }
        private void BtnTracerIndicationsProfilUT_Click(object sender, RoutedEventArgs e)
        {
          

            // 1. On lance le placement des indications
            if (_utModule == null)
            {
                // Placement needs a module created by an earlier drawing or on load. This handler
                // reports the missing module instead of creating one.
                MessageBox.Show("Veuillez d'abord tracer le profil.");
                return;
            }

            // Uses the indication rows shared with the other two tabs. isEtalon is false here,
            // whereas the calibration block passes true.
            _utModule.PlacerIndicationDepuisPhysique(ListeIndicationsProfilUT, isEtalon: false);

            
            this.Owner.Activate();
        }
        private void BtnBlocEtalon_Click(object sender, RoutedEventArgs e)
        {
            // 1. Vérification que le tableau des points n'est pas vide
            if (ListeMesuresProfilUT == null || ListeMesuresProfilUT.Count == 0)
            {
                // The block is sized and centred from the UT profile points, so they are required
                // even though no measurement points are drawn.
                MessageBox.Show("Le tableau des points UT est vide. Veuillez saisir des valeurs.");
                return;
            }

            // 2. Gestion du module graphique
            if (_utModule == null)
            {
                if (this.Owner is MainWindow mw)
                    _utModule = new UTModule(mw);
                else
                    return;
            }

            // 3. Paramètres de Position (Centrés sur l'objet)
            if (!double.TryParse(TxtCentreX.Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double cx)) return;
            if (!double.TryParse(TxtCentreY.Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double cy)) return;

            // Calcul de l'origine pour centrer le bloc (permet d'avoir 0 en Amont/Aval facilement)
            double minX = ListeMesuresProfilUT.Min(m => m.PositionX);
            double maxX = ListeMesuresProfilUT.Max(m => m.PositionX);
            double longueurTotaleMm = (maxX - minX) * Constants.PxPerMm; // Conversion mm vers pixel
            double originX = cx - (longueurTotaleMm / 2.0);
            double originY = cy + 100; // Décalage vertical par rapport au centre Y de l'objet

            // 4. Paramètres du Profil
            var config = new ProfilPointConfig { Amont = 0, Centre = 0, Aval = 0 };

            // Zero counts on every side, no axis text and IsEtalon true draw the reference
            // block without measurement points. The shared indications are then placed on it in
            // scan mode.
            _utModule.DrawProfilLongitudinal(
                ListeMesuresProfilUT,
                originX,
                originY,
                Constants.PxPerMm,
                Constants.PxPerMm,
                TraceMini: false,    // Mode UT
                false,           // Pas de texte d'axe X
                 true,    // Afficher le cartouche 

                config,          // Pas de points pour le bloc étalon
                IsEtalon:true // C'est un bloc étalon
            );

            _utModule.PlacerIndicationDepuisPhysique(ListeIndicationsProfilUT, isEtalon: true);

            // 5. Retour au focus
            this.Owner.Activate();
        }

        private void BtnTracerProfilAvance_Click(object sender, RoutedEventArgs e)
        {
           
            // 1. On vérifie d'abord si le module et le tableau sont prêts
            if (ListeMesuresProfilUTAvance == null || ListeMesuresProfilUTAvance.Count == 0)
            {
                // Checks the advanced list before doing anything else. No module is created and no
                // centre is parsed while it is empty.
                MessageBox.Show("Le tableau 'Profil Avancé' est vide.\nVeuillez d'abord tracer un profil standard, le modifier, puis faire Clic Droit > Figer le tracé.", "Pas de données");
                return;

            }
           
            // 2. Si c'est bon, on lance le dessin spécifique Avancé
            if (_utModule == null)
                    {
                        if (this.Owner is MainWindow mw) _utModule = new UTModule(mw);
                        else return;
                    }

                    // On récupère les coordonnées du centrage
                    if (!double.TryParse(TxtCentreX.Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double cxAdv)) return;
                    if (!double.TryParse(TxtCentreY.Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double cyAdv)) return;

            // Calcul de l'origine du profil
            double originXAdv = cxAdv;
            // Unlike the simple profile, the advanced profile is anchored at Centre X itself
            // rather than centred on its span. Only the vertical offset of 100 is the same.
            double originYAdv = cyAdv + 100; // Décalage vertical par rapport au centre UT

                    // On appelle la nouvelle méthode graphique
                    _utModule.DrawAdvancedProfilLongitudinal(
                        ListeMesuresProfilUTAvance,
                        originXAdv,
                        originYAdv,
                        Constants.PxPerMm, // Échelle X
                        Constants.PxPerMm  // Échelle Y
                    );

                    // Mettre le focus sur la fenêtre principale
                    this.Owner.Activate();
                }
    

        // --- 2. GESTION FTU COMPLET ---
        private void BtnTracerFTU_Click(object sender, RoutedEventArgs e)
        {
            // 1. Vérification des champs globaux (Centre et Diamètre sont vitaux)
            var champsAVerifier = new (TextBox tb, string nom)[]
            {
        (TxtCentreX, "Centre X"),
        (TxtCentreY,"Centre Y"),
        (TxtDiametre, "Diamètre")
    };

            // Circumference is not required here. The FTU view needs only the centre and the
            // diameter, and the diameter is passed whole rather than halved.
            if (!VerifierChamps(champsAVerifier)) return;

            // On les lit directement une fois vérifiés
            if (!double.TryParse(TxtCentreX.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double ftuCenterX)) return;
            if (!double.TryParse(TxtCentreY.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double ftuCenterY)) return;
            if (!double.TryParse(TxtDiametre.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double ftuDiam)) return;

            // An unreadable scale falls back to 1 instead of stopping the drawing.
            if (!double.TryParse(TxtFtuEchelle.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double ftuScale)) ftuScale = 1.0;

            
            // The drawing call below takes its rotation from the FTU slider but its flip from the
            // flag shared with the circular view, so a flip made on the circular tab carries over.
            if (_utModule == null)
            {
                if (this.Owner is MainWindow mw) _utModule = new UTModule(mw);
                else return;
            }

            // Conversion des paramètres du profil (Epaisseur, Seuil) via Invariant Culture
            double.TryParse(TxtFtuEpNominale.Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double epNom);
            // Nominal and threshold thicknesses are optional. They are parsed with the invariant
            // culture, and an empty or invalid box gives 0.
            double.TryParse(TxtFtuEpSeuil.Text.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double epSeuilActual);

            // --- CALCUL DU GLISSEMENT ---
            double offset = 0;
            string procedureSelectionnee = CbProcedures.SelectedItem?.ToString();

            // Without a calculator or a selected procedure, the threshold is drawn at the typed
            // value with no shift.
            if (_calculateurIncertitude != null && !string.IsNullOrEmpty(procedureSelectionnee))
            {
                double epaisseurCible = epSeuilActual;
                // The threshold is lowered by the procedure's theoretical uncertainty at that
                // thickness. For example, a threshold of 5 with an uncertainty of 0.3 is drawn at
                // 4.7. A result that is not a double leaves the offset at 0.
                object resultat = _calculateurIncertitude.GetIncertitude(epaisseurCible, procedureSelectionnee);

                if (resultat is double incertitudeTheorique)
                {
                    // L'incertitude théorique sert directement de décalage
                    offset = incertitudeTheorique;
                }
            }

            // Calcul de l'épaisseur qui sera tracée (après translation conceptuelle)
            double epaisseurGlisseeTracee = epSeuilActual - offset;

            // On récupère l'état de la checkbox
            bool activerTraceSeuil = CbFtuTraceSeuil.IsChecked == true;

            // Appel Module : On passe epaisseurGlisseeTracee pour le seuil rouge
            _utModule.DrawFTUAnalysis(ListeMesuresFTU, ftuCenterX, ftuCenterY, ftuDiam, ftuScale,
                                      SldFtuRotation.Value, _isFlippedHorizontal,
                                      epNom, epaisseurGlisseeTracee, activerTraceSeuil);

            this.Owner.Activate();
        }

        private void UpdateResultatsFTU()
        {
            // With no readings the result boxes keep whatever they showed before; nothing is
            // cleared.
            if (ListeMesuresFTU == null || ListeMesuresFTU.Count == 0)
            {
                return;
            }

            // 1. EPAISSEUR RÉELLE (Min et Max Physique)
            var minPhys = ListeMesuresFTU.OrderBy(m => m.Epaisseur).FirstOrDefault();
            // OrderBy is stable, so on equal thicknesses the earliest row wins. That row's own
            // Incertitude is shown beside its thickness.
            var maxPhys = ListeMesuresFTU.OrderByDescending(m => m.Epaisseur).FirstOrDefault();

            // The corrected minimum is taken over all rows on its own, so it can come from another
            // row. For example, 6.0 with uncertainty 1.0 corrects to 5.0, which is below 5.2 with
            // 0.1 correcting to 5.1, while the raw minimum stays 5.2.
            double minPhysCorr = ListeMesuresFTU.Min(m => m.EpCorrigee);

            // Mise à jour UI
            if (minPhys != null)
            {
                // Raw values use the default ToString of the current culture. Only the corrected
                // minimum is fixed at two decimals.
                TxtResMini.Text = minPhys.Epaisseur.ToString();
                TxtResIncert.Text = minPhys.Incertitude.ToString();
            }

            if (maxPhys != null)
            {
                TxtResMax.Text = maxPhys.Epaisseur.ToString();
                TxtResIncertMax.Text = maxPhys.Incertitude.ToString();
            }

            TxtResMiniCorr.Text = minPhysCorr.ToString("F2");
        }

        private void BtnFtuFlipH_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the same flag as the circular flip button, updates this button, then redraws
            // the FTU view.
            _isFlippedHorizontal = !_isFlippedHorizontal;
            BtnFtuFlipH.FontWeight = _isFlippedHorizontal ? FontWeights.Bold : FontWeights.Normal;
            BtnFtuFlipH.Content = _isFlippedHorizontal ? "Flip : ON" : "Flip : OFF";
            BtnTracerFTU_Click(sender, e);
        }

        private void SldFtuRotation_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Mise à jour du texte d'info
            if (LblFtuRotation != null)
            {
                // Same label rule as the circular view: slider value plus 90, wrapped to 360. The
                // extra check keeps the clockwise angle non-negative.
                double rotIU = SldFtuRotation.Value % 360;
                double rotReelle = (rotIU + 90) % 360;
                if (rotReelle < 0) rotReelle += 360;
                LblFtuRotation.Text = $"Rotation : {rotIU:F0}° (Sens horaire : {rotReelle:F0}°)";
            }

            // On redessine SEULEMENT si on est sur le bon onglet
            if (_utModule != null)
            {
                // Redraws only while the FTU tab is showing, matched on its exact header text. The
                // save and load handlers also rely on that header containing "FTU".
                var tabItem = MainTabControl.SelectedItem as TabItem;
                if (tabItem != null && tabItem.Header.ToString() == "FTU Complet")
                {
                    BtnTracerFTU_Click(sender, null);
                }
            }
        }
        // 3. CHARGER PROCEDURES
        private void ChargerProcedures()
        {
            // 1. Définir le chemin du fichier JSON
            string cheminFichier = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "IncertitudesMep.json");

            // 2. Initialiser votre moteur
            _calculateurIncertitude = new GestionIncertitudes.CalculateurIncertitude(cheminFichier);

            // 3. Remplir la ComboBox
            if (_calculateurIncertitude.ProceduresDisponibles != null)
            {
                // The calculator loads its procedures from Resources/IncertitudesMep.json under
                // the application folder. Their names fill the combo directly and are later passed
                // back to GetIncertitude.
                CbProcedures.ItemsSource = _calculateurIncertitude.ProceduresDisponibles;
                // 3. Sélection automatique de la première procédure
                if (CbProcedures.Items.Count > 0)
                {
                    // Selecting index 0 fires CbProcedures_SelectionChanged, so the tables are
                    // computed with the first procedure without any user action.
                    CbProcedures.SelectedIndex = 0;
                }
            }
        }
        //---encadrement
        private void CbProcedures_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Quand on change la procédure, on recalcule TOUT
            RecalculerTableau(isProfil: false); // Pour FTU Circulaire
            // Both FTU tables depend on the procedure, so both are recomputed. The circular pass
            // also refreshes the result boxes, and the profile pass refreshes the statistics.
            RecalculerTableau(isProfil: true);  // Pour Profil
        }
    
        // --- ÉVÉNEMENTS DE MODIFICATION ---

        // Pour l'onglet FTU Circulaire
        private void DataGridFTUCirc_CellEditEnding(object sender, EventArgs e)
        {
            // Branché aussi sur RowEditEnding : la fin de ligne relance le calcul et rafraîchit la grille
            // On lance avec une priorité basse (Background) pour attendre que WPF a fini son propre cycle de liaison
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // CellEditEnding fires before the edited text is written back to the row, so the
                // recompute is queued at Background priority to run after the binding commits; run
                // inline, it would read the old value. The point combos follow because a new
                // thickness can change which points are minimal.
                RecalculerTableau(isProfil: false);
                RafraichirCombosProfil();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        private void BtnValiderRefPoint_Click(object sender, RoutedEventArgs e)
        {
            if (ListeMesuresProfilFTU == null || ListeMesuresProfilFTU.Count == 0)
            {
                MessageBox.Show("Le tableau 'Relevé FTU Profil' est vide.");
                return;
            }

            // The value computed here is a dB level, either an average or a single point's dB. It
            // is written to tbRef as the reference that every row's dB is compared with.
            double epReference = 0;

            // CAS 1 : Moyenne intelligente
            if (RbRefMoyenne.IsChecked == true)
            {
                // 1. On récupère le texte brut
                string startNum = TxtRefMoyenneDeb.Text.Trim();
                string endNum = TxtRefMoyenneFin.Text.Trim();

                // Range matching keeps only the digits on both sides, so "P2" to "P4" selects
                // points numbered 2, 3 and 4 whatever their prefix. A bound with no digit fails to
                // parse, selects nothing and leads to the message below.
                var plage = ListeMesuresProfilFTU.Where(m =>
                    int.TryParse(new string(m.NumPoint.Where(char.IsDigit).ToArray()), out int n) &&
                    int.TryParse(new string(startNum.Where(char.IsDigit).ToArray()), out int s) &&
                    int.TryParse(new string(endNum.Where(char.IsDigit).ToArray()), out int f) &&
                    n >= s && n <= f).ToList();


                if (plage.Any())
                {
                    // For example, dB values of 40, 42 and 44 in the range give a reference of 42.
                    epReference = plage.Average(m => m.dB);
                }
                else
                {
                    MessageBox.Show("Aucun point de profil trouvé dans cet intervalle.");
                    return;
                }
            }
            // CAS 2 : Point Unique
            else
            {
                // On récupère le texte brut (ex: "P7")
                string targetId = TxtRefPointUnique.Text.Trim();

                // Recherche du point par son numéro affiché

                var point = ListeMesuresProfilFTU.FirstOrDefault(m =>
             m.NumPoint.Equals(targetId, StringComparison.OrdinalIgnoreCase) ||
             new string(m.NumPoint.Where(char.IsDigit).ToArray()) == targetId);

                // A point matches either its full label, ignoring case, or its digits alone, so
                // typing 7 finds P7. The first match in list order wins.
                if (point != null) epReference = point.dB;
                else { MessageBox.Show("Point de profil introuvable."); return; }
            }

            // Écriture dans la zone de référence
            if (tbRef != null) tbRef.Text = epReference.ToString("F1");

            // Recalcul
            RecalculerTableau(isProfil: false);
            // tbRef is written with one decimal in the current culture, and RecalculerTableau
            // reads either decimal mark. Both tables are recomputed because they share this
            // reference.
            RecalculerTableau(isProfil: true);
        }
        private void BtnTracerProfilFTU_Click(object sender, RoutedEventArgs e)
        {
            // Requires at least one profile point, since the span below uses Min and Max of
            // PositionX.
            if (ListeMesuresProfilFTU.Count == 0)
            {
                MessageBox.Show("Le tableau est vide. Cliquez sur TEST d'abord.");
                return;
            }

            if (!double.TryParse(TxtCentreX.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double cx)) return;
            if (!double.TryParse(TxtCentreY.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double cy)) return;

            // Centres the FTU profile horizontally on Centre X over the FTU profile positions, the
            // same way as the UT profile.
            double minX = ListeMesuresProfilFTU.Min(m => m.PositionX);
            double maxX = ListeMesuresProfilFTU.Max(m => m.PositionX);
            double longueurTotaleMm = (maxX - minX) * Constants.PxPerMm;
            double originX = cx - (longueurTotaleMm / 2.0);
            double originY = cy + 100;

            // The FTU profile is drawn with fixed 3/1/3 point counts, not the remembered dialog
            // counts, in FTU mode without axis text or title block. The statistics boxes are then
            // refreshed from the current corrected values.
            if (_utModule == null)
            {
                if (this.Owner is MainWindow mw) _utModule = new UTModule(mw);
                else return;
            }
            // 1. On dessine le tableau (Globale pour le profil FTU)
            _utModule.DrawProfilLongitudinal(
              ListeMesuresProfilFTU,
                 originX,
                  originY,
               Constants.PxPerMm,
               Constants.PxPerMm,
              TraceMini: true,
               false,
               false,
              new ProfilPointConfig { Amont = 3, Centre = 1, Aval = 3 },
              false
       );

            // 2. AFFICHAGE DES STATISTIQUES PHYSIQUES
            CalculerStatsProfil();

            this.Owner.Activate();
        }
        
        private void DataGridProfil_CellEditEnding(object sender, EventArgs e)
        {
            // Idem pour le profil (cellule et ligne)
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only the profile table is recomputed, because the point combos depend on the
                // circular readings alone. The deferral has the same reason as in the circular
                // grid.
                RecalculerTableau(isProfil: true);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CalculerStatsProfil()
        {
            // Both minima below need at least one row.
            if (ListeMesuresProfilFTU.Count == 0) return;

            // 1. ÉPAISSEUR PHYSIQUE RÉELLE (Celle de la pièce)
            double minPhysique = ListeMesuresProfilFTU.Min(m => m.Epaisseur);

            // 2. ÉPAISSEUR EXPLOITABLE (Avec l'incertitude, pour la sécurité)
            double minCorrecte = ListeMesuresProfilFTU.Min(m => m.EpCorrigee);

            // Trouver le point associé à la sécurité
            MesureProfil pireSecurite = ListeMesuresProfilFTU.First(m => m.EpCorrigee == minCorrecte);

           
            // The position shown belongs to the row with the lowest corrected thickness. It is
            // found by exact equality with a minimum taken from the same values, so a match always
            // exists, and on ties the first row wins.
            TxtProfilMini.Text = minPhysique.ToString("F2") + " mm";

            if (TxtProfilMiniCorr != null) TxtProfilMiniCorr.Text = minCorrecte.ToString("F2") + " mm";

            // PositionX is shown with its default current-culture formatting, unlike the
            // two-decimal thickness boxes.
            TxtProfilPosMini.Text = "X = " + pireSecurite.PositionX;

            // --- LOGIQUE MAINTENANCE ---
            // On décide si la pièce est "A surveiller" ou "Conforme" selon la CORRECTE

            if (minCorrecte < 4.37)
            {
                // The status uses a fixed limit of 4.37 on the corrected minimum, independent of
                // the threshold box. For example, 4.30 shows "À surveiller", and exactly 4.37
                // shows "Conforme".
                TxtProfilStatut.Text = "À surveiller";
                
            }
            else
            {
                TxtProfilStatut.Text = "Conforme";
            }
        }

        private void RbRef_Checked(object sender, RoutedEventArgs e) { UpdateVisibilityReference(); }
        private void UpdateVisibilityReference()
        {
            // Checked fires while XAML is still building the window, when RbRefMoyenne's IsChecked
            // is applied before the panels further down exist. The method returns until both
            // exist, and the constructor calls it again afterwards.
            if (StkMoyenneInputs == null || TxtRefPointUnique == null) return;
            // Mean mode shows the from/to boxes and single-point mode shows the point box. Only
            // visibility changes; the hidden boxes keep their text.
            if (RbRefMoyenne.IsChecked == true)
            {
                StkMoyenneInputs.Visibility = Visibility.Visible;
                TxtRefPointUnique.Visibility = Visibility.Collapsed;
            }
            else
            {
                StkMoyenneInputs.Visibility = Visibility.Collapsed;
                TxtRefPointUnique.Visibility = Visibility.Visible;
            }
        }

        private void RbProfil_Checked(object sender, RoutedEventArgs e)
        {
            // Switching between Mini and Proche changes both the visible inputs and whether the X
            // box can be edited, so both are refreshed.
            UpdateVisibilityProfil();
            MettreAJourCoteX();
        }
        private void UpdateVisibilityProfil()
        {
            // Same early-call guard as the reference panel, since RbProfilMini is checked in XAML
            // before the label and the second combo exist.
            if (StkProfilEt == null || LblProfilTitre == null) return;

            // Mini profiles through one point. Proche profiles between the chosen point and a
            // neighbour picked in the second combo.
            if (RbProfilMini.IsChecked == true)
            {
                // Mode Mini => Point unique
                StkProfilEt.Visibility = Visibility.Collapsed;
                LblProfilTitre.Text = "Profil sur point n°";
            }
            else
            {
                // Mode Proche => Deux points
                StkProfilEt.Visibility = Visibility.Visible;
                LblProfilTitre.Text = "Profil entre points n°";
            }
        }

        private void CbProfilPoint1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 1. Sécurité : Si rien n'est sélectionné ou pas assez de points
            if (CbProfilPoint1.SelectedItem == null || ListeMesuresFTU.Count < 2) return;

            // The items are the int Ids put there by RafraichirCombosProfil, so the cast holds.
            // The Id is searched because neighbours are defined by list position, not by Id value.
            int idSelectionne = (int)CbProfilPoint1.SelectedItem;
            int indexSelectionne = -1;

            // 2. Trouver l'index du point choisi
            for (int i = 0; i < ListeMesuresFTU.Count; i++)
            {
                if (ListeMesuresFTU[i].Id == idSelectionne)
                {
                    indexSelectionne = i;
                    break;
                }
            }

            if (indexSelectionne == -1) return;

            // 3. Calculer le voisin gauche et droit (avec rotation)
            int nbPoints = ListeMesuresFTU.Count;
            // Neighbours wrap around the circle. With 8 readings and the selection at index 0, the
            // left neighbour is index 7 and the right is index 1. With exactly 2 readings, both
            // neighbours are the same point.
            int indexGauche = (indexSelectionne - 1 + nbPoints) % nbPoints;
            int indexDroite = (indexSelectionne + 1) % nbPoints;

            // 4. Récupérer les vrais numéros
            int voisinGauche = ListeMesuresFTU[indexGauche].Id;
            int voisinDroite = ListeMesuresFTU[indexDroite].Id;

            // 5. Remplir la 2ème box avec ces 2 choix
            CbProfilPoint2.ItemsSource = new List<int> { voisinGauche, voisinDroite };

            // 6. Sélectionner le voisin de droite par défaut
            CbProfilPoint2.SelectedIndex = 1;
            // Refreshes the X box for the newly chosen pair, whether or not the second combo
            // raised its own change.
            MettreAJourCoteX();
        }
        private void CbProfilPoint2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MettreAJourCoteX();
        }

        // --- GESTION DES COMBOBOXES PROFIL ---
        private void RafraichirCombosProfil()
        {
            // 1. On vérifie qu'on a bien des données et que l'UI est chargée
            if (ListeMesuresFTU == null || ListeMesuresFTU.Count == 0 || CbProfilPoint1 == null)
            {
                // With no readings the first combo is emptied, so no stale Id stays selectable.
                if (CbProfilPoint1 != null) CbProfilPoint1.ItemsSource = null;
                return;
            }

            // 2. RECHERCHE DE L'ÉPAISSEUR MINIMALE
            double minEp = ListeMesuresFTU.Min(m => m.Epaisseur);

            // 3. ON RÉCUPÈRE TOUS LES POINTS QUI ONT CETTE MÊME ÉPAISSEUR
            var listeMinimums = ListeMesuresFTU
                                .Where(m => m.Epaisseur == minEp)
                                .Select(m => m.Id)
                                .Distinct()
                                .ToList();

            // 4. ON REMPLIT LA COMBOBOX AVEC CES POINTS
            CbProfilPoint1.ItemsSource = listeMinimums;

            // 5. SÉLECTION AUTOMATIQUE DU PREMIER TROUVÉ
            if (listeMinimums.Count > 0)
            {
                // Si rien n'est sélectionné (ou si l'ancienne sélection n'est plus valide), on prend le 1er
                if (CbProfilPoint1.SelectedItem == null || !listeMinimums.Contains((int)CbProfilPoint1.SelectedItem))
                {
                    // Only points sharing the exact lowest thickness are offered. For example,
                    // readings 5.1, 4.8, 4.8 and 5.0 with Ids 1 to 4 give choices 2 and 3. A
                    // current choice that is still in the list is left as is; otherwise the first
                    // is selected, which fires the point-1 handler and refreshes the neighbours.
                    CbProfilPoint1.SelectedIndex = 0;
                }
            }
            else
            {
                CbProfilPoint1.ItemsSource = null;
            }
            // Runs even when the selection stayed the same, so a changed row count still updates
            // the step and the X box.
            MettreAJourCoteX();
        }
        private void MettreAJourCoteX()
        {
           
            // The guards cover calls from the circumference TextChanged handler, which can fire
            // before the combo or the readings exist.
            if (CbProfilPoint1 == null || TxtCoteX == null || TxtCirconference == null) return;
            if (CbProfilPoint1.SelectedItem == null || ListeMesuresFTU == null || ListeMesuresFTU.Count == 0) return;
            // Circumference accepts either decimal mark. Until it is a number, the X and
            // step boxes keep their last text.
            if (!double.TryParse(TxtCirconference.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double circonf)) return;

            // 1. CALCUL DU PAS GLOBAL (pour affichage)
            double pasGlobal = circonf / ListeMesuresFTU.Count;
            // For example, a circumference of 100 with 8 readings gives a step of 12.50, and the
            // point at list index 3 sits at 37.5.
            TxtFtuPas.Text = pasGlobal.ToString("F2");

            // 2. RÉCUPÉRATION DU POINT 1 (Toujours vrai)
            int idPoint1 = (int)CbProfilPoint1.SelectedItem;
            // The position comes from the reading's index in the list, so reordering rows moves a
            // point even if its Id stays the same.
            var p1 = ListeMesuresFTU.FirstOrDefault(m => m.Id == idPoint1);
            if (p1 == null) return;

            // Calcul théorique de la position du point 1
            double posTheo1 = Math.Round(ListeMesuresFTU.IndexOf(p1) * pasGlobal, 1);

            // Affichage du point 1 (Position de l'axe)
            TxtCoteX.Text = posTheo1.ToString("F1");

            // 3. GESTION SELON LE MODE SÉLECTIONNÉ
            if (RbProfilMini.IsChecked == true)
            {
                // Mini mode locks the box to the computed position with a grey background. Proche
                // leaves it editable; the typed value is then checked against the two points by
                // ValiderSaisieCoteX or the LostFocus handler.
                TxtCoteX.IsReadOnly = true;
                TxtCoteX.Background = new SolidColorBrush(Color.FromRgb(240, 240, 240));
            }
            else
            {
                TxtCoteX.IsReadOnly = false;
                TxtCoteX.Background = Brushes.White; // Blanc pour dire "Saisissable"
            }
        }

        // 4. LOGIQUE DE VALIDATION (Appelée lors du changement de point ou validation)
        private void ValiderSaisieCoteX()
        {
            // Called on Enter from the X box and by "Valider la sélection". It needs readings, a
            // first point and a numeric circumference.
            if (ListeMesuresFTU == null || ListeMesuresFTU.Count == 0) return;
            if (CbProfilPoint1.SelectedItem == null) return;
            if (!double.TryParse(TxtCirconference.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double circonf)) return;

            double pas = circonf / ListeMesuresFTU.Count;

            // Récupération de la position théorique du Point 1
            int id1 = (int)CbProfilPoint1.SelectedItem;
            var p1 = ListeMesuresFTU.FirstOrDefault(m => m.Id == id1);
            if (p1 == null) return;
            // The position is rounded to one decimal like the displayed value, so the limits match
            // what the user sees.
            double pos1 = Math.Round(ListeMesuresFTU.IndexOf(p1) * pas, 1);

            // MODE 1 : MINI (Reset à la valeur calculée)
            if (RbProfilMini.IsChecked == true)
            {
                // In Mini mode any typed text is replaced with the computed position.
                TxtCoteX.Text = pos1.ToString("F1");
                return;
            }

            // MODE 2 : PROCHE (Vérification des limites)
            if (CbProfilPoint2.SelectedItem == null)
            {
                // Without a second point there is no range to check, so the box returns to point
                // 1's position.
                TxtCoteX.Text = pos1.ToString("F1");
                return;
            }

            int id2 = (int)CbProfilPoint2.SelectedItem;
            var p2 = ListeMesuresFTU.FirstOrDefault(m => m.Id == id2);

            // Position théorique Point 2
            double pos2 = Math.Round(ListeMesuresFTU.IndexOf(p2) * pas, 1);

            // The two points bound an arc of the circle; min and max are their positions in
            // ascending order.
            double min = Math.Min(pos1, pos2);
            double max = Math.Max(pos1, pos2);

            // Détection du wrap (Point 0 dans l'intervalle)
            bool isWrapping = Math.Abs(max - min) > (circonf / 2.0);

            // An arc longer than half the circumference is taken to cross position 0. For example,
            // with a circumference of 100 and 8 readings, neighbours at 0 and 87.5 are 87.5 apart,
            // which is more than 50, so the accepted values are 87.5 and above or 0 and below.
            // Commas become dots before the invariant parse.
            if (double.TryParse(TxtCoteX.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
            {
                bool valide = false;

                if (isWrapping)
                {
                    // Intervalle incluant le 0 (ex: de 97.5 à 2.5)
                    // Il faut que val >= max OU val <= min
                    if (val >= max || val <= min) valide = true;
                }
                else
                {
                    // Intervalle normal (ex: de 2.5 à 97.5)
                    // Il faut que val soit entre les deux
                    if (val >= min && val <= max) valide = true;
                }

                // An invalid value shows the limits and reverts to point 1's position. A valid
                // value is rewritten with one decimal, and text that does not parse also reverts.
                if (!valide)
                {
                    MessageBox.Show($"La cote doit être comprise entre {min:F1} et {max:F1} mm.", "Hors limites");
                    TxtCoteX.Text = pos1.ToString("F1"); // On annule
                }
                else
                {
                    TxtCoteX.Text = val.ToString("F1"); // On formate
                }
            }
            else
            {
                TxtCoteX.Text = pos1.ToString("F1");
            }
        }
        private void BtnValiderProfilSelection_Click(object sender, RoutedEventArgs e) { ValiderSaisieCoteX(); }
        // Gestion de la touche ENTRÉE sur la zone de saisie
        private void TxtCoteX_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter validates in place and is marked handled, so the key does nothing else in the
            // box.
            if (e.Key == Key.Enter)
            {
                ValiderSaisieCoteX();
                e.Handled = true; // Empêche le "Ding" sonore de Windows
            }
        }

        // Gestion de la perte de focus (quand on clique ailleurs)
        private void TxtCoteX_LostFocus(object sender, RoutedEventArgs e)
        {
            // En mode Mini, la cote n'est pas saisissable : rien à vérifier
            if (RbProfilMini.IsChecked == true) return;

            // Vérification des limites
            if (ListeMesuresFTU == null || ListeMesuresFTU.Count == 0) return;
            // LostFocus repeats the range check only in Proche mode and only with both points
            // chosen. It uses unrounded positions and, when the value is valid, leaves the typed
            // text unformatted.
            if (CbProfilPoint1.SelectedItem == null || CbProfilPoint2.SelectedItem == null) return;
            if (!double.TryParse(TxtCirconference.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double circonf)) return;

            int id1 = (int)CbProfilPoint1.SelectedItem;
            int id2 = (int)CbProfilPoint2.SelectedItem;

            var p1 = ListeMesuresFTU.FirstOrDefault(m => m.Id == id1);
            var p2 = ListeMesuresFTU.FirstOrDefault(m => m.Id == id2);

            if (p1 == null || p2 == null) return;

            double pas = circonf / ListeMesuresFTU.Count;
            double pos1 = ListeMesuresFTU.IndexOf(p1) * pas;
            double pos2 = ListeMesuresFTU.IndexOf(p2) * pas;

            double min = Math.Min(pos1, pos2);
            double max = Math.Max(pos1, pos2);
            bool isWrapping = Math.Abs(max - min) > (circonf / 2.0);

            if (double.TryParse(TxtCoteX.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double val))
            {
                bool valide = false;
                if (isWrapping) { if (val >= max || val <= min) valide = true; }
                else { if (val >= min && val <= max) valide = true; }

                if (!valide)
                {
                    MessageBox.Show($"La cote doit être comprise entre {min:F1} et {max:F1} mm.", "Valeur hors limite", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtCoteX.Text = pos1.ToString("F1");
                }
            }
            else
            {
                TxtCoteX.Text = pos1.ToString("F1");
            }
        }
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // On vérifie que l'événement vient bien du TabControl et pas d'un autre contrôle (comme les Sliders)
            if (e.Source is TabControl tabControl)
            {
                // Only the FTU tab needs syncing on entry; the circular tab's controls are kept
                // current by their own handlers.
                var tabItem = tabControl.SelectedItem as TabItem;

                // On vérifie si c'est l'onglet FTU Complet
                if (tabItem != null && tabItem.Header.ToString() == "FTU Complet")
                {
                    // On force l'affichage de la rotation pour mettre à jour le titre
                    double rotIU = _rotation90Active % 360;
                    // The label is filled from _rotation90Active, the circular slider's value,
                    // using the same plus-90 rule. It is overwritten from the FTU slider as soon
                    // as that slider moves.
                    double rotReelle = (rotIU + 90) % 360;
                    if (rotReelle < 0) rotReelle += 360;

                    if (LblFtuRotation != null)
                        LblFtuRotation.Text = $"Rotation : {rotIU:F0}° (Sens horaire : {rotReelle:F0}°)";

                    // On force aussi l'état des boutons (Flip)
                    if (BtnFtuFlipH != null)
                    {
                        // The flip flag may have been toggled from the circular tab, so the FTU
                        // button caption and weight are brought back in line with it.
                        BtnFtuFlipH.FontWeight = _isFlippedHorizontal ? FontWeights.Bold : FontWeights.Normal;
                        BtnFtuFlipH.Content = _isFlippedHorizontal ? "Flip : ON" : "Flip : OFF";
                    }
                    // On s'assure aussi que les combos sont à jour quand on arrive sur l'onglet
                    RafraichirCombosProfil();
                }
            }
        }
        private void RecalculerTableau(bool isProfil)
        {
            // Needs the calculator and a selected procedure; the procedure's display text is the
            // key passed to GetIncertitude.
            if (_calculateurIncertitude == null || CbProcedures.SelectedItem == null) return;

            string procSelected = CbProcedures.SelectedItem.ToString();

            // Lecture de la référence (tbRef commun aux deux vues)
            double xRef = 0;
            // The reference is a dB level read with either decimal mark. Empty or unreadable
            // text gives 0, so every reading above 10 dB then takes the fixed uncertainty.
            if (tbRef != null && !string.IsNullOrEmpty(tbRef.Text))
            {
                double.TryParse(tbRef.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out xRef);
            }

            if (isProfil)
            {
                // Logique pour le Profil
                if (ListeMesuresProfilFTU == null) return;
                foreach (var m in ListeMesuresProfilFTU)
                {
                    // For each reading: more than 10 dB above the reference forces an uncertainty
                    // of 1.0; otherwise the procedure's value for that thickness is used, or 0 if
                    // it is not a double. For example, reference 40, dB 52 and thickness 6.5 give
                    // 1.0 and a corrected 5.5. Exactly 10 dB above still uses the procedure.
                    if ((m.dB - xRef) > 10) { m.Incertitude = 1.0; }
                    else
                    {
                        object r = _calculateurIncertitude.GetIncertitude(m.Epaisseur, procSelected);
                        m.Incertitude = (r is double d) ? d : 0.0;
                    }
                    // The corrected thickness is rounded to two decimals, so the minima compared
                    // later are the rounded values.
                    m.EpCorrigee = Math.Round(m.Epaisseur - m.Incertitude, 2);
                }
                // Items.Refresh makes the grid re-read every row so the computed columns show the
                // new values; the statistics are then recomputed from them.
                // Refresh est refusé pendant l'édition d'une ligne (Tab) : il attend alors RowEditEnding.
                if (DataGridProfil?.Items is System.ComponentModel.IEditableCollectionView vp && !vp.IsAddingNew && !vp.IsEditingItem) DataGridProfil.Items.Refresh();
                CalculerStatsProfil();
            }
            else
            {
                // Logique pour FTU Circulaire
                if (ListeMesuresFTU == null) return;

                foreach (var m in ListeMesuresFTU)
                {
                    // Circular readings follow the same rule as the profile, against the same
                    // reference and procedure.
                    if (m.dB - xRef > 10) { m.Incertitude = 1.0; }
                    else
                    {
                        object r = _calculateurIncertitude.GetIncertitude(m.Epaisseur, procSelected);
                        m.Incertitude = (r is double d) ? d : 0.0;
                    }
                    m.EpCorrigee = Math.Round(m.Epaisseur - m.Incertitude, 2);
                }

                if (DataGridMesuresFTUCirc?.Items is System.ComponentModel.IEditableCollectionView vc && !vc.IsAddingNew && !vc.IsEditingItem) DataGridMesuresFTUCirc.Items.Refresh();
                // The result boxes are refreshed from the newly corrected rows.
                UpdateResultatsFTU();
            }
        }
        // ==========================================
        // MOTEUR COPIER-COLLER "EXCEL FRIENDLY" (STRING)
        // ==========================================


        private void DataGrid_Generic_KeyDown(object sender, KeyEventArgs e)
        {
            // Shared by every grid, so all tables get the same tab-separated copy, paste and
            // delete behaviour.
            var grid = sender as DataGrid;
            if (grid == null) return;

            // 1. COPIER (Ctrl + C)
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Marking the key handled replaces the grid's built-in copy with the row-by-row
                // version below.
                e.Handled = true;
                CopyToClipboardForExcel(grid);
            }
            // 2. COLLER (Ctrl + V)
            else if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Paste runs only on editable grids that allow new rows, because pasted lines are
                // always appended. Otherwise the key is left to the grid.
                if (!grid.IsReadOnly && grid.CanUserAddRows)
                {
                    PasteToDataGrid(grid);

                    // Recalcul si collage dans tableau incertitudes
                    if (grid == DataGridMesuresFTUCirc)
                    {
                        // After a paste into a measurement table, its computed columns and
                        // dependent displays are rebuilt. Indication and UT tables need no
                        // recompute.
                        RecalculerTableau(false);
                        RafraichirCombosProfil();
                    }
                    else if (grid == DataGridProfil) RecalculerTableau(true);

                    e.Handled = true;
                }
            }
            // 3. SUPPRIMER (Touche Suppr)
            else if (e.Key == Key.Delete)
            {
                if (!grid.IsReadOnly)
                {
                    // Delete clears the selected editable cells instead of removing rows.
                    ClearSelectedCells(grid);
                    e.Handled = true;
                }
            }
        }

        private void CopyToClipboardForExcel(DataGrid grid)
        {
            // On récupère les lignes sélectionnées
            var selectedItems = grid.SelectedItems.Cast<object>().ToList();
            // With cell selection, SelectedItems can be empty while cells are chosen, so the rows
            // behind the selected cells are used instead. Any selected cell copies its whole row.
            if (selectedItems.Count == 0 && grid.SelectedCells.Count > 0)
            {
                selectedItems = grid.SelectedCells.Select(c => c.Item).Distinct().ToList();
            }
            if (selectedItems.Count == 0) return;

            StringBuilder sb = new StringBuilder();

            // En-têtes
            foreach (var col in grid.Columns)
            {
                // A header line of visible column titles comes first, tab-separated. The trailing
                // tab is dropped by shortening the builder by one character.
                if (col.Visibility == System.Windows.Visibility.Visible)
                {
                    // Nettoyage des sauts de ligne dans l'en-tête
                    string header = col.Header.ToString().Replace("\r", "").Replace("\n", "");
                    sb.Append(header + "\t");
                }
            }
            if (sb.Length > 0) sb.Length--;
            sb.AppendLine();

            // Données
            foreach (var item in selectedItems)
            {
                foreach (var col in grid.Columns)
                {
                    if (col.Visibility == System.Windows.Visibility.Visible)
                    {
                        string value = "";

                        if (col is DataGridTextColumn textCol && textCol.Binding is Binding binding)
                        {
                            // Values are read by binding path through reflection, so only plain
                            // property paths are found. Doubles use the current culture, so a
                            // spreadsheet in the same locale reads them as numbers.
                            string path = binding.Path.Path;
                            var prop = item.GetType().GetProperty(path);
                            if (prop != null)
                            {
                                var rawObj = prop.GetValue(item, null);
                                if (rawObj is double d)
                                    value = d.ToString(CultureInfo.CurrentCulture);
                                else
                                    value = rawObj?.ToString() ?? "";
                            }
                        }

                        // Suppression des résidus de cellule dans la valeur
                        // Si la valeur contient déjà un \n (mesure sur plusieurs lignes), on aplatit pour ne pas décaler Excel
                        value = value.Replace("\t", " ").Replace("\r", "").Replace("\n", " ");

                        sb.Append(value + "\t");
                    }
                }
                if (sb.Length > 0) sb.Length--;
                sb.AppendLine();
            }

            // Passing true keeps the text on the clipboard after the application closes. Clipboard
            // failures are reported in a message instead of being thrown.
            try { Clipboard.SetDataObject(sb.ToString(), true); }
            catch (Exception ex) { MessageBox.Show("Erreur presse-papier : " + ex.Message); }
        }

        private void PasteToDataGrid(DataGrid grid)
        {
            // Reads plain text only. CRLF and LF line ends are both split, and blank lines are
            // dropped.
            string text = Clipboard.GetText();
            if (string.IsNullOrEmpty(text)) return;

            // Ajout du \n tout seul pour gérer le format Linux/CSV
            string[] rows = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (rows.Length == 0) return;

            // Récupération liste cible
            if (!(grid.ItemsSource is System.Collections.IList targetList)) return;
            // The item type is the single generic argument of the bound collection, such as
            // MesureFTU for the FTU grid. Single throws if the list type has no generic argument
            // or more than one.
            Type listType = targetList.GetType().GetGenericArguments().Single();

            foreach (string row in rows)
            {
                string[] cells = row.Split('\t');
                // Each line becomes a new row appended at the end; existing rows and the selection
                // are never overwritten.
                object newItem = Activator.CreateInstance(listType);
                int cellIndex = 0;

                foreach (var col in grid.Columns)
                {
                    if (col.Visibility == System.Windows.Visibility.Visible)
                    {
                        // Cells are matched to visible columns from left to right. Read-only
                        // columns consume a cell without being written, so a block copied with its
                        // computed columns lines up again. Extra cells are ignored, and missing
                        // cells leave the defaults.
                        if (cellIndex >= cells.Length) break;
                        if (col.IsReadOnly) { cellIndex++; continue; }

                        if (col is DataGridTextColumn textCol && textCol.Binding is Binding binding)
                        {
                            string path = binding.Path.Path;
                            string valStr = cells[cellIndex].Trim();

                            var prop = listType.GetProperty(path);
                            if (prop != null && prop.CanWrite)
                            {
                                try
                                {
                                    // Nettoyage préventif des virgules ici aussi
                                    valStr = valStr.Replace(",", ".");
                                    // Every decimal mark first becomes a dot, then a comma under a
                                    // comma-decimal culture, because Convert.ChangeType parses
                                    // with the current culture: "4,5" and "4.5" both give 4.5. The
                                    // swap also applies to text columns, so "P1.2" is stored as
                                    // "P1,2" in such a culture.
                                    if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
                                        valStr = valStr.Replace(".", ",");

                                    Type propType = prop.PropertyType;
                                    Type targetType = Nullable.GetUnderlyingType(propType) ?? propType;
                                    // Empty cells set null. A value that fails to convert is
                                    // skipped without a message, and the row is still added.
                                    object safeValue = string.IsNullOrEmpty(valStr) ? null : Convert.ChangeType(valStr, targetType);
                                    prop.SetValue(newItem, safeValue);
                                }
                                catch { }
                            }
                        }
                        cellIndex++;
                    }
                }
                targetList.Add(newItem);
            }
        }

        /// <summary>
        /// No recompute runs after clearing, so the computed columns and results keep their values
        /// until the next edit or recompute.
        /// </summary>
        private void ClearSelectedCells(DataGrid grid)
        {
            // On récupère toutes les cellules sélectionnées (pas juste les lignes)
            var selectedCells = grid.SelectedCells;

            // On parcourt les cellules sélectionnées
            foreach (var cellInfo in selectedCells)
            {
                // Only editable text columns bound to a writable property are reset: strings to
                // empty, double and float to 0, int to 0, anything else to null.
                var item = cellInfo.Item; // La ligne de données (ex: un objet MesureFTU)

                if (cellInfo.Column is DataGridTextColumn textCol && !textCol.IsReadOnly)
                {
                    // C'est une colonne de texte éditable
                    var binding = textCol.Binding as Binding;
                    if (binding != null)
                    {
                        string path = binding.Path.Path;
                        // On récupère la propriété (ex: "Epaisseur") par Réflexion
                        var prop = item.GetType().GetProperty(path);

                        if (prop != null && prop.CanWrite)
                        {
                            try
                            {
                                // On met à null ou chaine vide selon le type
                                object emptyVal = null;
                                if (prop.PropertyType == typeof(string)) emptyVal = "";
                                else if (prop.PropertyType == typeof(double) || prop.PropertyType == typeof(float)) emptyVal = 0.0;
                                else if (prop.PropertyType == typeof(int)) emptyVal = 0;

                                // Errors from SetValue are caught per cell, so one failing cell
                                // does not stop the others.
                                prop.SetValue(item, emptyVal);
                            }
                            catch { }
                        }
                    }
                }
            }

            // On valide la ligne en cours d'édition avant de rafraîchir l'affichage (sinon Refresh lève une exception)
            if (grid.CommitEdit(DataGridEditingUnit.Row, true)) grid.Items.Refresh();
        }

        // --- MENUS ---
        private DataGrid GetSourceDataGrid(object sender)
        {
            // The context menu is declared with x:Shared False, so each grid gets its own instance
            // whose PlacementTarget is that grid. That is how one set of menu handlers knows which
            // table to act on.
            MenuItem menuItem = sender as MenuItem;
            if (menuItem == null) return null;
            ContextMenu contextMenu = menuItem.Parent as ContextMenu;
            if (contextMenu == null) return null;
            return contextMenu.PlacementTarget as DataGrid;
        }

        private void MenuCopier_Click(object sender, RoutedEventArgs e)
        {
            DataGrid grid = GetSourceDataGrid(sender);
            if (grid != null) CopyToClipboardForExcel(grid);
        }

        private void MenuColler_Click(object sender, RoutedEventArgs e)
        {
            DataGrid grid = GetSourceDataGrid(sender);
            // Same conditions as Ctrl+V. After a paste from the menu only the tables are
            // recomputed, without refreshing the profile point combos.
            if (grid != null && !grid.IsReadOnly && grid.CanUserAddRows)
            {
                PasteToDataGrid(grid);
                if (grid == DataGridMesuresFTUCirc) RecalculerTableau(isProfil: false);
                if (grid == DataGridProfil) RecalculerTableau(isProfil: true);
            }
        }

        private void MenuToutSelectionner_Click(object sender, RoutedEventArgs e)
        {
            DataGrid grid = GetSourceDataGrid(sender);
            // Selects every cell of the grid the menu was opened on.
            if (grid != null) grid.SelectAll();
        }

        private void MenuEffacerContenu_Click(object sender, RoutedEventArgs e)
        {
            DataGrid grid = GetSourceDataGrid(sender);
            if (grid != null && !grid.IsReadOnly)
            {
                // Nous utilisons la même méthode que pour la touche Suppr
                ClearSelectedCells(grid);
            }
        }

        private void MenuSupprimerLigne_Click(object sender, RoutedEventArgs e)
        {
            DataGrid grid = GetSourceDataGrid(sender);

            // Vérification : On a besoin de la grille et de lignes sélectionnées
            if (grid == null || grid.IsReadOnly || grid.SelectedItems.Count == 0) return;

            // 1. Confirmation (seulement si plusieurs lignes, pour ne pas être trop intrusif sur une ligne)
            if (grid.SelectedItems.Count > 1)
            {
                // Single-row deletes go ahead without asking; larger selections need a Yes.
                var reponse = MessageBox.Show($"Voulez-vous supprimer ces {grid.SelectedItems.Count} lignes ?",
                                              "Confirmation",
                                              MessageBoxButton.YesNo,
                                              MessageBoxImage.Warning);
                if (reponse == MessageBoxResult.No) return;
            }

            // 2. Suppression sécurisée
            // On récupère la collection liée pour pouvoir supprimer des objets dedans
            if (grid.ItemsSource is System.Collections.IList sourceList)
            {
                // On ne peut pas boucler sur grid.SelectedItems pendant qu'on supprime (erreur "Collection modified"),
                // donc on fait d'abord une copie de la sélection dans une liste temporaire.
                var itemsToDelete = new System.Collections.Generic.List<object>();
                foreach (var item in grid.SelectedItems)
                {
                    itemsToDelete.Add(item);
                }

                // Maintenant on supprime les éléments un par un
                foreach (var item in itemsToDelete)
                {
                    sourceList.Remove(item);
                }

                // 3. Recalculs globaux
                if (grid == DataGridMesuresFTUCirc)
                {
                    // Removing readings changes the minima and the FTU step, so the tables and the
                    // combos are rebuilt.
                    RecalculerTableau(isProfil: false);
                    RafraichirCombosProfil();
                }
                else if (grid == DataGridProfil)
                {
                    RecalculerTableau(isProfil: true);
                }
            }
        }
        private void MenuAjouterLigne_Click(object sender, RoutedEventArgs e)
        {
            // Appends a default-constructed item of the collection's item type and scrolls to it.
            // No recompute runs until the new row is edited.
            DataGrid grid = GetSourceDataGrid(sender);
            if (grid == null || grid.ItemsSource == null) return;

            if (grid.ItemsSource is System.Collections.IList listInstance)
            {
                // On récupère le type T ( ex: MesureFTU) de la liste
                Type type = listInstance.GetType().GetGenericArguments().Single();

                // On crée une instance vide
                object newItem = Activator.CreateInstance(type);

                // On l'ajoute
                listInstance.Add(newItem);

                // On scrolle vers la fin pour voir la nouvelle ligne
                grid.ScrollIntoView(newItem);
            }
        }

        private void MenuInsererLigne_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            var grid = GetSourceDataGrid(sender);

            // Vérifications de sécurité
            if (grid == null || grid.ItemsSource == null || grid.SelectedItem == null) return;
            if (!(grid.ItemsSource is System.Collections.IList list)) return;

            // Insertion is relative to the selected row, found by reference in the bound list. The
            // menu item's Tag chooses above or below.
            int currentIndex = list.IndexOf(grid.SelectedItem);
            if (currentIndex == -1) return;

            // Création du nouvel objet vide
            Type type = list.GetType().GetGenericArguments().Single();
            object newItem = Activator.CreateInstance(type);

            // Déterminer où insérer (Dessus = currentIndex, Dessous = currentIndex + 1)
            int insertIndex = ((string)menuItem.Tag == "Above") ? currentIndex : currentIndex + 1;

            // Insertion
            if (insertIndex >= 0 && insertIndex <= list.Count)
                list.Insert(insertIndex, newItem);
            else
                list.Add(newItem); // Sécurité si hors limites

            // On s'assure que la nouvelle ligne est visible
            grid.ScrollIntoView(newItem);

            // Recalcul si c'est une grille de mesures
            if (grid == DataGridMesuresFTUCirc)
            {
                RecalculerTableau(isProfil: false);
                RafraichirCombosProfil();
            }
            // A FTU circular insert shifts every later point's position, hence the combo refresh.
            // An insert in the FTU profile grid or the advanced UT grid triggers the FTU profile
            // recompute.
            if (grid == DataGridProfil || grid == DataGridMesuresProfilUTAvance) RecalculerTableau(isProfil: true);
        }

        private void MenuViderTableau_Click(object sender, RoutedEventArgs e)
        {
            DataGrid grid = GetSourceDataGrid(sender);
            if (grid == null) return;

            // On vérifie que c'est bien une liste modifiable
            if (!(grid.ItemsSource is System.Collections.IList list) || list.Count == 0) return;

            // Confirmation de l'utilisateur (sécurité pour ne pas tout effacer par erreur)
            var result = MessageBox.Show("Êtes-vous sûr de vouloir TOUT effacer ?",
                                         "Attention",
                                         MessageBoxButton.YesNo,
                                         MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // A confirmed clear empties the bound collection. UpdateResultatsFTU and
                // CalculerStatsProfil return early on empty lists, so their boxes keep their
                // previous values, while the point combos are emptied when the FTU list is empty.
                list.Clear();

                // Mise à jour des résultats FTU et des combos du profil
                UpdateResultatsFTU();
                RafraichirCombosProfil();

                if (grid == DataGridProfil)
                {
                    // PROFIL : On recalcule
                    RecalculerTableau(isProfil: true);
                    CalculerStatsProfil();
                }
            }
        }


        // --- GESTION SAUVEGARDE / CHARGEMENT ---
        private void BtnSauvegarder_Click(object sender, RoutedEventArgs e)
        {
            // 1. Détection de l'onglet (Contexte !)
            var selectedTab = MainTabControl.SelectedItem as TabItem;

            string title;
            if (selectedTab == null)
            {
                title = null;
            }
            else
            {
                title = selectedTab.Header.ToString();
            }

            // Si title est null, on remplace par une chaîne vide pour éviter l'erreur
            if (title == null)
            {
                title = "";
            }
            // Only a tab header containing "FTU" selects the FTU format. Every other tab, or no
            // selection, saves the UT data.
            bool isFTURelevant = title.Contains("FTU");

            var saveFileDialog = new SaveFileDialog();

            // FTU files use the .mvdf extension and UT files use .mvdu; the load handler checks
            // the same pairing.
            if (isFTURelevant)
            {
                saveFileDialog.Filter = "Fichier FTU (*.mvdf)|*.mvdf";
                saveFileDialog.FileName = "Mesures_FTU";
                saveFileDialog.Title = "Sauvegarder les données FTU";
            }
            else
            {
                saveFileDialog.Filter = "Fichier UT (*.mvdu)|*.mvdu";
                saveFileDialog.FileName = "Mesures_UT";
                saveFileDialog.Title = "Sauvegarder les données UT";
            }

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    object dataToSave;

                    // Each format stores the four common boxes, read with either decimal mark
                    // and saved as 0 when unreadable, plus only its own tables.
                    if (isFTURelevant)
                    {
                        // On crée un pack FTU ne contenant que du FTU
                        var saveData = new FTUSaveData();

                        // --- Métadonnées FTU ---

                        // 1. Circonférence
                        saveData.Circonference = double.TryParse(TxtCirconference.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var vCirc) ? vCirc : 0;

                        // 2. Centre X
                        saveData.CentreX = double.TryParse(TxtCentreX.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var vCx) ? vCx : 0;

                        // 3. Centre Y
                        saveData.CentreY = double.TryParse(TxtCentreY.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var vCy) ? vCy : 0;

                        // 4. Diamètre
                        saveData.Diametre = double.TryParse(TxtDiametre.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var vDiam) ? vDiam : 0;

                        // --- Données Tabulaires FTU ---
                        saveData.MesuresFTU = new List<MesureFTU>(ListeMesuresFTU);
                        // The collections are copied into new lists that hold the same row
                        // objects.
                        saveData.MesuresProfilFTU = new List<MesureProfil>(ListeMesuresProfilFTU);

                        dataToSave = saveData;
                    }
                    else
                    {
                        // On crée un pack UT ne contenant que de l'UT
                        var saveData = new UTSaveData();

                        // --- Métadonnées UT ---

                        // 1. Circonférence
                        saveData.Circonference = double.TryParse(TxtCirconference.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var vCirc) ? vCirc : 0;

                        // 2. Centre X
                        saveData.CentreX = double.TryParse(TxtCentreX.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var vCx) ? vCx : 0;

                        // 3. Centre Y
                        saveData.CentreY = double.TryParse(TxtCentreY.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var vCy) ? vCy : 0;

                        // 4. Diamètre
                        saveData.Diametre = double.TryParse(TxtDiametre.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var vDiam) ? vDiam : 0;

                        // --- Données Tabulaires UT ---
                        saveData.Indications = new List<IndicationData>(ListeIndicationsCircUT);
                        // Indications are saved once; the top and profile tabs reuse them on load
                        // through the shared collection.
                        saveData.MesuresProfilUT = new List<MesureProfil>(ListeMesuresProfilUT);
                        saveData.MesuresProfilUTAvance = new List<MesureProfil>(ListeMesuresProfilUTAvance);

                        dataToSave = saveData;
                    }

                    // Sérialisation JSON
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    // Serializing through an object variable makes the serializer use the runtime
                    // type, so every FTUSaveData or UTSaveData property is written, indented.
                    string json = JsonSerializer.Serialize(dataToSave, options); // Polymorphisme via object
                    // WriteAllText replaces any existing file at the chosen path. Any I/O or
                    // serialization error is shown in a message.
                    File.WriteAllText(saveFileDialog.FileName, json);

                    MessageBox.Show("Sauvegarde réussie !");
                }
                catch (Exception ex) { MessageBox.Show($"Erreur lors de la sauvegarde : {ex.Message}"); }
            }
        }
        private void BtnCharger_Click(object sender, RoutedEventArgs e)
        {
            // 1. Détection de l'onglet actif
            var selectedTab = MainTabControl.SelectedItem as TabItem;

            string title;
            if (selectedTab == null)
            {
                title = null;
            }
            else
            {
                title = selectedTab.Header.ToString();
            }

            // Si title est null, on remplace par une chaîne vide pour éviter l'erreur
            if (title == null)
            {
                title = "";
            }
            // The same tab rule as for saving picks the filter and the expected extension.
            bool isFTURelevant = title.Contains("FTU");

            var openFileDialog = new OpenFileDialog
            {
                Filter = isFTURelevant ? "Fichier FTU (*.mvdf)|*.mvdf" : "Fichier UT (*.mvdu)|*.mvdu",
                Title = isFTURelevant ? "Charger un relevé FTU" : "Charger un relevé UT"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // Vérification supplémentaire : Extension du fichier
                string ext = System.IO.Path.GetExtension(openFileDialog.FileName).ToLower();

                // A typed file name can get past the filter, so the extension is checked again,
                // ignoring case. A mismatch stops before the file is read.
                if (isFTURelevant && ext != ".mvdf")
                {
                    MessageBox.Show("Erreur : Vous tentez de charger un fichier UT dans l'onglet FTU.", "Mauvais format", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (!isFTURelevant && ext != ".mvdu")
                {
                    MessageBox.Show("Erreur : Vous tentez de charger un fichier FTU dans l'onglet UT.", "Mauvais format", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                try
                {
                    string json = File.ReadAllText(openFileDialog.FileName);
                    // Property names match without regard to case, so files whose keys differ only
                    // in case still load.
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

                    if (isFTURelevant)
                    {
                        var data = JsonSerializer.Deserialize<FTUSaveData>(json, options);
                        // Metadata is written back with the current culture's ToString, which
                        // the boxes read back whatever the decimal mark.
                        if (data != null)
                        {
                            // 1. Métadonnées FTU
                            TxtCirconference.Text = data.Circonference.ToString();
                            TxtCentreX.Text = data.CentreX.ToString();
                            TxtCentreY.Text = data.CentreY.ToString();
                            TxtDiametre.Text = data.Diametre.ToString();


                            // 2. Tableaux FTU
                            ListeMesuresFTU.Clear();
                            // Clear then Add keeps the collection instances the grids are bound
                            // to; assigning new collections would leave the grids on the old ones.
                            data.MesuresFTU?.ForEach(x => ListeMesuresFTU.Add(x));

                            ListeMesuresProfilFTU.Clear();
                            data.MesuresProfilFTU?.ForEach(x => ListeMesuresProfilFTU.Add(x));

                            // 3. Mise à jour visuelle (Incertitudes et Profil)
                            RecalculerTableau(isProfil: false);
                            RecalculerTableau(isProfil: true);
                            RafraichirCombosProfil(); // Indispensable pour les menus déroulants du profil
                        }
                    }
                    else // === C'EST UN RELEVÉ UT ===
                    {
                        var data = JsonSerializer.Deserialize<UTSaveData>(json, options);
                        if (data != null)
                        {
                            // 1. Métadonnées UT
                            TxtCirconference.Text = data.Circonference.ToString();
                            TxtCentreX.Text = data.CentreX.ToString();
                            TxtCentreY.Text = data.CentreY.ToString();
                            TxtDiametre.Text = data.Diametre.ToString();

                            // 2. Tableaux UT
                            ListeIndicationsCircUT.Clear();
                            // Refilling the circular collection also refills the top and profile
                            // indication grids, which share it.
                            data.Indications?.ForEach(x => ListeIndicationsCircUT.Add(x));

                            ListeMesuresProfilUT.Clear();
                            data.MesuresProfilUT?.ForEach(x => ListeMesuresProfilUT.Add(x));

                            ListeMesuresProfilUTAvance.Clear();
                            data.MesuresProfilUTAvance?.ForEach(x => ListeMesuresProfilUTAvance.Add(x));
                        }
                    }

                    MessageBox.Show("Données chargées avec succès.");
                }
                catch (Exception ex) { MessageBox.Show($"Erreur lors de la lecture du fichier : {ex.Message}"); }
            }
        }
        /// <summary>
        /// Called on load with the main window's settings. The last column of each indication grid,
        /// Indication (NomIndic), is set visible in every mode.
        /// </summary>
        public void UpdatePedagogicalMode(bool isPedagogical, bool isExam)
        {
            // 1. GESTION COLONNE "INDICATIONS"
            Visibility colonneVisibility = System.Windows.Visibility.Visible;
         

            // On applique aux 3 grilles d'indications
            if (DataGridIndicationsCirculaire?.Columns.Count > 0)
                DataGridIndicationsCirculaire.Columns[DataGridIndicationsCirculaire.Columns.Count - 1].Visibility = colonneVisibility;

            if (DataGridIndicationsDessus?.Columns.Count > 0)
                DataGridIndicationsDessus.Columns[DataGridIndicationsDessus.Columns.Count - 1].Visibility = colonneVisibility;

            if (DataGridIndicationsProfilUT?.Columns.Count > 0)
                DataGridIndicationsProfilUT.Columns[DataGridIndicationsProfilUT.Columns.Count - 1].Visibility = colonneVisibility;


            
            // 2. Floutage UNIQUEMENT pour l'Examen
            BlurEffect floutage = null; // Par défaut : PAS de flou

            // Exam mode blurs the three indication grids with a Gaussian blur of radius 10.
            // Otherwise a null effect removes any earlier blur, and the measurement grids are
            // never blurred.
            if (isExam)
            {
                floutage = new BlurEffect
                {
                    Radius = 10, // Le rayon du flou
                    KernelType = KernelType.Gaussian
                };
            }

            // Application aux grilles d'indications SEULEMENT
            // On ne touche PAS à DataGridMesuresFTUCirc
            if (DataGridIndicationsCirculaire != null) DataGridIndicationsCirculaire.Effect = floutage;
            if (DataGridIndicationsDessus != null) DataGridIndicationsDessus.Effect = floutage;
            if (DataGridIndicationsProfilUT != null) DataGridIndicationsProfilUT.Effect = floutage;
        }

        private bool VerifierChamps(params (TextBox tb, string nom)[] champs)
        {
            // Commas become dots before the invariant parse, the way the draw buttons read the
            // boxes, so "12.5" and "12,5" both pass. Empty or whitespace text fails.
            foreach (var (tb, nom) in champs)
            {
                // On nettoie le texte pour gérer le point/virgule
                string text = tb.Text.Replace(",", ".");

                // TryParse renvoie 'false' si c'est vide ou si c'est du texte
                if (string.IsNullOrWhiteSpace(text) || !double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                {
                    MessageBox.Show($"Le champ '{nom}' est invalide (vide ou mal écrit).\nVeuillez entrer un nombre valide.",
                                    "Erreur de Saisie",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);

                    // Checking stops at the first bad field, which gets focus; callers then skip
                    // drawing.
                    tb.Focus(); // On remet le curseur dans la case fautive
                    return false; // On arrête tout ici
                }
            }
            return true; // Si on arrive là, tout est bon
        }
    }

}
