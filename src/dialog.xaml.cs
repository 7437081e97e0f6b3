/*
 * Confirmation dialog that hides itself rather than closing. Apply sets DialogResult to true,
 * cancel hides without setting it, and dragging the title or the panel moves the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrasaVia
{
    /// <summary>
    /// Логика взаимодействия для dialog.xaml
    /// </summary>
    public partial class dialog : Window
    {
        public dialog()
        {
            InitializeComponent();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            //закрытие диалога отмэ
            this.Hide();
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //перемещение окна
            this.DragMove();
        }

        private void tTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //перемещение окна
            this.DragMove();
        }

        /// <summary>
        /// WPF allows DialogResult to be set only on a window opened with ShowDialog, and throws
        /// InvalidOperationException otherwise.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            //применить
            DialogResult = true;
            Hide();
        }
    }
}
