/*
 * Modal prompt that shows a question, pre-fills an editable answer box with a default value and
 * gives back the edited text. The caller constructs it, calls ShowDialog and reads ResponseText
 * only when the result is true, because only the OK button copies the box's text into that
 * property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MiniVectorDraw
{
    public partial class InputBoxWindow : Window
    {
        /// <summary>
        /// Stays null until OK is pressed; cancelling never sets it, so a caller must check the
        /// dialog result before using it.
        /// </summary>
        public string ResponseText { get; private set; }

        public InputBoxWindow(string question, string titre = "Édition", string defaut = "")
        {
            InitializeComponent();

            this.Title = titre;
            LblQuestion.Text = question;
            TxtReponse.Text = defaut;

            // Focus and selection wait for Loaded because the box cannot take keyboard focus
            // before it is in the visual tree; selecting the default text lets the first keystroke
            // replace it.
            TxtReponse.Loaded += (s, e) =>
            {
                TxtReponse.Focus();
                TxtReponse.SelectAll();
            };

            TxtReponse.GotKeyboardFocus += (s, e) =>
            {
                if (s is TextBox tb && !tb.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    tb.SelectAll();
                }
            };

            // A click on an unfocused box only gives it focus and is marked handled, so that same
            // click does not also place the caret.
            TxtReponse.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (s is TextBox tb && !tb.IsKeyboardFocusWithin)
                {
                    tb.Focus();
                    e.Handled = true;
                }
            };
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            ResponseText = TxtReponse.Text;
            // Setting DialogResult closes the window and makes ShowDialog return true, which
            // requires the window to have been opened with ShowDialog.
            this.DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void TxtReponse_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                BtnOK_Click(this, new RoutedEventArgs());
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                BtnCancel_Click(this, new RoutedEventArgs());
            }
        }
    }
}
