/*
 * Runs the exchange with one gas analyzer over Modbus RTU on a serial port and shows the results
 * here and in the calibration and advanced-parameter windows. Connecting opens the port and starts
 * a one-second timer; each tick starts a BackgroundWorker pass only when none is running. Requests
 * are public flags with their data fields (mode, calibration, group write, full read). A pass
 * clears each flag it serves and does that exchange, then, when connected, polls the mode and the
 * four concentrations. The pass* fields carry what the pass did to RunWorkerCompleted, which fills
 * the windows on the UI thread and starts another pass at once if a flag was raised meanwhile.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Modbus;

namespace BrasaVia
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // коды калибровки, пишутся в регистр REG_CALIB
        public enum Code { CALIB_GAS_ZERO, CALIB_GAS_CONC, CALIB_Iout_4mA, CALIB_Iout_20mA, CALIB_Iout_Test, CALIB_EXIT }
        // режимы прибора, пишутся в регистр REG_MODE
        public enum WorkMode { WORK_MODE, SERVICE_MODE }

        /// <summary>
        /// A five-register read from here gives the mode in the first word and the concentrations
        /// of channels 1-4 in the next four; the same address takes a single-register write of
        /// WorkMode.
        /// </summary>
        const ushort REG_MODE = 0x1000;     // режим, за ним концентрации каналов 1-4
        /// <summary>
        /// Written with one function 16 request of three registers: the Code value, the channel
        /// taken from tTabs, and tCalibVal.
        /// </summary>
        const ushort REG_CALIB = 0x1010;    // код, канал, значение калибровки
        /// <summary>
        /// Channel ch (0-3) starts at REG_GROUP + 0x100 * ch, so ch = 2 uses 0x2200-0x220E. The
        /// high byte of a register therefore names its group, and (reg - REG_GROUP) &gt;&gt; 8
        /// gives the channel back.
        /// </summary>
        public const ushort REG_GROUP = 0x2000;    // группа канала: REG_GROUP + 0x100 * канал
        /// <summary>
        /// Registers 0-11 of a group follow parNames, 12 is the unit index into unitNames, and 13
        /// and 14 are the decimal digits for % НКПР and for мг/м³.
        /// </summary>
        const ushort GROUP_SIZE = 15;       // 12 параметров, единица, разрядность % НКПР и мг/м³
        /// <summary>
        /// The index in this array is the register offset within a group. Names starting with snsr
        /// become read-only, and the six writable ones come first, so a group's writable registers
        /// are contiguous from its start.
        /// </summary>
        static readonly string[] parNames = { "apDownS", "apTopS", "apMagS", "apTopMgS", "apTAbortS", "apDeathZoneS",
            "snsrDown", "snsrUp", "snsrScale", "snsrDownADC", "snsrUpADC", "snsrType" };
        /// <summary>
        /// Indexed by unit_mg values read from the device, which also index the second dimension of
        /// diskret, so only 0 and 1 fit.
        /// </summary>
        static readonly string[] unitNames = { "% НКПР", "мг/м³" };

        public Advant[] tAdvant = { new Advant() };
        /// <summary>
        /// Index into tAdvant, which holds one device, so only 0 is valid.
        /// </summary>
        public int tDev = 0;

        /// <summary>
        /// Calibration request: tCode, tTabs and tCalibVal are read by the worker only when
        /// setCalib is true, and the pass clears the flag.
        /// </summary>
        public Code tCode;
        public ushort tCalibVal;
        public int tTabs;
        public bool setCalib;
        /// <summary>
        /// Mode request: the worker copies tMode when setWMode is true.
        /// </summary>
        public WorkMode tMode;
        public bool setWMode;
        public bool readAll;
        /// <summary>
        /// Group write request: group_write must be a group base such as 0x2100, since parameters
        /// are matched by their high byte.
        /// </summary>
        public ushort group_write;
        public bool writeGroup;
        public bool bConn;
        /// <summary>
        /// Filled from registers 13 and 14 of each group on a full read; [ch, 0] is for % НКПР and
        /// [ch, 1] for мг/м³.
        /// </summary>
        public int[,] diskret = new int[4, 2];  // разрядность канала: [канал, единица]
        public BackgroundWorker worker = new BackgroundWorker();

        modbus mb = new modbus();
        DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        fCalibrate fCal;
        fAdvParams fAdv;
        short[] conc = new short[4];            // концентрации каналов 1-4
        /// <summary>
        /// Set after the first failed poll is logged and cleared by the next good poll, so a silent
        /// device adds one log line, not one per second.
        /// </summary>
        bool pollFail;                          // ошибка опроса уже в журнале
        // что было в последнем проходе потока
        bool passCalib, passGroup, passRead, passConn, calibOk;
        /// <summary>
        /// Copy of modbusStatus taken right after the calibration write, because later requests in
        /// the same pass overwrite modbusStatus.
        /// </summary>
        string calibStatus;

        public MainWindow()
        {
            InitializeComponent();

            Advant dev = tAdvant[tDev];
            // Builds 4 × 12 = 48 parameters in channel-major order, so lParams[ch * 12 + k]
            // belongs to register REG_GROUP + 0x100 * ch + k. For ch = 1 and k = 8 that is
            // snsrScale2 at 0x2108, read-only.
            dev.tParam = 4 * parNames.Length;
            dev.lParams = new Param[dev.tParam];
            for (int ch = 0; ch < 4; ch++)
                for (int k = 0; k < parNames.Length; k++)
                {
                    string name = parNames[k];
                    // Four parameters take their decimals from the channel's current unit;
                    // apTopMgS has one fixed decimal and the rest have none.
                    dev.lParams[ch * parNames.Length + k] = new Param
                    {
                        editname = name + (ch + 1).ToString(),
                        readOnly = name.StartsWith("snsr"),
                        total_diskret = name == "apDownS" || name == "apTopS" || name == "apMagS" || name == "apDeathZoneS",
                        discret = name == "apTopMgS" ? 1 : 0,
                        reg = (ushort)(REG_GROUP + 0x100 * ch + k)
                    };
                }
            dev.Adress = (byte)Properties.Settings.Default.adress;
            ((ListBoxItem)listDevice.Items[0]).Content = dev.Adress;

            worker.DoWork += worker_DoWork;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            // A tick starts a pass only when the worker is idle, so passes never overlap and a
            // slow pass just skips ticks.
            timer.Tick += (s, e) => { if (!worker.IsBusy) worker.RunWorkerAsync(); };
        }

        /// <summary>
        /// Строка журнала; можно вызывать из потока опроса
        /// </summary>
        public void printLog(string text, Brush color)
        {
            // Invoke is synchronous, so a worker pass waits until the line is in the list; on the
            // UI thread it runs directly.
            Dispatcher.Invoke(() =>
            {
                ListBoxItem item = new ListBoxItem { Content = DateTime.Now.ToString("HH:mm:ss") + "  " + text, Foreground = color };
                lbLog.Items.Add(item);
                lbLog.ScrollIntoView(item);
            });
        }

        /// <summary>
        /// Модальный диалог; true только по кнопке "Применить"
        /// </summary>
        public bool showMessage(string title, string text)
        {
            dialog dlg = new dialog { Owner = this };
            dlg.tTitle.Text = title;
            dlg.tContent.Document = new FlowDocument(new Paragraph(new Run(text)));
            // ShowDialog returns bool?, and a dialog closed without a result gives null, which
            // counts as false here.
            return dlg.ShowDialog() == true;
        }

        private void bConnect_Click(object sender, RoutedEventArgs e)
        {
            // The same button disconnects when connected.
            if (bConn)
            {
                Disconnect();
                return;
            }
            Properties.Settings s = Properties.Settings.Default;
            // bConn takes Open's result, and the colour of the log line follows it.
            bConn = mb.Open(s.lastCom, s.baudRate, s.dataBits, s.parity, s.stopBits, s.readTimeOut, s.writeTimeOut);
            printLog(mb.modbusStatus, bConn ? Brushes.Azure : Brushes.IndianRed);
            if (bConn)
            {
                bConnect.Content = "Отключить";
                // The first pass after connecting also reads every parameter group.
                readAll = true;
                timer.Start();
                // Starts a pass now instead of waiting for the first tick.
                if (!worker.IsBusy) worker.RunWorkerAsync();
            }
        }

        private void Disconnect()
        {
            // Stopping the timer first keeps ticks from starting new passes. bConn is cleared even
            // if Close fails, so any later pass reports no connection.
            timer.Stop();
            bool closed = mb.Close();
            bConn = false;
            bConnect.Content = "Подключить";
            printLog(mb.modbusStatus, closed ? Brushes.Azure : Brushes.IndianRed);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (bConn) Disconnect();
        }

        private void bConfig_Click(object sender, RoutedEventArgs e)
        {
            new fConnectCFG { Owner = this }.ShowDialog();
        }

        private void bCalibrate_Click(object sender, RoutedEventArgs e)
        {
            // Each child window is created once and reused; while the reference exists, every
            // completed pass writes into it.
            if (fCal == null) fCal = new fCalibrate { mf = this, Owner = this };
            fCal.Show();
            fCal.Activate();
        }

        private void bAdvParams_Click(object sender, RoutedEventArgs e)
        {
            if (fAdv == null) fAdv = new fAdvParams { Owner = this };
            fAdv.Show();
            fAdv.Activate();
        }

        private void cbService_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is bool?, so an indeterminate state counts as work mode.
            tMode = cbService.IsChecked == true ? WorkMode.SERVICE_MODE : WorkMode.WORK_MODE;
            setWMode = true;
            // If a pass is running, the flag waits and RunWorkerCompleted starts another pass for
            // it.
            if (!worker.IsBusy) worker.RunWorkerAsync();
        }

        // результат запроса в журнал
        private bool logResult(bool ok)
        {
            // Logs the status of the request just made and passes ok through, so calls can sit
            // inside if conditions.
            printLog(mb.modbusStatus, ok ? Brushes.Azure : Brushes.IndianRed);
            return ok;
        }

        /// <summary>
        /// Один проход обмена с прибором: запросы окон, затем опрос режима и концентраций
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Advant dev = tAdvant[tDev];
            passConn = bConn;
            passCalib = passGroup = passRead = false;
            // Without a connection every pending flag is dropped, and the poll is skipped. The
            // pass flags still record which requests were pending, so the completed handler hides
            // their wait pages and shows the lack of connection.
            if (!bConn)
            {
                passCalib = setCalib;
                passGroup = writeGroup;
                passRead = readAll;
                setWMode = setCalib = writeGroup = readAll = false;
                printLog("Нет связи с прибором", Brushes.IndianRed);
                return;
            }
            if (setWMode)
            {
                // Each flag is cleared before its request, so a failed exchange is logged once and
                // not retried. ServiceMode changes only on success, and a good poll below
                // overwrites it.
                setWMode = false;
                WorkMode mode = tMode;
                if (logResult(mb.write1reg(dev.Adress, REG_MODE, (short)mode, "режим")))
                    dev.ServiceMode = mode == WorkMode.SERVICE_MODE;
            }
            if (setCalib)
            {
                setCalib = false;
                passCalib = true;
                // Three registers from REG_CALIB; for example, CALIB_GAS_CONC for channel 2 with
                // value 500 goes out as 1, 2, 500.
                calibOk = logResult(mb.SendFc16(dev.Adress, REG_CALIB, 3, new short[] { (short)tCode, (short)tTabs, (short)tCalibVal }, "калибровка"));
                calibStatus = mb.modbusStatus;
            }
            if (writeGroup)
            {
                writeGroup = false;
                passGroup = true;
                ushort group = group_write;
                // These are the writable parameters of the group, in register order. For
                // group_write 0x2100 they are the six ap parameters of channel 2 at 0x2100-0x2105,
                // because the snsr ones are read-only. The count and start therefore line up with
                // one function 16 write.
                short[] vals = dev.lParams.Where(p => !p.readOnly && (p.reg & 0xFF00) == group).Select(p => (short)p.intval).ToArray();
                logResult(mb.SendFc16(dev.Adress, group, (ushort)vals.Length, vals, "параметры"));
            }
            if (readAll)
            {
                readAll = false;
                passRead = true;
                // One buffer serves all channels; a channel whose read fails is skipped and keeps
                // its previous values.
                short[] vals = new short[GROUP_SIZE];
                for (int ch = 0; ch < 4; ch++)
                {
                    if (!logResult(mb.SendFc3(dev.Adress, (ushort)(REG_GROUP + 0x100 * ch), GROUP_SIZE, ref vals, 3, "параметры канала " + (ch + 1))))
                        continue;
                    for (int k = 0; k < parNames.Length; k++)
                        dev.lParams[ch * parNames.Length + k].intval = vals[k];
                    // Register 12 is the unit index, and 13 and 14 are the decimals for each unit.
                    dev.unit_mg[ch] = vals[12];
                    diskret[ch, 0] = vals[13];
                    diskret[ch, 1] = vals[14];
                }
            }
            // st[0] is the mode, and st[1]..st[4] are the concentrations copied into conc.
            short[] st = new short[5];
            if (mb.SendFc3(dev.Adress, REG_MODE, 5, ref st, 3, "состояние"))
            {
                pollFail = false;
                dev.ServiceMode = st[0] == (short)WorkMode.SERVICE_MODE;
                Array.Copy(st, 1, conc, 0, 4);
            }
            else if (!pollFail)
            {
                pollFail = true;
                logResult(false);
            }
        }

        /// <summary>
        /// Показ результатов прохода в окнах (поток интерфейса)
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Advant dev = tAdvant[tDev];
            if (fCal != null)
            {
                TextBox[] tbConc = { fCal.tbConc1, fCal.tbConc2, fCal.tbConc3, fCal.tbConc4 };
                for (int ch = 0; ch < 4; ch++)
                {
                    // Uses the decimals for the channel's current unit: conc 1234 with 2 digits
                    // shows as 12.34 followed by the unit name.
                    int digits = diskret[ch, dev.unit_mg[ch]];
                    tbConc[ch].Text = (conc[ch] / Math.Pow(10, digits)).ToString("F" + digits) + " " + unitNames[dev.unit_mg[ch]];
                }
                if (passCalib)
                {
                    fCal.wait_page.Visibility = Visibility.Hidden;
                    // No connection wins over the calibration result; otherwise a failed write
                    // shows the status saved in calibStatus.
                    fCal.tState.Content = !passConn ? "Нет связи с прибором" : calibOk ? "Команда принята прибором" : calibStatus;
                }
            }
            if (fAdv != null)
            {
                if (passGroup) fAdv.wait_page.Visibility = Visibility.Hidden;
                // Fields are filled only after a full read on a live connection, so a pass without
                // connection leaves them as they were.
                if (passRead && passConn)
                {
                    foreach (Param p in dev.lParams)
                    {
                        // Channel from the register: (0x2305 - 0x2000) >> 8 = 3, which is channel
                        // 4.
                        int ch = (p.reg - REG_GROUP) >> 8;
                        // For example, intval 250 with one decimal shows as 25; the default
                        // ToString drops trailing zeros, unlike the F format used for
                        // concentrations.
                        int digits = p.total_diskret ? diskret[ch, dev.unit_mg[ch]] : p.discret;
                        // Parameters with no matching field in the window are skipped.
                        if (fAdv.FindName(p.editname) is TextBox tb)
                            tb.Text = (p.intval / Math.Pow(10, digits)).ToString();
                    }
                    // Each channel may have up to four unit labels named lUnit<n><channel>;
                    // missing ones are skipped.
                    for (int ch = 0; ch < 4; ch++)
                        for (int n = 1; n <= 4; n++)
                            if (fAdv.FindName("lUnit" + n + (ch + 1)) is TextBlock lb)
                                lb.Text = unitNames[dev.unit_mg[ch]];
                }
            }
            // The checkbox follows the mode from the last good poll, which also undoes a click
            // whose mode write failed.
            cbService.IsChecked = dev.ServiceMode;
            // запрос, поданный во время прохода, берёт следующий проход
            if (setWMode || setCalib || writeGroup || readAll) worker.RunWorkerAsync();
        }
    }
}
