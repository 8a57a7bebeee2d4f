/*
 * Computes one A-scan refresh for a probe at a given position. MettreAJourAScan sets the visible
 * millimetre window and derives the beam physics once in a ParametresPhysiques. It then walks the
 * probe's beam polyline to collect echoes from defects, the bottom and the top surface as (screen
 * x, amplitude, reflector point) tuples. That list becomes a noisy trace plus the strongest echo
 * inside the gate, which drives the alarm colours, the readouts, the DAC curve, the AVG size
 * estimate and the gate rectangle. Geometry stays in WPF units and is divided by
 * 3.7795275590551185 (96/25.4) to get millimetres. The class-level surface and bottom point
 * collections and the active defect list supply the geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiniVectorDraw
{
    public partial class UTModule
    {
        // UT display and A-scan simulation
        private void MettreAJourAScan(TraducteurInfo trad, System.Windows.Point probePos, double epaisseurPieceInutile)
        {
            // Stored first so the probe position is kept even when the A-scan is hidden and the
            // method returns early.
            trad.LastProbePos = probePos;
            // The station UI is built on the first refresh only; every later step assumes
            // USUnitContainer and its text blocks exist.
            if (trad.USUnitContainer == null) CreerInterfacePosteUS(trad, probePos);
            // When the A-scan is hidden, the panel is collapsed and all echo work is skipped.
            if (!trad.BeamVisuSettings.ShowAScan)
            {
                trad.USUnitContainer.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            trad.USUnitContainer.Visibility = System.Windows.Visibility.Visible;
            MettreAJourTexteRange(trad);

            // Trace size in pixels; MettreAJourPorteVisuelle uses the same 230 by 200 values, so
            // both must change together.
            double width = 230, height = 200;
            // The window starts at ZoomStart and spans ZoomWidth when it is set, otherwise the
            // whole range PS; a non-positive span is forced to 1 mm so MmToScreenX never divides
            // by zero.
            double displayStartMm = trad.ZoomStart, displayRangeMm = trad.ZoomWidth > 0 ? trad.ZoomWidth : trad.PS;
            if (displayRangeMm <= 0) displayRangeMm = 1.0;
            // Maps a sound path in mm to a pixel column. With ZoomStart 20 and a span of 100 mm,
            // 70 mm lands at (70-20)/100*230 = 115 px; paths outside the window map below 0 or
            // past 230.
            System.Func<double, double> MmToScreenX = mm => (mm - displayStartMm) / displayRangeMm * width;

            // Computed once per refresh and shared by every echo, noise and AVG calculation below.
            var physParams = CalculerParametresPhysiques(trad);
            System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)> echosDetectes = DetecterTousLesEchos(trad, probePos, physParams, MmToScreenX);

            // Returns the trace points and the strongest gated echo, or null when no echo lies in
            // the gate; that nullable drives every step after it.
            var (pc, echoAlarmeNullable) = GenererSignalAScan(trad, echosDetectes, displayStartMm, displayRangeMm, width, height, physParams);
            trad.AScanSignal.Points = pc;

            // The alarm, the readouts and AVG all take the same gated echo, so they always
            // describe one reflector.
            GererAlarme(trad, echoAlarmeNullable, echosDetectes);
            MettreAJourAffichages(trad, probePos, echoAlarmeNullable, displayStartMm, displayRangeMm);

            // The DAC curve is redrawn only when both the container and the curve exist.
            if (trad.USUnitContainer != null && trad.DacVisualCurve != null) UpdateDacCurve(trad, width, height);
            MettreAJourAVG(trad, echoAlarmeNullable, physParams);
            // The gate rectangle is placed last, using the same window as the trace so it lines up
            // with the echo positions.
            MettreAJourPorteVisuelle(trad, displayStartMm, displayRangeMm);
        }

        private void MettreAJourTexteRange(TraducteurInfo trad)
        {
            // Zoom bounds are rounded to whole mm: ZoomStart 20 and ZoomWidth 50 give "ZOOM:
            // 20-70mm". Without zoom only PS is shown.
            if (trad.TxtRangePS != null) trad.TxtRangePS.Text = trad.ZoomWidth > 0 ? $"ZOOM: {trad.ZoomStart:F0}-{trad.ZoomStart + trad.ZoomWidth:F0}mm" : $"RANGE: {trad.PS:F0}mm";
        }

        /// <summary>
        /// A "0°" or "0" angle selects 5920 m/s and a 10 mm element; any other angle selects 3250
        /// m/s and 9 mm. For 0° at 4 MHz: wavelength 5920/4e6 = 1.48 mm, sinAlpha = 0.51*1.48/10 ≈
        /// 0.0755, and near field = 0.01²*4e6/(4*5920)*1000 ≈ 16.9 mm.
        /// </summary>
        private ParametresPhysiques CalculerParametresPhysiques(TraducteurInfo trad)
        {
            var p = new ParametresPhysiques();
            p.IsZero = (trad.Angle == "0°" || trad.Angle == "0");
            p.Velocity = p.IsZero ? Constants.VELOCITY_L : Constants.VELOCITY_T;
            p.DiameterMm = p.IsZero ? 10.0 : 9.0;
            double diameterM = p.DiameterMm / 1000.0;
            p.FreqHz = trad.Frequency * Constants.FREQ_MULTIPLIER;
            p.LambdaM = p.Velocity / p.FreqHz;
            // Clamped to 1 so Asin stays defined. A zero Frequency makes the wavelength infinite,
            // the clamp applies and TanGamma becomes huge, while the near field becomes 0.
            double sinAlpha = Constants.K_FACTOR_BEAM_SPREAD * (p.LambdaM / diameterM);
            if (sinAlpha > 1.0) sinAlpha = 1.0;
            p.TanGamma = Math.Tan(Math.Asin(sinAlpha));
            p.ChampProcheMm = (diameterM * diameterM * p.FreqHz) / (4.0 * p.Velocity) * 1000.0;
            // Gain above the reference becomes a linear factor: 6 dB above ReferenceGain gives
            // 10^(6/20) ≈ 2.0, and equal gains give 1.
            p.GainFactor = Math.Pow(10, (trad.Gain - trad.ReferenceGain) / 20.0);
            return p;
        }

        private System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)> DetecterTousLesEchos(
            TraducteurInfo trad, 
            System.Windows.Point probePos, 
            ParametresPhysiques physParams, 
            System.Func<double, double> MmToScreenX)
        {
            var echosDetectes = new System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)>();

            foreach (var defaut in _defautsActifs)
            {
                // Skips defects whose horizontal offset from the probe exceeds 1.5 times the range
                // in drawing units; PS 100 mm gives about 567 units. Nearer defects are still
                // traced along the beam.
                if (Math.Abs(defaut.Position.X - probePos.X) > trad.PS * Constants.PxPerMm * 1.5) continue;
                DetecterEchosDefaut(trad, defaut, physParams, MmToScreenX, echosDetectes);
            }

            // Back wall and surface run after the defects because their shadow loss scans the list
            // for echoes already added; the surface pass also sees the back-wall echo.
            if (trad.BeamVisuSettings.ShowBackwallEcho)
            {
                DetecterEchoFond(trad, probePos, physParams, MmToScreenX, echosDetectes);
                DetecterEchoSurface(trad, probePos, physParams, MmToScreenX, echosDetectes);
            }

            return echosDetectes;
        }

        private void DetecterEchosDefaut(
            TraducteurInfo trad, 
            DefautPhysique defaut, 
            ParametresPhysiques physParams, 
            System.Func<double, double> MmToScreenX, 
            System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)> echosDetectes)
        {
            // Beam length in drawing units up to the start of segment i; it is converted to mm
            // only when an echo is placed.
            double currentDistParcourueMm = 0;
            // A defect gives at most one specular echo. The first segment that yields one wins,
            // and later legs of the beam are not tested for it.
            bool echoSpeculaireDetecte = false;

            for (int i = 0; i < trad.Faisceau.Points.Count - 1; i++)
            {
                var p1 = trad.Faisceau.Points[i];
                var p2 = trad.Faisceau.Points[i + 1];
                double segLengthMm = (p2 - p1).Length;

                if (!echoSpeculaireDetecte)
                {
                    var echoSpeculaire = CalculerEchoSpeculaire(trad, defaut, p1, p2, currentDistParcourueMm, physParams);
                    if (echoSpeculaire != null)
                    {
                        double xPos = MmToScreenX(echoSpeculaire.Value.dist);
                        echosDetectes.Add((xPos, echoSpeculaire.Value.amp, defaut.Position));
                        echoSpeculaireDetecte = true;
                    }
                }

                // Tip diffraction is tested only on the first beam segment.
                if (i == 0 && trad.BeamVisuSettings.ShowDiffraction)
                {
                    var diffractionEchos = CalculerEchosDiffraction(trad, defaut, p1, p2, currentDistParcourueMm, segLengthMm, physParams);
                    foreach (var diff in diffractionEchos)
                    {
                        double xPos = MmToScreenX(diff.distMm);
                        echosDetectes.Add((xPos, diff.amp, diff.pointePos));
                    }
                }

                // Added after the tests so each segment's echoes use the path to its own start
                // point.
                currentDistParcourueMm += segLengthMm;
            }
        }

        private (double dist, double amp)? CalculerEchoSpeculaire(
            TraducteurInfo trad, 
            DefautPhysique defaut, 
            System.Windows.Point p1, 
            System.Windows.Point p2, 
            double distParcourue, 
            ParametresPhysiques physParams)
        {
            // Perpendicular distance from the defect centre to the beam segment in drawing units;
            // the next line converts it to mm.
            double distPcm = DistancePointSegment(defaut.Position, p1, p2);
            double distToSegmentMm = distPcm / Constants.PxPerMm;
            double distProjPcm = (defaut.Position - p1).Length;
            // By Pythagoras, the squared distance from p1 along the segment to the point nearest
            // the defect. A negative difference from rounding gives 0.
            double distCorrigeePcm = distProjPcm * distProjPcm - distPcm * distPcm;
            double distCorrigeeMm = distCorrigeePcm > 0 ? Math.Sqrt(distCorrigeePcm) : 0;

            double segLength = (p2 - p1).Length;
            // Defects projecting more than 2 units past the segment end are left for a later
            // segment.
            if (distCorrigeeMm > segLength + 2) return null;

            double currentSoundPathMm = (distParcourue + distCorrigeeMm) / Constants.PxPerMm;
            
            double rayonFaisceau6dBMm = CalculerRayonFaisceau(currentSoundPathMm, physParams);
            // Gap between the beam axis and the defect edge, floored at 0 when the axis passes
            // through the defect.
            double distEffectiveMm = Math.Max(0, distToSegmentMm - defaut.Rayon / Constants.PxPerMm);

            // Reflectors farther than 1.7 beam radii from the axis give no echo; at that edge the
            // field factor below is about 0.5^(1.7²) ≈ 0.135.
            double summationLimitMm = rayonFaisceau6dBMm * 1.7;
            if (distEffectiveMm > summationLimitMm) return null;

            // With a tandem partner, the amplitude and path come from the partner geometry instead
            // of the beam field.
            if (trad.PartenaireTandem != null)
                return CalculerEchoTandem(trad, defaut, p1, p2, currentSoundPathMm, physParams);
            else
                return CalculerAmplitudeSpeculaire(trad, defaut, p1, p2, distEffectiveMm, rayonFaisceau6dBMm, currentSoundPathMm, physParams);
        }

        /// <summary>
        /// The −6 dB beam radius is half the element inside the near field and grows linearly with
        /// TanGamma beyond it. For 0° at 4 MHz and 50 mm: 5 + (50 − 16.9) × 0.0757 ≈ 7.5 mm.
        /// </summary>
        private double CalculerRayonFaisceau(double soundPathMm, ParametresPhysiques physParams)
        {
            if (soundPathMm < physParams.ChampProcheMm)
                return physParams.DiameterMm / 2.0;
            else
            {
                double dFarfield = soundPathMm - physParams.ChampProcheMm;
                return (physParams.DiameterMm / 2.0) + (dFarfield * physParams.TanGamma);
            }
        }

        private (double dist, double amp)? CalculerAmplitudeSpeculaire(
            TraducteurInfo trad, 
            DefautPhysique defaut, 
            System.Windows.Point p1, 
            System.Windows.Point p2, 
            double distEffectiveMm,
            double rayonFaisceau6dBMm,
            double currentSoundPathMm,
            ParametresPhysiques physParams)
        {
            // Offset as a fraction of the beam radius. The field falls as 0.5^(x²), so x = 0 gives
            // 1 and x = 1 gives half amplitude.
            double x = distEffectiveMm / rayonFaisceau6dBMm;
            double fieldAmp = Math.Exp(Math.Log(0.5) * Math.Pow(x, 2));
            double orientationFactor = CalculerFacteurOrientation(trad, defaut, p1, p2, physParams.IsZero);
            // Class "V" quarters the echo, "FTL" halves it, and anything else keeps it whole.
            double classFactor = defaut.Classification == "V" ? 0.25 : (defaut.Classification == "FTL" ? 0.5 : 1.0);
            // Beyond the near field the echo falls as nearField/path, e.g. 16.9/50 ≈ 0.34; inside
            // the near field the factor is 1.
            double nfFactor = (physParams.ChampProcheMm > 0 && currentSoundPathMm > physParams.ChampProcheMm) ? (physParams.ChampProcheMm / currentSoundPathMm) : 1.0;
            // Round-trip attenuation in dB is the path doubled times AttenuationMatiere: 50 mm at
            // 0.01 gives 1 dB, a factor of about 0.89.
            double attenFactor = Math.Pow(10, -(currentSoundPathMm * 2.0 * trad.AttenuationMatiere) / 20.0);
            double amp = defaut.AmplitudeRef * fieldAmp * orientationFactor * physParams.GainFactor * classFactor * nfFactor * attenFactor;

            // Echoes at or below 1 % of full screen are dropped, so they never reach the trace.
            if (amp <= 0.01) return null;
            return (currentSoundPathMm, amp);
        }

        private double CalculerFacteurOrientation(
            TraducteurInfo trad,
            DefautPhysique defaut,
            System.Windows.Point p1,
            System.Windows.Point p2,
            bool isZero)
        {
            // Only "NV" defects, matched in any case, depend on direction; all others reflect at
            // full strength from any angle.
            if (string.IsNullOrEmpty(defaut.Classification) || defaut.Classification.ToUpper() != "NV") return 1.0;

            var vSound = p2 - p1;
            double segAngle = Math.Atan2(vSound.Y, vSound.X) * 180.0 / Math.PI;
            // For angle probes the segment direction is turned 90° before it is compared with
            // defect.Angle; straight probes use it as is.
            if (!isZero) segAngle += 90.0;
            // The difference is folded into 0 to 90 degrees, and full response comes at 90. A raw
            // difference of 263° folds to 83°.
            double relAngle = Math.Abs(segAngle - defaut.Angle);
            while (relAngle > 180) relAngle -= 180;
            while (relAngle < 0) relAngle += 180;
            if (relAngle > 90) relAngle = 180 - relAngle;

            // An angle probe on an axis-aligned defect within 3 mm of either surface counts as a
            // corner and gets full strength whatever relAngle is.
            if (!isZero && EstCornerTrap(defaut)) return 1.0;

            double tolerance = 15.0;
            double deviationFromPerpendicular = Math.Abs(relAngle - 90.0);
            // Beyond 15° from the favoured angle the reflector is silent. Inside it, a cosine
            // taper gives 1 at 0°, about 0.71 at 7.5° and 0 at 15°.
            if (deviationFromPerpendicular > tolerance) return 0;
            return Math.Cos(deviationFromPerpendicular / tolerance * (Math.PI / 2.0));
        }

        private bool EstCornerTrap(DefautPhysique defaut)
        {
            // Both surface heights are looked up at the defect's X, converted to mm and compared
            // with 3 mm.
            var surfacePoint = GetSurfacePointAtX(_currentBottomPointCollection, defaut.Position.X);
            bool hitsBottom = Math.Abs(surfacePoint.Y - defaut.Position.Y) / Constants.PxPerMm < 3.0;
            
            var topPoint = GetSurfacePointAtX(_currentSurfacePointCollection, defaut.Position.X);
            bool hitsTop = Math.Abs(topPoint.Y - defaut.Position.Y) / Constants.PxPerMm < 3.0;

            return EstAngleVertical(defaut.Angle) && (hitsBottom || hitsTop);
        }

        private bool EstAngleVertical(double angle)
        {
            while (angle > 180) angle -= 360;
            while (angle < -180) angle += 360;
            // After normalising into −180..180, the test is true within 10° of 0, ±90 or ±180, so
            // horizontal as well as vertical defects pass.
            return Math.Abs(angle) < 10 || Math.Abs(angle - 90) < 10 || Math.Abs(angle + 90) < 10 || Math.Abs(Math.Abs(angle) - 180) < 10;
        }

        private System.Collections.Generic.List<(double distMm, double amp, System.Windows.Point pointePos)> CalculerEchosDiffraction(
            TraducteurInfo trad, 
            DefautPhysique defaut, 
            System.Windows.Point p1, 
            System.Windows.Point p2, 
            double distParcourue, 
            double segLength, 
            ParametresPhysiques physParams)
        {
            var results = new System.Collections.Generic.List<(double distMm, double amp, System.Windows.Point pointePos)>();
            // Only "NV" defects have tips; every other class gets an empty list.
            if (string.IsNullOrEmpty(defaut.Classification) || defaut.Classification.ToUpper() != "NV") return results;

            double minSlotLength = 14.0;
            // Slot direction in radians, turned half a turn and offset by Delta. The two tips sit
            // 7 drawing units either side of the centre along it.
            double thetaPlate = (defaut.Angle + 180.0 + defaut.Delta) * (Math.PI / 180.0);

            System.Windows.Point pointeA = new System.Windows.Point(
                defaut.Position.X + (minSlotLength / 2.0) * Math.Cos(thetaPlate),
                defaut.Position.Y + (minSlotLength / 2.0) * Math.Sin(thetaPlate));
            System.Windows.Point pointeB = new System.Windows.Point(
                defaut.Position.X - (minSlotLength / 2.0) * Math.Cos(thetaPlate),
                defaut.Position.Y - (minSlotLength / 2.0) * Math.Sin(thetaPlate));

            // Each tip is tested on its own, so zero, one or two diffraction echoes may result.
            var echoA = TesterDiffractionPointe(pointeA, p1, p2, distParcourue, segLength, trad, physParams);
            if (echoA != null) results.Add(echoA.Value);
            var echoB = TesterDiffractionPointe(pointeB, p1, p2, distParcourue, segLength, trad, physParams);
            if (echoB != null) results.Add(echoB.Value);
            return results;
        }

        private (double distMm, double amp, System.Windows.Point pointePos)? TesterDiffractionPointe(
            System.Windows.Point pointePos,
            System.Windows.Point p1,
            System.Windows.Point p2,
            double distParcourue,
            double segLength,
            TraducteurInfo trad,
            ParametresPhysiques physParams)
        {
            double distP = DistancePointSegment(pointePos, p1, p2);
            // A tip counts only within 4 drawing units of the beam axis, a fixed width unlike the
            // beam-radius test for specular echoes.
            if (distP >= 4.0) return null;

            double distProjPcm = (pointePos - p1).Length;
            // Same Pythagoras step as the specular echo: the distance along the segment from p1 to
            // the tip's nearest point.
            double distCorrigeePcm = distProjPcm * distProjPcm - distP * distP;
            double distCorrigeeMm = distCorrigeePcm > 0 ? Math.Sqrt(distCorrigeePcm) : 0;

            if (distCorrigeeMm > segLength + 2) return null;

            double currentSoundPathMmEdge = (distParcourue + distCorrigeeMm) / Constants.PxPerMm;
            // Tip echoes start from a fixed 0.05 reference and take only gain, near-field and
            // attenuation factors. At GainFactor 1 with no losses a tip gives 0.05, above the 0.01
            // cut-off.
            double cornerEchoAmpRef = 0.05;
            double nfFactorEdge = (physParams.ChampProcheMm > 0 && currentSoundPathMmEdge > physParams.ChampProcheMm) ? (physParams.ChampProcheMm / currentSoundPathMmEdge) : 1.0;
            double attenFactorEdge = Math.Pow(10, -(currentSoundPathMmEdge * 2.0 * trad.AttenuationMatiere) / 20.0);
            double ampEdge = cornerEchoAmpRef * physParams.GainFactor * nfFactorEdge * attenFactorEdge;

            if (ampEdge <= 0.01) return null;
            return (currentSoundPathMmEdge, ampEdge, pointePos);
        }

        private void DetecterEchoFond(
            TraducteurInfo trad, 
            System.Windows.Point probePos, 
            ParametresPhysiques physParams, 
            System.Func<double, double> MmToScreenX, 
            System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)> echosDetectes)
        {
            // No back-wall echo is possible without bottom geometry or a beam of at least two
            // points.
            if (_currentBottomPoints == null || trad.Faisceau.Points.Count < 2) return;

            double currentDistParcourueMm = 0;
            for (int i = 0; i < trad.Faisceau.Points.Count - 1; i++)
            {
                var p1 = trad.Faisceau.Points[i];
                var p2 = trad.Faisceau.Points[i + 1];
                double segLengthMm = (p2 - p1).Length;

                // A segment hits the back wall when its end point lies within 1 unit of the bottom
                // polyline; every such bounce on the beam adds its own echo.
                if (IsPointOnPolyline(p2, _currentBottomPoints, 1.0))
                {
                    // totalDistMm stays in drawing units for the shadow test, while distMm is the
                    // mm sound path placed on the trace.
                    double totalDistMm = currentDistParcourueMm + segLengthMm;
                    double distMm = totalDistMm / Constants.PxPerMm;

                    double? amp = CalculerEchoFond(trad, p1, p2, distMm, totalDistMm, probePos, echosDetectes, physParams);
                    if (amp != null)
                    {
                        double xPos = MmToScreenX(distMm);
                        echosDetectes.Add((xPos, amp.Value, p2));
                    }
                }

                currentDistParcourueMm += segLengthMm;
            }
        }

        private double? CalculerEchoFond(
            TraducteurInfo trad, 
            System.Windows.Point p1, 
            System.Windows.Point p2, 
            double distMm, 
            double distTotale, 
            System.Windows.Point probePos, 
            System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)> echosDetectes, 
            ParametresPhysiques physParams)
        {
            var segVec = p2 - p1;
            var normal = CalculerNormaleAuPoint(p2, _currentBottomPoints);
            // Vector.AngleBetween returns degrees, so the 20 below is a limit in degrees.
            // Incidence within 20° of the inward normal reflects with a cosine taper: 10° gives
            // about 0.71 and 20° gives 0.
            double angleRad = Math.Abs(System.Windows.Vector.AngleBetween(segVec, -normal));
            double maxAngleRad = 20.0;
            double reflFactor = angleRad <= maxAngleRad ? Math.Cos(angleRad * (Math.PI / 2.0 / maxAngleRad)) : 0.0;

            // The 20 dB reference gives a linear factor of 10 before gain and losses.
            double backwallAmpRef = 20.0;
            double gainFactor = Math.Pow(10, backwallAmpRef / 20.0);
            double nfFactorBack = (physParams.ChampProcheMm > 0 && distMm > physParams.ChampProcheMm) ? (physParams.ChampProcheMm / distMm) : 1.0;
            double attenFactorBack = Math.Pow(10, -(distMm * 2.0 * trad.AttenuationMatiere) / 20.0);
            double amp = gainFactor * reflFactor * physParams.GainFactor * nfFactorBack * attenFactorBack;

            // Echoes already collected nearer the probe shade the back wall, and the loss is
            // applied once per crossing. A defect echo of 0.4 leaves 0.6² = 0.36 of the wall echo.
            double shadowLoss = CalculerPerteDefond(echosDetectes, probePos, distTotale);
            amp = amp * shadowLoss * shadowLoss;

            // Wall echoes at or below 0.05 are dropped.
            if (amp <= 0.05) return null;
            return amp;
        }

        /// <summary>
        /// Takes the smallest (1 − amp) over echoes whose reflector lies nearer the probe in a
        /// straight line than the given path minus 5 units, both in drawing units. An echo at
        /// amplitude 1 or more drives the loss to 0 and hides everything behind it; with no such
        /// echo the result is 1.
        /// </summary>
        private double CalculerPerteDefond(System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)> echosDetectes, System.Windows.Point probePos, double distTotale)
        {
            double shadowLoss = 1.0;
            foreach (var e in echosDetectes)
            {
                if ((e.defectPos - probePos).Length < distTotale - 5)
                {
                    double defectLoss = 1.0 - e.amp;
                    if (defectLoss < 0) defectLoss = 0;
                    if (defectLoss < shadowLoss) shadowLoss = defectLoss;
                }
            }
            return shadowLoss;
        }

        private void DetecterEchoSurface(
            TraducteurInfo trad, 
            System.Windows.Point probePos, 
            ParametresPhysiques physParams, 
            System.Func<double, double> MmToScreenX, 
            System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)> echosDetectes)
        {
            // Same walk as the back wall, but against the top surface polyline, so echoes appear
            // where the beam returns to the scanning surface after a bounce.
            if (_currentSurfacePoints == null || trad.Faisceau.Points.Count < 2) return;

            double currentDistParcourueMm = 0;
            for (int i = 0; i < trad.Faisceau.Points.Count - 1; i++)
            {
                var p1 = trad.Faisceau.Points[i];
                var p2 = trad.Faisceau.Points[i + 1];
                double segLengthMm = (p2 - p1).Length;

                if (IsPointOnPolyline(p2, _currentSurfacePoints, 1.0))
                {
                    double totalDistMm = currentDistParcourueMm + segLengthMm;
                    double distMm = totalDistMm / Constants.PxPerMm;

                    double? amp = CalculerEchoSurface(trad, p1, p2, distMm, totalDistMm, probePos, echosDetectes, physParams);
                    if (amp != null)
                    {
                        double xPos = MmToScreenX(distMm);
                        echosDetectes.Add((xPos, amp.Value, p2));
                    }
                }

                currentDistParcourueMm += segLengthMm;
            }
        }

        private double? CalculerEchoSurface(
            TraducteurInfo trad, 
            System.Windows.Point p1, 
            System.Windows.Point p2, 
            double distMm, 
            double distTotale, 
            System.Windows.Point probePos, 
            System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)> echosDetectes, 
            ParametresPhysiques physParams)
        {
            var segVec = p2 - p1;
            var normal = CalculerNormaleAuPoint(p2, _currentSurfacePoints);
            double angleRad = Math.Abs(System.Windows.Vector.AngleBetween(segVec, -normal));
            double maxAngleRad = 20.0;
            double reflFactor = angleRad <= maxAngleRad ? Math.Cos(angleRad * (Math.PI / 2.0 / maxAngleRad)) : 0.0;

            // The 25 dB reference is about 17.8 in linear terms, and the cut-off below is 0.08.
            double surfaceAmpRef = 25.0;
            double gainFactor = Math.Pow(10, surfaceAmpRef / 20.0);
            double nfFactorSurf = (physParams.ChampProcheMm > 0 && distMm > physParams.ChampProcheMm) ? (physParams.ChampProcheMm / distMm) : 1.0;
            double attenFactorSurf = Math.Pow(10, -(distMm * 2.0 * trad.AttenuationMatiere) / 20.0);
            double amp = gainFactor * reflFactor * physParams.GainFactor * nfFactorSurf * attenFactorSurf;

            // The back-wall echo is already in the list here, so a strong wall reflection nearer
            // the probe can shade the surface echo.
            double shadowLoss = CalculerPerteDefond(echosDetectes, probePos, distTotale);
            amp = amp * shadowLoss * shadowLoss;

            if (amp <= 0.08) return null;
            return amp;
        }

        private (System.Windows.Media.PointCollection pc, (double amp, System.Windows.Point pos, double distMm)? max) GenererSignalAScan(
            TraducteurInfo trad, 
            System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)> echosDetectes, 
            double displayStartMm, 
            double displayRangeMm, 
            double width, 
            double height, 
            ParametresPhysiques physParams)
        {
            var newPoints = new System.Windows.Media.PointCollection();
            // Rectified mode draws up from a baseline 5 px above the bottom with up to height − 20
            // of peak. HF mode swings around the centre line by half the height minus 10.
            double baseY = trad.IsHFMode ? height / 2 : height - 5;
            double maxAmp = trad.IsHFMode ? height / 2 - 10 : height - 20;

            // Same mm-to-pixel mapping as the caller, rebuilt from the passed window.
            System.Func<double, double> MmToScreenX = mm => (mm - displayStartMm) / displayRangeMm * width;
            double gateStartX = MmToScreenX(trad.GateStart);
            double gateEndX = MmToScreenX(trad.GateStart + trad.GateWidth);

            // The initial pulse at 0 mm is drawn as a spike when its column is on screen, allowing
            // 5 px to the left. It reaches the top in HF mode and y = 10 otherwise.
            double entX = MmToScreenX(0.0);
            if (entX >= -5 && entX < width)
            {
                newPoints.Add(new System.Windows.Point(entX, baseY));
                newPoints.Add(new System.Windows.Point(entX + 2, trad.IsHFMode ? baseY - maxAmp : 10));
                newPoints.Add(new System.Windows.Point(entX + 6, baseY));
            }

            // A new Random on every call, so the noise changes with each refresh.
            var rand = new System.Random();
            double maxGateHeightAmp = 0.0;
            (double amp, System.Windows.Point pos, double distMm)? echoForMeasurements = null;

            // Columns start at 7, just past the initial pulse spike, and step one pixel at a time
            // to the trace width.
            for (double x = 7; x < width; x++)
            {
                double currentNoise = 0.0005;
                // Noise is ±0.05 % of full scale times the gain factor, so 20 dB more gain makes
                // it ten times larger.
                double yVal = (rand.NextDouble() * 2.0 - 1.0) * currentNoise * physParams.GainFactor * maxAmp;

                foreach (var echo in echosDetectes)
                {
                    // Each echo is a Gaussian with a 3 px scale, summed only within 10 px of its
                    // centre; 3 px off-centre it is e^−1 ≈ 0.37 of its peak, and overlapping
                    // echoes add.
                    if (Math.Abs(x - echo.xPos) < 10)
                    {
                        double gauss = Math.Exp(-Math.Pow(Math.Abs(x - echo.xPos) / 3.0, 2));
                        yVal += maxAmp * echo.amp * gauss;

                        // The measured echo is the largest one whose centre lies within the gate
                        // in pixels. The test repeats for every column in reach, but only a
                        // strictly larger amplitude replaces it, so ties keep the first echo in
                        // list order. An echo with no column within 10 px is never measured.
                        if (echo.amp > maxGateHeightAmp && echo.xPos >= gateStartX && echo.xPos <= gateEndX)
                        {
                            maxGateHeightAmp = echo.amp;
                            var defectPos = echo.defectPos;
                            double xPos = echo.xPos / width;
                            // The measured path is rebuilt from the pixel position, so it matches
                            // the echo's mm path under the same window.
                            double pathMm = displayStartMm + xPos * displayRangeMm;
                            echoForMeasurements = (maxGateHeightAmp, defectPos, pathMm);
                        }
                    }
                }

                // HF mode multiplies by a sine of the column as a carrier. Rectified mode clamps
                // peaks at 5 px from the top, so saturated echoes flatten.
                if (trad.IsHFMode) yVal = baseY - yVal * Math.Sin(x * 1.5);
                else { yVal = baseY - yVal; if (yVal < 5) yVal = 5; }
                newPoints.Add(new System.Windows.Point(x, yVal));
            }

            (double amp, System.Windows.Point pos, double distMm)? echoMaxInstance = maxGateHeightAmp > 0 ? (maxGateHeightAmp, echoForMeasurements.Value.pos, echoForMeasurements.Value.distMm) : null;
            // The second item is null whenever no echo centre fell inside the gate.
            return (newPoints, echoMaxInstance);
        }

        private bool GererAlarme(
            TraducteurInfo trad, 
            (double amp, System.Windows.Point pos, double distMm)? echoMax, 
            System.Collections.Generic.List<(double xPos, double amp, System.Windows.Point defectPos)> echosDetectes)
        {
            bool alarm = false;
            // With DAC active, the gated echo in percent (amp × 100) is compared with the DAC
            // amplitude at the reflector, so amp 0.45 against 40 alarms. The curve turns solid red
            // on alarm and dashed yellow otherwise.
            if (trad.IsDacActive)
            {
                if (echoMax != null && trad.CurrentDacPoints != null && trad.DacVisualCurve != null)
                {
                    double dacAmp = GetDacAmplitudeAt(echoMax.Value.distMm, trad.CurrentDacPoints);
                    if (echoMax.Value.amp * 100.0 > dacAmp) alarm = true;
                }

                if (trad.DacVisualCurve != null)
                {
                    trad.DacVisualCurve.Stroke = alarm ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Yellow;
                    trad.DacVisualCurve.StrokeThickness = alarm ? 3 : 2;
                    trad.DacVisualCurve.StrokeDashArray = alarm ? null : new System.Windows.Media.DoubleCollection { 4, 2 };
                }
            }
            else if (echoMax != null && echoMax.Value.amp > trad.GateLevel) 
            {
                // Without DAC, GateLevel is a fraction of full screen, so amp 0.6 against
                // GateLevel 0.5 alarms.
                alarm = true;
            }
            
            // Gate and amplitude text are recoloured on every call, so a cleared alarm returns
            // them to lime.
            if (alarm)
            {
                trad.GateRect.Stroke = System.Windows.Media.Brushes.Red;
                trad.GateRect.StrokeThickness = 3;
                trad.TxtAmplitude.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                trad.GateRect.Stroke = System.Windows.Media.Brushes.Lime;
                trad.GateRect.StrokeThickness = 2;
                trad.TxtAmplitude.Foreground = System.Windows.Media.Brushes.Lime;
            }

            return alarm;
        }

        private void MettreAJourAffichages(
            TraducteurInfo trad, 
            System.Windows.Point probePos, 
            (double amp, System.Windows.Point pos, double distMm)? echoPourMesure, 
            double displayStartMm, 
            double displayRangeMm)
        {
            // With no gated echo, every readout shows dashes and the amplitude shows 0 %.
            if (echoPourMesure == null)
            {
                trad.TxtSoundPath.Text = "--.--"; trad.TxtDepth.Text = "--.--"; trad.TxtSurfaceDist.Text = "--.--"; trad.TxtAmplitude.Text = $"0 %";
                if (trad.TxtLeg != null) trad.TxtLeg.Text = "--.--";
            }
            else
            {
                var echo = echoPourMesure.Value;
                // Top and bottom heights are taken at the reflector's X, not the probe's.
                var surfacePoint = GetSurfacePointAtX(_currentSurfacePointCollection, echo.pos.X);
                var surfMid = GetSurfacePointAtX(_currentBottomPointCollection, echo.pos.X);

                // Thickness under the reflector feeds CalculerBond. Depth is measured from the top
                // surface and surface distance horizontally from the probe, all converted to mm.
                double thicknessMm = Math.Abs(surfMid.Y - surfacePoint.Y) / Constants.PxPerMm;
                double depthMm = Math.Abs(echo.pos.Y - surfacePoint.Y) / Constants.PxPerMm;
                double surfaceDistMm = Math.Abs(echo.pos.X - probePos.X) / Constants.PxPerMm;

                string bondStatus = CalculerBond(trad, echo.distMm, thicknessMm);

                trad.TxtSoundPath.Text = $"{echo.distMm:F1} mm"; trad.TxtDepth.Text = $"{depthMm:F1} mm"; trad.TxtSurfaceDist.Text = $"{surfaceDistMm:F1} mm"; trad.TxtAmplitude.Text = $"{(echo.amp * 100):F0} %";
                if (trad.TxtLeg != null) trad.TxtLeg.Text = bondStatus;

                if (trad.InfoLabelText != null)
                {
                    // The label keeps its first two lines and replaces the third with the sound
                    // path; a label with fewer than two lines is left unchanged.
                    string[] lines = trad.InfoLabelText.Text.Split('\n');
                    if (lines.Length >= 2)
                    {
                        string line1 = lines[0];
                        string line2 = lines[1];
                        string line3 = $"PS: {echo.distMm:F1}mm";
                        trad.InfoLabelText.Text = $"{line1}\n{line2}\n{line3}";
                    }
                }
            }
        }

        private void MettreAJourPorteVisuelle(TraducteurInfo trad, double displayStartMm, double displayRangeMm)
        {
            // Gate geometry is updated only while the rectangle is visible.
            if (trad.GateRect != null && trad.GateRect.Visibility == System.Windows.Visibility.Visible)
            {
                double gateEnd = trad.GateStart + trad.GateWidth, visibleEnd = displayStartMm + displayRangeMm;
                // A gate wholly outside the window is shrunk to zero size instead of being hidden.
                if (gateEnd <= displayStartMm || trad.GateStart >= visibleEnd)
                {
                    trad.GateRect.Width = 0; trad.GateRect.Height = 0;
                }
                else
                {
                    // The top edge is 200 × (1 − GateLevel), so 0.8 gives 40 px and a 160 px tall
                    // box; left and width use the same 230 px scale as the trace.
                    double absoluteTopY = 200.0 * (1.0 - trad.GateLevel), screenX = (trad.GateStart - displayStartMm) / displayRangeMm * 230, screenW = trad.GateWidth / displayRangeMm * 230;
                    // A 20–60 mm gate in a 30–130 mm window gives screenX −23 and width 92, which
                    // become 0 and 69. The right side is then cut at the trace edge.
                    if (screenX < 0) { screenW += screenX; screenX = 0; }
                    if (screenW > 230 - screenX) screenW = 230 - screenX;
                    System.Windows.Controls.Canvas.SetLeft(trad.GateRect, screenX);
                    System.Windows.Controls.Canvas.SetTop(trad.GateRect, absoluteTopY);
                    // The box is kept at least 1 px each way.
                    trad.GateRect.Width = Math.Max(1, screenW); trad.GateRect.Height = Math.Max(1, 200.0 - absoluteTopY);
                }
            }
        }

        private (double dist, double amp)? CalculerEchoTandem(
            TraducteurInfo trad, 
            DefautPhysique defaut, 
            System.Windows.Point p1, 
            System.Windows.Point p2, 
            double currentSoundPathMm,
            ParametresPhysiques physParams)
        {
            // The partner position is its visual's Canvas.Left and Top, that is, the element's
            // top-left corner in drawing units.
            System.Windows.Point partnerPos = new System.Windows.Point(System.Windows.Controls.Canvas.GetLeft(trad.PartenaireTandem.Visuel), System.Windows.Controls.Canvas.GetTop(trad.PartenaireTandem.Visuel));
            // The total path is the emitter's path to the defect plus the straight line from the
            // defect to the partner, in mm.
            double distToPartnerMm = (partnerPos - defaut.Position).Length / Constants.PxPerMm, totalDistMm = currentSoundPathMm + distToPartnerMm;

            System.Windows.Vector vecDaToPartner = partnerPos - defaut.Position, vecInc = p2 - p1;
            // The reflected direction mirrors the incident segment angle as 180 − angle. relTheta
            // is its difference from the defect-to-partner direction, wrapped and made absolute:
            // 170 against −170 gives 340, then −20, then 20.
            double angleDaPartner = Math.Atan2(vecDaToPartner.Y, vecDaToPartner.X) * 180.0 / Math.PI, angleIncidentOnSurface = Math.Atan2(vecInc.Y, vecInc.X) * 180.0 / Math.PI, reflectedAngle = 180.0 - angleIncidentOnSurface;
            double relTheta = Math.Abs(angleDaPartner - reflectedAngle);
            while (relTheta > 180) relTheta -= 360;
            relTheta = Math.Abs(relTheta);

            // "NV" defects must point within 15° of the partner, while other classes always pass.
            // Past 90° their cosine turns negative and the echo falls below the cut-off.
            if (relTheta < 15 || defaut.Classification != "NV")
            {
                // Attenuation uses the doubled total path, no near-field or field factor applies,
                // and a fixed 0.8 scales the result.
                double reflFactorTandem = Math.Cos(relTheta * Math.PI / 180.0), tandemAttenFactor = Math.Pow(10, -(totalDistMm * 2.0 * trad.AttenuationMatiere) / 20.0);
                double amp = defaut.AmplitudeRef * physParams.GainFactor * reflFactorTandem * tandemAttenFactor * 0.8;
                if (amp > 0.01) return (totalDistMm, amp);
            }
            return null;
        }

        private void MettreAJourAVG(
            TraducteurInfo trad, 
            (double amp, System.Windows.Point pos, double distMm)? echoMax, 
            ParametresPhysiques physParams)
        {
            string avgText = "AVG: --";
            // AVG is tried only for a gated echo above 10 % amplitude and beyond a 5 mm path;
            // otherwise the text stays "AVG: --".
            if (echoMax != null && echoMax.Value.amp > 0.1 && echoMax.Value.distMm > 5)
            {
                try
                {
                    double lambdaMm = physParams.Velocity / physParams.FreqHz * 1000.0;
                    // ADB is a 100 mm reference distance and BDB a 0.8 reference amplitude.
                    double L = echoMax.Value.distMm, VAmp = echoMax.Value.amp, BG = trad.Gain, ADB = 100.0, BDB = 0.8, Ref_gain = trad.ReferenceGain;
                    double extraLoss = (L - ADB) * 2 * trad.AttenuationMatiere;
                    // The required gain at L is the reference gain plus the distance law
                    // 20·log10(L/100), plus attenuation for the path beyond 100 mm, which is
                    // negative below it. deltaDb is how far the set gain exceeds that.
                    double reqPeakVolts = Ref_gain + 20.0 * Math.Log10(L / ADB) + extraLoss, deltaDb = BG - reqPeakVolts;
                    double factorDb = Math.Pow(10.0, deltaDb / 20.0), denom = (VAmp / BDB) / factorDb;

                    if (denom > 0)
                    {
                        // With Gain equal to ReferenceGain, L = 100 mm, no attenuation and amp
                        // 0.8, denom is 1. With a 1.48 mm wavelength, sqrt(2 × 1.48 × 100 / π) ≈
                        // 9.7, shown as "Ø 9.7 mm".
                        double rMm = Math.Sqrt((denom * 2 * lambdaMm * L) / Math.PI);
                        avgText = $"Ø {rMm:F1} mm";
                    }
                }
                catch { avgText = "AVG: Err"; }
            }
            // The text block may be absent, in which case the result is not shown.
            if (trad.TxtAvg != null) trad.TxtAvg.Text = avgText;
        }
    }
}
