/*
 * Modal dialog that edits a complete text format: family, size, bold, italic, underline and
 * strikethrough, horizontal and vertical alignment, and wrapping. The constructor copies the
 * incoming values into the Selected* properties, sets the controls from them, fills the font and
 * size lists, then draws the preview. UpdatePreview is the single place that reads the controls
 * back into the Selected* properties and applies them to TxtPreview. The caller reads those
 * properties once DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiniVectorDraw
{
    public partial class FontPickerWindow : Window
    {
        // Propriétés Publiques (Résultat)
        public FontFamily SelectedFontFamily { get; private set; }
        public double SelectedFontSize { get; private set; }
        public FontWeight SelectedWeight { get; private set; }
        public FontStyle SelectedStyle { get; private set; }
        /// <summary>
        /// Rebuilt as a new collection on every preview, holding at most one underline and one
        /// strikethrough.
        /// </summary>
        public TextDecorationCollection SelectedDecorations { get; private set; }

        public TextAlignment SelectedTextAlignment { get; private set; }
        public VerticalAlignment SelectedVerticalAlignment { get; private set; }
        public TextWrapping SelectedTextWrapping { get; private set; }

        // Liste des tailles courantes
        private readonly List<double> _commonSizes = new List<double>
        {
            8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72, 96
        };

        public FontPickerWindow(
            FontFamily currentFont,
            double currentSize,
            FontWeight currentWeight,
            FontStyle currentStyle,
            TextDecorationCollection currentDecorations,
            TextAlignment currentAlignment,
            VerticalAlignment currentVertical,
            TextWrapping currentWrapping)
        {
            InitializeComponent();

            // Sauvegarde initiale
            SelectedFontFamily = currentFont;
            SelectedFontSize = currentSize;
            SelectedWeight = currentWeight;
            SelectedStyle = currentStyle;
            SelectedDecorations = currentDecorations ?? new TextDecorationCollection(); // Evite le null

            SelectedTextAlignment = currentAlignment;
            SelectedVerticalAlignment = currentVertical;
            SelectedTextWrapping = currentWrapping;

            // Initialisation Interface
            InitializeControls();
            // Setting the selected font raises LstFonts_SelectionChanged, which stores the matched
            // family and refreshes the preview.
            LoadFonts();
            LoadSizes();
            // Runs explicitly so the preview text appears even when no selection event fired, for
            // example when the size is not one of the listed values.
            UpdatePreview();
        }


        private void InitializeControls()
        {
            // Only exactly Bold checks the box; any other weight such as SemiBold leaves it
            // unchecked, and UpdatePreview then stores Normal.
            ChkBold.IsChecked = (SelectedWeight == FontWeights.Bold);
            ChkItalic.IsChecked = (SelectedStyle == FontStyles.Italic);

            // Initialisation décorations
            bool hasUnderline = false;
            bool hasStrike = false;

            if (SelectedDecorations != null)
            {
                foreach (TextDecoration d in SelectedDecorations)
                {
                    // 0 = Underline, 2 = Strikethrough
                    if (d.Location == TextDecorationLocation.Underline) hasUnderline = true;
                    if (d.Location == TextDecorationLocation.Strikethrough) hasStrike = true;
                }
            }
            ChkUnderline.IsChecked = hasUnderline;
            ChkStrike.IsChecked = hasStrike;
            ChkWrap.IsChecked = (SelectedTextWrapping == TextWrapping.Wrap);

            // Assigning SelectedValue raises SelectionChanged and so runs UpdatePreview, which
            // reads the checkboxes set above; at that moment CboVertical has no value yet, so the
            // type test in UpdatePreview keeps the stored vertical alignment.
            CboHorizontal.SelectedValue = SelectedTextAlignment;
            CboVertical.SelectedValue = SelectedVerticalAlignment;
        }

        private void LoadFonts()
        {
            // Récupère toutes les polices système valides
            var fonts = Fonts.SystemFontFamilies.OrderBy(f => f.Source).ToList();
            LstFonts.ItemsSource = fonts;

            // Sélection de la police actuelle
            // On compare les sources (noms) car les objets FontFamily peuvent être des instances différentes
            var current = fonts.FirstOrDefault(f => f.Source.Equals(SelectedFontFamily.Source, StringComparison.InvariantCultureIgnoreCase))
                          ?? fonts.FirstOrDefault();

            // If no system family matches the stored name, the first family in alphabetical order
            // is selected instead and becomes SelectedFontFamily through the selection event.
            LstFonts.SelectedItem = current;
            LstFonts.ScrollIntoView(current);
        }

        private void LoadSizes()
        {
            LstSizes.ItemsSource = _commonSizes;

            // Sélectionner la taille actuelle dans la liste
            LstSizes.SelectedItem = SelectedFontSize;
            // The selection matches only a listed value: 12 is selected, but 13 leaves nothing
            // selected, and SelectedFontSize keeps 13 because no selection event fires.
            LstSizes.ScrollIntoView(LstSizes.SelectedItem);
        }

        // --- SELECTION CHANGED ---

        private void LstFonts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores a cleared selection, so SelectedFontFamily keeps its last value.
            if (LstFonts.SelectedItem is FontFamily ff)
            {
                SelectedFontFamily = ff;
                UpdatePreview();
            }
        }

        private void LstSizes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Cas 1 : L'élément sélectionné est un nombre (double)
            if (LstSizes.SelectedItem is double size)
            {
                // Sizes come only from _commonSizes, because the list offers no way to type a
                // size.
                SelectedFontSize = size;
                UpdatePreview();
            }
        }

        private void OnStyleChanged(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Returns early when called before TxtPreview is assigned, so events raised while the
            // XAML loads have no effect.
            if (TxtPreview == null) return;

            TxtPreview.FontFamily = SelectedFontFamily;
            TxtPreview.FontSize = SelectedFontSize;

            // Style : Gras
            SelectedWeight = ChkBold.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
            TxtPreview.FontWeight = SelectedWeight;

            // Style : Italique
            SelectedStyle = ChkItalic.IsChecked == true ? FontStyles.Italic : FontStyles.Normal;
            TxtPreview.FontStyle = SelectedStyle;

            // Style : Décorations (Souligné, Barré)
            var decoCollection = new TextDecorationCollection();

            if (ChkUnderline.IsChecked == true)
            {
                // Soulignement
                decoCollection.Add(TextDecorations.Underline);
            }

            if (ChkStrike.IsChecked == true)
            {
                // Barré
                decoCollection.Add(TextDecorations.Strikethrough);
            }
            // A new collection replaces the old one each time, so unchecking a box drops that
            // decoration without any removal step.
            SelectedDecorations = decoCollection;
            TxtPreview.TextDecorations = SelectedDecorations;

            // --- 3. ALIGNEMENT & WRAP ---
            if (CboHorizontal?.SelectedValue is TextAlignment hAlign) SelectedTextAlignment = hAlign;
            // The type tests leave the stored alignment unchanged while a combo box has no
            // selection yet, as during construction.
            if (CboVertical?.SelectedValue is VerticalAlignment vAlign) SelectedVerticalAlignment = vAlign;
            // Wrapping has only two states: an unchecked box gives NoWrap, so WrapWithOverflow is
            // never produced.
            SelectedTextWrapping = ChkWrap.IsChecked == true ? TextWrapping.Wrap : TextWrapping.NoWrap;

            // Application réelle pour le Preview (Visuel direct)
            TxtPreview.TextAlignment = SelectedTextAlignment;
            TxtPreview.VerticalAlignment = SelectedVerticalAlignment;
            TxtPreview.TextWrapping = SelectedTextWrapping;

            // Teste d'affichage
            TxtPreview.Text = "La boutique a Zalrolio";

        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog; the Selected* values already match the controls because every
            // change ran UpdatePreview.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
