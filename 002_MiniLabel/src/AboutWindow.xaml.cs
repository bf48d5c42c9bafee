/*
 * A window built from its XAML markup; a button's click handler closes it.
 */
using System.Windows;

namespace MiniLabel
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
