/*
 * Collects three whole-number point counts (upstream, central and downstream), starting from the
 * caller's defaults. The values are published in ValAmont, ValCentre and ValAval only when OK
 * succeeds, and the central count is capped at 2.
 */
using System.Windows;
using System.Windows.Controls;

namespace MiniVectorDraw;

public partial class ProfilConfigWindow : Window
{
    public int ValAmont { get; private set; }
    public int ValCentre { get; private set; }
    public int ValAval { get; private set; }

    public ProfilConfigWindow(int defautAmont, int defautCentre, int defautAval)
    {
        InitializeComponent();
        
        TxtAmont.Text = defautAmont.ToString();
        TxtCentre.Text = defautCentre.ToString();
        TxtAval.Text = defautAval.ToString();

        // Focus automatique sur la case centrale à l'ouverture
        // Attendre Loaded avant d'appeler Focus()/SelectAll()
        Loaded += (s, e) => {
            // A Focus call made in the constructor would come before the window can take focus, so
            // these calls wait for Loaded.
            TxtCentre.Focus();
            TxtCentre.SelectAll();
        };
    }

    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
        // All three fields must parse, or nothing is stored and the dialog stays open with a
        // warning; negative numbers are accepted.
        if (int.TryParse(TxtAmont.Text, out int amont) && 
            int.TryParse(TxtCentre.Text, out int centre) && 
            int.TryParse(TxtAval.Text, out int aval))
        {
            // FORCER LA LIMITE DE 2 ICI
            if (centre > 2) 
            {
                // Example: a central value of 5 shows a notice, becomes 2 in both the field and
                // ValCentre, and the dialog still closes with true.
                MessageBox.Show("Le nombre de points centraux est limité à 2 maximum.", "Limite atteinte", MessageBoxButton.OK, MessageBoxImage.Information);
                centre = 2;
                TxtCentre.Text = "2";
            }

            ValAmont = amont;
            ValCentre = centre;
            ValAval = aval;
            DialogResult = true;
        }
        else
        {
            MessageBox.Show("Veuillez saisir des nombres entiers valides.", "Erreur de format", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
