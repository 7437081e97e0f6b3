/*
 * Edits the serial-port settings for an RS485 link and the device address, which are kept in
 * Properties.Settings. Grid_Loaded takes the owner MainWindow and fills the controls from the
 * stored settings. Confirming parses each control back into the settings, copies the address to
 * the main window's first device, saves and hides the window. If any step throws, the stored
 * settings are reloaded and an error is logged through the main window.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrasaVia
{
    /// <summary>
    /// Логика взаимодействия для ConnectCFG.xaml
    /// </summary>
    public partial class fConnectCFG : Window
    {
        /// <summary>
        /// Owner main window, assigned in Grid_Loaded; used to log input errors and to update the
        /// device list and address.
        /// </summary>
        MainWindow mw;

        public fConnectCFG()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Hides instead of closing, so the same window instance can be shown again.
            this.Hide();
        }

        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                //параметры RS485
                if (cbPort.SelectedIndex >= 0)
                    Properties.Settings.Default.lastCom = cbPort.Text;
                // Parse throws on empty or non-numeric text before Save runs; the catch below then
                // reloads the saved settings, so none assigned above stays changed.
                Properties.Settings.Default.baudRate = Int32.Parse(cbBaud.Text);
                // Text other than None, Odd or Even leaves the parity setting as it was; unmatched
                // stop-bit text below is handled the same way.
                switch (cbParity.Text)
                {
                    case "None":
                        Properties.Settings.Default.parity = Parity.None;
                        break;
                    case "Odd":
                        Properties.Settings.Default.parity = Parity.Odd;
                        break;
                    case "Even":
                        Properties.Settings.Default.parity = Parity.Even;
                        break;
                }
                switch (cbStop.Text)
                {
                    case "1":
                        Properties.Settings.Default.stopBits = StopBits.One;
                        break;
                    case "1.5":
                        Properties.Settings.Default.stopBits = StopBits.OnePointFive;
                        break;
                    case "2":
                        Properties.Settings.Default.stopBits = StopBits.Two;
                        break;
                }

                Properties.Settings.Default.dataBits = byte.Parse(cbDataBits.Text);
                Properties.Settings.Default.writeTimeOut = Int32.Parse(tbTimeout.Text);
                // One text box sets both timeouts; Grid_Loaded fills it from writeTimeOut only.
                Properties.Settings.Default.readTimeOut = Int32.Parse(tbTimeout.Text);
                // Адрес прибора — один байт: 256 и больше не разбираются, как и пустой текст.
                Properties.Settings.Default.adress = byte.Parse(tbAdress.Text);
                // The new address also goes to the first entry of tAdvant and is shown on the
                // first listDevice item, which becomes selected. Both collections must have at
                // least one item, or this throws and the catch reloads the settings.
                mw.tAdvant[0].Adress = (byte)Properties.Settings.Default.adress;
                mw.listDevice.SelectedIndex = 0;
                ((ListBoxItem)(mw.listDevice.Items[0])).Content = mw.tAdvant[0].Adress;          

                Properties.Settings.Default.Save();
                Hide();
            }
            catch
            {
                // Сохранённые настройки возвращаются, окно остаётся открытым для исправления.
                Properties.Settings.Default.Reload();
                mw.printLog("Ошибка ввода данных", System.Windows.Media.Brushes.IndianRed);
            }
        }

        /// <summary>
        /// Rebuilds the port list each time the box is clicked, so the list shows the ports present
        /// at that moment.
        /// </summary>
        private void cbPort_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            cbPort.Items.Clear();
            string[] nameCom = SerialPort.GetPortNames();
            foreach (string s in nameCom)
            {
                cbPort.Items.Add(s);
            }
        }

        private void cbBaud_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // The cast throws unless Owner is a MainWindow. The confirm handler relies on mw,
            // which is only set here.
            mw = (MainWindow)Owner;

            cbPort.Text = Properties.Settings.Default.lastCom;
            cbBaud.Text = Properties.Settings.Default.baudRate.ToString();
            // Parity values other than these three leave cbParity showing its previous text, and
            // the same goes for other stop-bit values.
            switch (Properties.Settings.Default.parity)
            {
                case Parity.None:
                    cbParity.Text = "None";
                    break;
                case Parity.Odd:
                    cbParity.Text = "Odd";
                    break;
                case Parity.Even:
                    cbParity.Text = "Even";
                    break;
            }
            switch (Properties.Settings.Default.stopBits)
            {
                case StopBits.One:
                    cbStop.Text = "1";
                    break;
                case StopBits.OnePointFive:
                    cbStop.Text = "1.5";
                    break;
                case StopBits.Two:
                    cbStop.Text = "2";
                    break;
            }
            cbDataBits.Text = Properties.Settings.Default.dataBits.ToString();
            tbTimeout.Text = Properties.Settings.Default.writeTimeOut.ToString();
            tbAdress.Text = Properties.Settings.Default.adress.ToString();

            
        }

        /// <summary>
        /// Pressing Enter in the address box moves keyboard focus to the confirm button.
        /// </summary>
        private void tbAdress_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Keyboard.Focus(butConfirm);
            }
        }
    }
}
