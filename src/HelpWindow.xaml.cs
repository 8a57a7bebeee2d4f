/*
 * Empty help window that only loads its XAML layout.
 */
using System.Windows;

namespace MiniVectorDraw
{
    public partial class HelpWindow : Window
    {


        public HelpWindow()
        {
            InitializeComponent();
            
        }
    }
}
