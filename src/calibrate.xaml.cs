/*
 * Runs a four-tab calibration window that passes requests to the main window instead of talking to
 * the hardware itself. Each mode button puts a command code into mf.tCode and an exponent into
 * divider, grays the competing buttons and shows its tab's confirm panel. That tab's confirm
 * handler scales the typed number and writes the value, channel index and request flags into
 * fields on the main window, then starts its worker if it is idle. Test runs are tracked per
 * channel in testRun, and the abort handlers use needCancelTest to send an exit command through
 * the same confirm path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO.Ports;

using System.Threading.Tasks;	// доступ к параллельным примитивам
using System.Net.Sockets;

namespace BrasaVia
{
	/// <summary>
	/// Логика взаимодействия для calibrate.xaml
	/// </summary>
	public partial class fCalibrate : Window
	{

		/// <summary>
		/// All four tabs share this one field. The last mode button pressed sets it, and a confirm
		/// on any tab scales by it: zero calibration uses 1, the current-output modes use 2, and
		/// range calibration uses the channel's entry in mf.diskret.
		/// </summary>
		public double divider;	// показатель степени при записи в порт 
		/// <summary>
		/// Must be assigned before any button is used, because every mode, confirm and abort
		/// handler dereferences it.
		/// </summary>
		public MainWindow mf;	// указатель на главное окно

		/// <summary>
		/// Holds one flag per tab index 0 to 3. A test button sets its tab's flag, and the next
		/// confirm on that tab reads it once, turns it into needCancelTest and clears it. Any abort
		/// clears all four.
		/// </summary>
		bool[] testRun = new bool[4];
		/// <summary>
		/// Set only after a test value is confirmed. Any abort button consumes it and then sends
		/// CALIB_EXIT through the confirm handler of its channel.
		/// </summary>
		bool needCancelTest = false;

		public fCalibrate()
		{
			InitializeComponent();
			
			
		}

		/// <summary>
		/// Runs the channel 1 abort first, so a pending test is exited, then hides the window
		/// rather than closing it, so the same instance and its fields remain for the next Show.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			bAbort_Click(sender, e);
			Hide();
		}

		private void Minim_Click(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}

		private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// WPF's DragMove requires the left mouse button to be down, which this
			// MouseLeftButtonDown handler guarantees.
			DragMove();
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			
		}

		private void TbLimit1_Copy_TextChanged(object sender, TextChangedEventArgs e)
		{

		}

		/// <summary>
		/// Zero calibration for channel 1. The field is prefilled with 0, so the confirm sends 0
		/// unless the user edits it; 0 times 10 to the power 1 is still 0.
		/// </summary>
		private void BCalZero_Click(object sender, RoutedEventArgs e)
		{
			bRangeCal1.Style = (Style)FindResource("grayDisButton");
			bTokCalib1.Style = (Style)FindResource("grayDisButton");
			cfmPanel1.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_GAS_ZERO ;
			tbFact1.Text = "0";
			divider = 1;
			// SelectedIndex is 0-based, so the first tab is shown as №1.
			tState.Content = "Старт калибровки 0 канала №" + (TabCalib.SelectedIndex+1).ToString();
		}

		private void BRangeCal_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel1.Visibility = Visibility.Visible;
			bCalZero1.Style = (Style)FindResource("grayDisButton");
			bTokCalib1.Style = (Style)FindResource("grayDisButton");

			mf.tCode = MainWindow.Code.CALIB_GAS_CONC;
			// The exponent comes from the first column of mf.diskret for the selected tab. For
			// example, a 2 there turns an entered 5.5 into 550 at confirm.
			divider = mf.diskret[TabCalib.SelectedIndex,0];
			tState.Content = "Старт калибровки диапазона канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		private void BTokCalib_Click(object sender, RoutedEventArgs e)
		{
			// Works as a toggle. When the current-output panel is open, this press hides it and
			// the test panel and turns the gas buttons orange again. Otherwise it opens the panel,
			// grays those buttons and clears this tab's pending test flag.
			if (tokPanel1.Visibility == Visibility.Visible)
			{
				tokPanel1.Visibility = Visibility.Hidden;
				testPanel1.Visibility = Visibility.Hidden;
				bRangeCal1.Style = (Style)FindResource("orangeButton");
				bCalZero1.Style = (Style)FindResource("orangeButton");
			}
			else
			{
				tokPanel1.Visibility = Visibility.Visible;
				bRangeCal1.Style = (Style)FindResource("grayDisButton");
				bCalZero1.Style = (Style)FindResource("grayDisButton");
				testRun[TabCalib.SelectedIndex] = false;
				
			}
			
		}

		private void BConfirm_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The color is reset first, so a red mark from an earlier bad entry clears once
				// the text parses.
				tbFact1.Foreground = Brushes.Black;
				// The entered value is scaled by 10^divider and rounded to an integer. For
				// example, 12.34 with divider 2 gives 1234, and 20 with divider 2 gives 2000. Text
				// that does not parse throws, and the catch block marks the field red, so nothing
				// is sent.
				// Every shared field on the main window is written before the worker starts, so
				// the worker reads one consistent request: value, code set by the mode button, and
				// channel index.
				mf.tCalibVal = (ushort)Math.Round(Double.Parse(tbFact1.Text) * Math.Pow(10, divider));
				// setCalib marks a calibration request as pending, and tTabs carries the 0-based
				// channel of the request.
				mf.setCalib = true;
				mf.tTabs = TabCalib.SelectedIndex;
				// If the selected device is not already in service mode, a switch to SERVICE_MODE
				// is requested together with the calibration through tMode and setWMode.
				if (!(mf.tAdvant[mf.tDev].ServiceMode))
				{ 
					mf.tMode = MainWindow.WorkMode.SERVICE_MODE;
					mf.setWMode = true;
				}

				// The worker is started only when idle. If it is busy, the fields written above
				// simply stay on the main window and no second start is made.
				if (!(mf.worker.IsBusy))
					mf.worker.RunWorkerAsync();
				bCalZero1.Style = (Style)FindResource("orangeButton");
				bRangeCal1.Style = (Style)FindResource("orangeButton");
				bTokCalib1.Style = (Style)FindResource("orangeButton");
				// A test started on this tab is detected here: the status reads as testing, and
				// needCancelTest is armed so a later abort sends CALIB_EXIT.
				if (testRun[TabCalib.SelectedIndex])
				{ 
					tState.Content = "Тестирование";
					needCancelTest = true;
				}
				else tState.Content = "Идет калибровка";
				// The flag is cleared after one use, so a second confirm on this tab without
				// pressing test again counts as a calibration.
				testRun[TabCalib.SelectedIndex] = false;
				cfmPanel1.Visibility = Visibility.Hidden;
				wait_page.Visibility = Visibility.Visible;
			}
			catch 
			{
				// Any exception in the block lands here. A parse failure happens before any
				// main-window field is written, so nothing is requested.
				tbFact1.Foreground = Brushes.IndianRed;
			}
		}

		/// <summary>
		/// Starts a current-output test on channel 1 with exponent 2 and marks the tab in testRun,
		/// so its confirm arms the abort path.
		/// </summary>
		private void bTest1_Click(object sender, RoutedEventArgs e)
		{
			mf.tCode = MainWindow.Code.CALIB_Iout_Test;
			divider = 2;
			testPanel1.Visibility = Visibility.Visible;
			
			cfmPanel1.Visibility = Visibility.Visible;
			testRun[TabCalib.SelectedIndex] = true;
			tState.Content = "Старт тестирования токового выхода №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		/// <summary>
		/// Sets the 20 mA point of channel 1's current output; with exponent 2, a reading of 20.05
		/// is sent as 2005.
		/// </summary>
		private void B20maCalib1_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel1.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_Iout_20mA;
			divider = 2;
			tState.Content = "Старт калибровки 20мА канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		/// <summary>
		/// Sets the 4 mA point; with exponent 2, a reading of 3.98 is sent as 398.
		/// </summary>
		private void B4maCalib1_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel1.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_Iout_4mA;
			divider = 2;
			tState.Content = "Старт калибровки 4мА канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		/// <summary>
		/// Channel 2 version of BCalZero_Click, using the channel 2 panel and text box.
		/// </summary>
		private void bCalZero2_Click(object sender, RoutedEventArgs e)
		{
			bRangeCal2.Style = (Style)FindResource("grayDisButton");
			bTokCalib2.Style = (Style)FindResource("grayDisButton");
			cfmPanel2.Visibility = Visibility.Visible;
			tbFact2.Text = "0";
			mf.tCode = MainWindow.Code.CALIB_GAS_ZERO;
			divider = 1;
			tState.Content = "Старт калибровки 0 канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		/// <summary>
		/// Channel 2 range calibration; the exponent is still looked up by the selected tab index.
		/// </summary>
		private void bRangeCal2_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel2.Visibility = Visibility.Visible;
			bCalZero2.Style = (Style)FindResource("grayDisButton");
			bTokCalib2.Style = (Style)FindResource("grayDisButton");
			mf.tCode = MainWindow.Code.CALIB_GAS_CONC;
			divider = mf.diskret[TabCalib.SelectedIndex, 0];
			tState.Content = "Старт калибровки диапазона канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		/// <summary>
		/// Shows or hides channel 2's current-output panel, graying or restoring the gas buttons to
		/// match.
		/// </summary>
		private void bTokCalib2_Click(object sender, RoutedEventArgs e)
		{
			if (tokPanel2.Visibility == Visibility.Visible)
			{
				tokPanel2.Visibility = Visibility.Hidden;
				testPanel2.Visibility = Visibility.Hidden;
				bRangeCal2.Style = (Style)FindResource("orangeButton");
				bCalZero2.Style = (Style)FindResource("orangeButton");
			}
			else
			{
				tokPanel2.Visibility = Visibility.Visible;
				bRangeCal2.Style = (Style)FindResource("grayDisButton");
				bCalZero2.Style = (Style)FindResource("grayDisButton");
			}
		}

		/// <summary>
		/// Follows the same sequence as BConfirm_Click but reads tbFact2 and hides cfmPanel2. The
		/// value is scaled by whatever divider the last mode button on any tab left.
		/// </summary>
		private void bConfirm2_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				tbFact2.Foreground = Brushes.Black;
				mf.tCalibVal = (ushort)Math.Round(Double.Parse(tbFact2.Text) * Math.Pow(10, divider));
				mf.setCalib = true;
				mf.tTabs = TabCalib.SelectedIndex;
				if (!(mf.tAdvant[mf.tDev].ServiceMode))
				{
					mf.tMode = MainWindow.WorkMode.SERVICE_MODE;
					mf.setWMode = true;
				}

				if (!(mf.worker.IsBusy))
					mf.worker.RunWorkerAsync();
				bCalZero2.Style = (Style)FindResource("orangeButton");
				bRangeCal2.Style = (Style)FindResource("orangeButton");
				bTokCalib2.Style = (Style)FindResource("orangeButton");
				if (testRun[TabCalib.SelectedIndex])
				{
					tState.Content = "Тестирование";
					needCancelTest = true;
				}
				else tState.Content = "Идет калибровка";
				testRun[TabCalib.SelectedIndex] = false;
				cfmPanel2.Visibility = Visibility.Hidden;
				wait_page.Visibility = Visibility.Visible;
			}
			catch
			{
				tbFact2.Foreground = Brushes.IndianRed;
			}
		}

		/// <summary>
		/// Channel 3 zero calibration, prefilled with 0 and using exponent 1.
		/// </summary>
		private void bCalZero3_Click(object sender, RoutedEventArgs e)
		{
			bRangeCal3.Style = (Style)FindResource("grayDisButton");
			bTokCalib3.Style = (Style)FindResource("grayDisButton");
			cfmPanel3.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_GAS_ZERO;
			tbFact3.Text = "0";
			divider = 1;
			tState.Content = "Старт калибровки 0 канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		/// <summary>
		/// Starts a channel 2 test; bConfirm2_Click consumes the testRun entry set here.
		/// </summary>
		private void bTest2_Click(object sender, RoutedEventArgs e)
		{
			mf.tCode = MainWindow.Code.CALIB_Iout_Test;
			divider = 2;
			testPanel2.Visibility = Visibility.Visible;

			cfmPanel2.Visibility = Visibility.Visible;
			testRun[TabCalib.SelectedIndex] = true;
			tState.Content = "Старт тестирования токового выхода №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		private void b4maCalib2_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel2.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_Iout_4mA;
			divider = 2;
			tState.Content = "Старт калибровки 4мА канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		private void b20maCalib2_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel2.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_Iout_20mA;
			divider = 2;
			tState.Content = "Старт калибровки 20мА канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		private void bTest202_Click(object sender, RoutedEventArgs e)
		{
			
		}

		private void bTest42_Click(object sender, RoutedEventArgs e)
		{

		}

		/// <summary>
		/// Channel 3 range calibration with its exponent taken from mf.diskret.
		/// </summary>
		private void bRangeCal3_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel3.Visibility = Visibility.Visible;
			bCalZero3.Style = (Style)FindResource("grayDisButton");
			bTokCalib3.Style = (Style)FindResource("grayDisButton");
			mf.tCode = MainWindow.Code.CALIB_GAS_CONC;
			divider = mf.diskret[TabCalib.SelectedIndex, 0];
			tState.Content = "Старт калибровки диапазона канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		private void bTokCalib3_Click(object sender, RoutedEventArgs e)
		{
			if (tokPanel3.Visibility == Visibility.Visible)
			{
				tokPanel3.Visibility = Visibility.Hidden;
				testPanel3.Visibility = Visibility.Hidden;
				bRangeCal3.Style = (Style)FindResource("orangeButton");
				bCalZero3.Style = (Style)FindResource("orangeButton");
			}
			else
			{
				tokPanel3.Visibility = Visibility.Visible;
				bRangeCal3.Style = (Style)FindResource("grayDisButton");
				bCalZero3.Style = (Style)FindResource("grayDisButton");
			}
		}

		/// <summary>
		/// Only reveals the channel 3 test panel; no code or exponent is set here.
		/// </summary>
		private void bTest6_Click(object sender, RoutedEventArgs e)
		{
			testPanel3.Visibility = Visibility.Visible;
		}

		private void b4maCalib3_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel3.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_Iout_4mA;
			divider = 2;
			tState.Content = "Старт калибровки 4мА канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		private void b20maCalib3_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel3.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_Iout_20mA;
			divider = 2;
			tState.Content = "Старт калибровки 20мА канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		/// <summary>
		/// Channel 4 zero calibration, prefilled with 0.
		/// </summary>
		private void bCalZero4_Click(object sender, RoutedEventArgs e)
		{
			bRangeCal4.Style = (Style)FindResource("grayDisButton");
			bTokCalib4.Style = (Style)FindResource("grayDisButton");
			cfmPanel4.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_GAS_ZERO;
			tbFact4.Text = "0";
			divider = 1;
			tState.Content = "Старт калибровки 0 канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		private void bRangeCal4_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel4.Visibility = Visibility.Visible;
			bCalZero4.Style = (Style)FindResource("grayDisButton");
			bTokCalib4.Style = (Style)FindResource("grayDisButton");
			mf.tCode = MainWindow.Code.CALIB_GAS_CONC;
			divider = mf.diskret[TabCalib.SelectedIndex, 0];
			tState.Content = "Старт калибровки диапазона канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		private void bTokCalib4_Click(object sender, RoutedEventArgs e)
		{
			if (tokPanel4.Visibility == Visibility.Visible)
			{
				tokPanel4.Visibility = Visibility.Hidden;
				testPanel4.Visibility = Visibility.Hidden;
				bRangeCal4.Style = (Style)FindResource("orangeButton");
				bCalZero4.Style = (Style)FindResource("orangeButton");
			}
			else
			{
				tokPanel4.Visibility = Visibility.Visible;
				bRangeCal4.Style = (Style)FindResource("grayDisButton");
				bCalZero4.Style = (Style)FindResource("grayDisButton");
			}
		}

		/// <summary>
		/// Only reveals the channel 4 test panel, without setting a code.
		/// </summary>
		private void bTest9_Click(object sender, RoutedEventArgs e)
		{
			testPanel4.Visibility = Visibility.Visible;
		}

		private void b4maCalib4_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel4.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_Iout_4mA;
			divider = 2;
			tState.Content = "Старт калибровки 4мА канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		private void b20maCalib4_Click(object sender, RoutedEventArgs e)
		{
			cfmPanel4.Visibility = Visibility.Visible;
			mf.tCode = MainWindow.Code.CALIB_Iout_20mA;
			divider = 2;
			tState.Content = "Старт калибровки 20мА канала №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		/// <summary>
		/// Channel 4 confirm, the same steps as BConfirm_Click applied to tbFact4 and cfmPanel4.
		/// </summary>
		private void bConfirm4_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				tbFact4.Foreground = Brushes.Black;
				mf.tCalibVal = (ushort)Math.Round(Double.Parse(tbFact4.Text) * Math.Pow(10, divider));
				mf.setCalib = true;
				mf.tTabs = TabCalib.SelectedIndex;
				if (!(mf.tAdvant[mf.tDev].ServiceMode))
				{
					mf.tMode = MainWindow.WorkMode.SERVICE_MODE;
					mf.setWMode = true;
				}

				if (!(mf.worker.IsBusy))
					mf.worker.RunWorkerAsync();
				bCalZero4.Style = (Style)FindResource("orangeButton");
				bRangeCal4.Style = (Style)FindResource("orangeButton");
				bTokCalib4.Style = (Style)FindResource("orangeButton");
				if (testRun[TabCalib.SelectedIndex])
				{
					tState.Content = "Тестирование";
					needCancelTest = true;
				}
				else tState.Content = "Идет калибровка";
				testRun[TabCalib.SelectedIndex] = false;
				cfmPanel4.Visibility = Visibility.Hidden;
				wait_page.Visibility = Visibility.Visible;
			}
			catch
			{
				tbFact4.Foreground = Brushes.IndianRed;
			}
		}

		/// <summary>
		/// Channel 3 confirm, the same steps applied to tbFact3 and cfmPanel3.
		/// </summary>
		private void bConfirm3_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				tbFact3.Foreground = Brushes.Black;
				mf.tCalibVal = (ushort)Math.Round(Double.Parse(tbFact3.Text) * Math.Pow(10, divider));
				mf.setCalib = true;
				mf.tTabs = TabCalib.SelectedIndex;
				if (!(mf.tAdvant[mf.tDev].ServiceMode))
				{
					mf.tMode = MainWindow.WorkMode.SERVICE_MODE;
					mf.setWMode = true;
				}

				if (!(mf.worker.IsBusy))
					mf.worker.RunWorkerAsync();
				bCalZero3.Style = (Style)FindResource("orangeButton");
				bRangeCal3.Style = (Style)FindResource("orangeButton");
				bTokCalib3.Style = (Style)FindResource("orangeButton");
				if (testRun[TabCalib.SelectedIndex])
				{
					tState.Content = "Тестирование";
					needCancelTest = true;
				}
				else tState.Content = "Идет калибровка";
				testRun[TabCalib.SelectedIndex] = false;
				cfmPanel3.Visibility = Visibility.Hidden;
				wait_page.Visibility = Visibility.Visible;
			}
			catch
			{
				tbFact3.Foreground = Brushes.IndianRed;
			}
		}

		/// <summary>
		/// Sends a 20 mA output test straight through the channel 1 confirm: the text 20 with
		/// exponent 2 becomes 2000. The text box is overwritten, so any number typed there earlier
		/// is lost.
		/// </summary>
		private void bTest20_Click(object sender, RoutedEventArgs e)
		{
			mf.tCode = MainWindow.Code.CALIB_Iout_Test;
			divider = 2;
			tbFact1.Text = "20";
			BConfirm_Click(sender,e);
		}

		/// <summary>
		/// Same as the 20 mA test but with 4, which is sent as 400.
		/// </summary>
		private void bTest4_Click(object sender, RoutedEventArgs e)
		{
			mf.tCode = MainWindow.Code.CALIB_Iout_Test;
			divider = 2;
			tbFact1.Text = "4";
			BConfirm_Click(sender, e);
		}

		/// <summary>
		/// Restores channel 1's buttons. Only if a confirmed test is pending does it clear every
		/// test flag and send CALIB_EXIT with exponent 1 through BConfirm_Click, which scales
		/// whatever is in tbFact1; for example, the 4 left by bTest4 is sent as 40. The confirm
		/// sets its own status and shows the wait page, and the status is then replaced by the
		/// choose-type prompt.
		/// </summary>
		private void bAbort_Click(object sender, RoutedEventArgs e)
		{
			bCalZero1.Style = (Style)FindResource("orangeButton");
			bRangeCal1.Style = (Style)FindResource("orangeButton");
			bTokCalib1.Style = (Style)FindResource("orangeButton");
			if (needCancelTest)
			{
				needCancelTest = false;
				for (int i = 0; i < 4; i++)
					testRun[i] = false;
				mf.tCode = MainWindow.Code.CALIB_EXIT;
				divider = 1;
				// BConfirm_Click reads tbFact1. If that text does not parse, CALIB_EXIT is not sent,
				// and needCancelTest is already cleared.
				BConfirm_Click(sender, e);		// принудительно выходим из режима калибровки
			}
			// The confirm panel is hidden in both branches, so with no pending test an abort just
			// cancels the chosen mode; tCode and divider keep their last values.
			cfmPanel1.Visibility = Visibility.Hidden;
			tState.Content = "Выберите тип калибровки";
		}

		/// <summary>
		/// Starts a channel 3 test and marks the tab in testRun.
		/// </summary>
		private void bTest3_Click(object sender, RoutedEventArgs e)
		{
			mf.tCode = MainWindow.Code.CALIB_Iout_Test;
			divider = 2;
			testPanel3.Visibility = Visibility.Visible;

			cfmPanel3.Visibility = Visibility.Visible;
			testRun[TabCalib.SelectedIndex] = true;
			tState.Content = "Старт тестирования токового выхода №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		/// <summary>
		/// Starts a channel 4 test and marks the tab in testRun.
		/// </summary>
		private void bTest4_Click_1(object sender, RoutedEventArgs e)
		{
			mf.tCode = MainWindow.Code.CALIB_Iout_Test;
			divider = 2;
			testPanel4.Visibility = Visibility.Visible;

			cfmPanel4.Visibility = Visibility.Visible;
			testRun[TabCalib.SelectedIndex] = true;
			tState.Content = "Старт тестирования токового выхода №" + (TabCalib.SelectedIndex + 1).ToString();
		}

		/// <summary>
		/// Channel 2 abort. The exit request goes through the channel 2 confirm and its text box.
		/// </summary>
		private void bAbort2_Click(object sender, RoutedEventArgs e)
		{
			bCalZero2.Style = (Style)FindResource("orangeButton");
			bRangeCal2.Style = (Style)FindResource("orangeButton");
			bTokCalib2.Style = (Style)FindResource("orangeButton");
			// needCancelTest is a single flag for every tab, so this abort also consumes a test
			// that was armed on another channel.
			if (needCancelTest)
			{
				needCancelTest = false;
				for (int i = 0; i < 4; i++)
					testRun[i] = false;
				mf.tCode = MainWindow.Code.CALIB_EXIT;
				divider = 1;
				// The text in tbFact2 is multiplied by 10 for the exit request; an entry that does
				// not parse turns the box red and sends nothing.
				bConfirm2_Click(sender, e);		// принудительно выходим из режима калибровки
			}
			cfmPanel2.Visibility = Visibility.Hidden;
			tState.Content = "Выберите тип калибровки";
		}

		/// <summary>
		/// Channel 3 abort. The exit request goes through the channel 3 confirm.
		/// </summary>
		private void bAbort3_Click(object sender, RoutedEventArgs e)
		{
			bCalZero3.Style = (Style)FindResource("orangeButton");
			bRangeCal3.Style = (Style)FindResource("orangeButton");
			bTokCalib3.Style = (Style)FindResource("orangeButton");
			if (needCancelTest)
			{
				needCancelTest = false;
				for (int i = 0; i < 4; i++)
					testRun[i] = false;
				mf.tCode = MainWindow.Code.CALIB_EXIT;
				divider = 1;
				// The exit request is scaled from tbFact3's current text with exponent 1.
				bConfirm3_Click(sender, e);		// принудительно выходим из режима калибровки
			}
			cfmPanel3.Visibility = Visibility.Hidden;
			tState.Content = "Выберите тип калибровки";
		}

		/// <summary>
		/// Channel 4 abort. The exit request goes through the channel 4 confirm.
		/// </summary>
		private void bAbort4_Click(object sender, RoutedEventArgs e)
		{
			bCalZero4.Style = (Style)FindResource("orangeButton");
			bRangeCal4.Style = (Style)FindResource("orangeButton");
			bTokCalib4.Style = (Style)FindResource("orangeButton");
			if (needCancelTest)
			{
				needCancelTest = false;
				for (int i = 0; i < 4; i++)
					testRun[i] = false;
				mf.tCode = MainWindow.Code.CALIB_EXIT;
				divider = 1;
				// The exit request uses tbFact4's current text multiplied by 10; if that fails to
				// parse, the cleared flags stay cleared.
				bConfirm4_Click(sender, e);		// принудительно выходим из режима калибровки
			}
			cfmPanel4.Visibility = Visibility.Hidden;
			tState.Content = "Выберите тип калибровки";
		}

		
	}

}
