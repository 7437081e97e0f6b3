/*
 * A parameter editing window that hands its work to the owning MainWindow's background worker by
 * setting flags on it. Accept sets the read-all flag, while Confirm checks service mode, turns the
 * selected tab's text boxes into scaled integers and then sets the group to write. Both handlers
 * cast Owner to MainWindow, so the window must be owned by one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrasaVia
{
    /// <summary>
    /// Логика взаимодействия для advancedparams.xaml
    /// </summary>
    public partial class fAdvParams : Window
    {
        MainWindow mf;

        public fAdvParams()
        {
            InitializeComponent();
        }

        private void bAcceptParam_Click(object sender, RoutedEventArgs e)
        {
            mf = (MainWindow)Owner;
            mf.readAll = true;
            // If the worker is already running, only the flag is set here.
            if (!mf.worker.IsBusy) mf.worker.RunWorkerAsync();
            mf.printLog("Обновление параметров", Brushes.Azure);
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
			DragMove();
        }

        private void apMagS_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void apMinim_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void apClosebtn_Click(object sender, RoutedEventArgs e)
        {
            // Hiding keeps the instance, so it can be shown again; a closed WPF window cannot be.
            this.Hide();
        }

        private void bConfirmParam_Click(object sender, RoutedEventArgs e)
        {
            mf = (MainWindow)Owner;
            bool fOk = true;
			// When the device is not in service mode, the user's answer to this message decides
			// whether writing goes ahead.
			if (!mf.tAdvant[mf.tDev].ServiceMode) fOk = mf.showMessage("Внимание", "Для записи параметров необходимо перевести прибор в сервисный режим.\n В этом режиме токовый выход не зависит от концентрации!");
			if (fOk)
			{
				if (mf.bConn)
				{
					wait_page.Visibility = Visibility.Visible;
                    mf.printLog("Запись дополнительных параметров", Brushes.Azure);
                    if (!mf.tAdvant[mf.tDev].ServiceMode)
                    {
                        // The mode change is requested before the group write, so both flags reach
                        // the worker together.
                        mf.tMode = MainWindow.WorkMode.SERVICE_MODE;
                        mf.setWMode = true;
                    }
                    if (setIntVal(TabAdv.SelectedIndex))
                    {
                        // Each tab maps to its own register block, e.g. tab 2 gives REG_GROUP +
                        // 0x0200.
                        mf.group_write = (ushort)(MainWindow.REG_GROUP + 0x0100 * TabAdv.SelectedIndex);
                        mf.writeGroup = true;
                        if (!mf.worker.IsBusy) mf.worker.RunWorkerAsync();
                    }
                    else
                    {
                        mf.printLog("Ошибка ввода данных", Brushes.IndianRed);
                        // The wait overlay is hidden here only on failure; on success it stays
                        // visible.
                        wait_page.Visibility = Visibility.Hidden;
                    }
		        }
			}
        }

        private bool setIntVal(int pos)
        {
            // Tab index 0 looks up the grid named gridS1.
            string gridname="gridS"+(pos+1).ToString();
            object obj;
            Grid gr=null;
            
            obj = this.FindName(gridname);
            if (obj is Grid) gr = (obj as Grid);
			
			for(int i=0;i< mf.tAdvant[mf.tDev].tParam;i++ )
                {
                    if (!mf.tAdvant[mf.tDev].lParams[i].readOnly)
                    {
                        obj = gr.FindName(mf.tAdvant[mf.tDev].lParams[i].editname);
                        if (obj is TextBox)
                        {
                            TextBox txt = null;
                            try
                            {
                                txt = (obj as TextBox);
                                txt.Foreground = System.Windows.Media.Brushes.Black;
                                // Text is scaled to an integer by ten to the number of decimals,
                                // e.g. "1.25" with 2 decimals gives 125; total_diskret parameters
                                // take the decimals from the diskret table for this tab and its
                                // unit.
                                if (mf.tAdvant[mf.tDev].lParams[i].total_diskret)
                                    mf.tAdvant[mf.tDev].lParams[i].intval = (int)Math.Round(float.Parse(txt.Text) * Math.Pow(10, mf.diskret[pos, mf.tAdvant[mf.tDev].unit_mg[pos] ]) );
                                else
                                    mf.tAdvant[mf.tDev].lParams[i].intval = (int)Math.Round(float.Parse(txt.Text) * Math.Pow(10, mf.tAdvant[mf.tDev].lParams[i].discret));
                            }
                            catch
                            {
                                // The first unparsable field turns red and stops the loop, but
                                // values of earlier fields have already been stored.
                                if (txt != null) txt.Foreground = System.Windows.Media.Brushes.IndianRed;
                                return false;
                            }
                        }
                    }

                }
			return true;
		}
    }
}
