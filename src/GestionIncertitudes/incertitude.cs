/*
 * Loads a list of uncertainty procedures from a JSON file once, in the CalculateurIncertitude
 * constructor, and then answers lookups by procedure name. Each ProcedureConfig is matched on its
 * Pattern and resolved in a fixed order. A fixed value comes first. Next come the upper and lower
 * limits, which return the codes "HLH" or "HLB". Last is the first step whose UpTo covers the
 * measurement. A load failure is reported in a message box and leaves the procedure list empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows; // Pour MessageBox

namespace MiniVectorDraw.GestionIncertitudes
{
    // --- Structures de données ---
    public class StepConfig
    {
        /// <summary>
        /// Inclusive upper bound: a measurement equal to UpTo takes this step's Value.
        /// </summary>
        public double UpTo { get; set; }
        public double Value { get; set; }
    }

    public class ProcedureConfig
    {
        /// <summary>
        /// Matched with == (case-sensitive) against the requested name, while JSON property names
        /// match case-insensitively.
        /// </summary>
        public string Pattern { get; set; }
        /// <summary>
        /// Nullable, so a key absent from the JSON leaves that rule off.
        /// </summary>
        public double? MaxLimit { get; set; }
        public double? MinLimit { get; set; }
        public double? FixedValue { get; set; }
        public List<StepConfig> Steps { get; set; }
    }

    // --- Calculateur d'incertitude (conserve l'état chargé) ---
    public class CalculateurIncertitude
    {
        // On stocke la liste en mémoire après lecture du fichier
        private List<ProcedureConfig> _configs;

        // Propriété publique pour voir les noms dispo
        public List<string> ProceduresDisponibles { get; private set; }

        /// <summary>
        /// Constructeur : initialise les données à partir d'un fichier JSON.
        /// </summary>
        /// <param name="jsonFilePath">Chemin du fichier de configuration.</param>
        public CalculateurIncertitude(string jsonFilePath)
        {
            // Starting empty means a missing file or a read or parse exception leaves usable empty
            // lists; Deserialize throws before assigning, so _configs keeps this list.
            _configs = new List<ProcedureConfig>();
            ProceduresDisponibles = new List<string>();

            try
            {
                if (File.Exists(jsonFilePath))
                {
                    string jsonContent = File.ReadAllText(jsonFilePath);
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };

                    // On affecte directement la variable d'instance
                    _configs = JsonSerializer.Deserialize<List<ProcedureConfig>>(jsonContent, options);

                    // A JSON document that is literally null deserializes to null; _configs then
                    // becomes null and GetIncertitude returns null for every name.
                    if (_configs != null)
                    {
                        // On remplit la liste des noms pour l'UI
                        ProceduresDisponibles = _configs.Select(c => c.Pattern).ToList();
                    }
                }
                else
                { MessageBox.Show("Fichier introuvable : " + jsonFilePath); }
            }
            catch (Exception ex) { MessageBox.Show("Erreur lecture JSON : " + ex.Message); }
        }

        /// <summary>
        /// Méthode non statique : calcule l'incertitude pour une valeur donnée.
        /// Utilise les données chargées dans le constructeur.
        /// </summary>
        public object GetIncertitude(double mesure, string nomProcedure)
        {
            // Vérification de sécurité
            if (_configs == null) return null;

            // On utilise la méthode LINQ .FirstOrDefault pour trouver la config
            var procedureConfig = _configs.FirstOrDefault(c => c.Pattern == nomProcedure);

            // With duplicate Patterns, the first in file order is used.
            if (procedureConfig == null) return null;

            // --- Logique de calcul ---

            // 1. Cas valeur fixe
            if (procedureConfig.FixedValue.HasValue)
            {
                // A fixed value wins even when the measurement is outside the limits below.
                return procedureConfig.FixedValue.Value;
            }

            // 2. Cas Maximum
            if (procedureConfig.MaxLimit.HasValue)
            {
                // Strict comparison: a measurement equal to MaxLimit is still in range; the same
                // holds for MinLimit.
                if (mesure > procedureConfig.MaxLimit.Value) return "HLH";
            }

            // 3. Cas Minimum
            if (procedureConfig.MinLimit.HasValue)
            {
                if (mesure < procedureConfig.MinLimit.Value) return "HLB";
            }

            // 4. Cas Paliers
            if (procedureConfig.Steps != null)
            {
                // Sorted on every call, so file order does not matter; OrderBy is stable, so for
                // equal UpTo the earlier entry wins. Example: steps (10 → 0.5) and (50 → 1.0) with
                // MaxLimit 100 give 0.5 for 10, 1.0 for 30, null for 80 and "HLH" for 120.
                var sortedSteps = procedureConfig.Steps.OrderBy(s => s.UpTo);
                foreach (var step in sortedSteps)
                {
                    if (mesure <= step.UpTo) return step.Value;
                }
            }

            // Reached when no rule applies: there are no steps, or the measurement lies above the
            // last UpTo.
            return null;
        }
    }
}
