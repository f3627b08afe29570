using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;

namespace BLDCMaster
{
    public partial class MainWindow : Window
    {
        private static readonly BkLogger.LogManager logManager = new BkLogger.LogManager();
        private static readonly BkLogger.ILog logger = BkLogger.LogManager.GetLogger();

        /// <summary>
        /// These are relative file names, so they resolve against the process's current directory,
        /// which is not necessarily the executable's folder.
        /// </summary>
        string ModelConfFile = "BLDC_Models.xml";
        string ConfigFile = "config.xml";
        string OptionFile = "option.xml";
        /// <summary>
        /// Holds the rows of BLDC_Models.xml. Each row's index equals its position in cbxModel, so
        /// SelectedIndex picks the row that holds Name, Code, Binary, CRC, Watt, Length and
        /// TestFlow.
        /// </summary>
        System.Data.DataTable modelTable;
        /// <summary>
        /// Firmware image path, copied from the selected model's Binary column by BtnSet_Click;
        /// TransferToFirmware checks that it exists before uploading.
        /// </summary>
        string BinaryFile = "";
        /// <summary>
        /// Set from the TestFlow column whenever a model is selected; SendFileThread opens it once
        /// for each station.
        /// </summary>
        string TestFlowFile;
        /// <summary>
        /// Text from option.xml or OptionForm, copied into the INI payloads unchanged. Both stay
        /// null when option.xml is missing or has no /Root/Option node, and string.Format then
        /// writes them as empty values.
        /// </summary>
        string StopOnFail, UseDB;

        /// <summary>
        /// Address of the firmware station. GetStationName maps it to "FW", and it is refreshed
        /// from txtFwStationIP at load, on Set and on firmware reset.
        /// </summary>
        string FwStationIP;
        /// <summary>
        /// FW_Code and FW_Crc come from the selected model's Code and CRC columns in BtnSet_Click
        /// and go into the [Download] text sent by TransferToFirmware.
        /// </summary>
        string FW_Code;
        string FW_Crc;

        /// <summary>
        /// Six addresses for the IP_ST1 to IP_ST6 boxes. The network methods read stationTable, not
        /// this array.
        /// </summary>
        string[] stAddrList = new string[6];
        /// <summary>
        /// Used for status, model, test-flow and reset traffic to the stations; the firmware
        /// station is reached on 12347 instead.
        /// </summary>
        int Port = 12345;  // port
        /// <summary>
        /// Every reply length is checked against this bound before a buffer of that size is
        /// allocated.
        /// </summary>
        const int MaxPacketLength = 1024;
        
        /// <summary>
        /// Rows of config.xml with Name and IP columns. It stays null until a config.xml has been
        /// read, and the worker loops check for that.
        /// </summary>
        System.Data.DataTable stationTable;
        List<string> ToSendFileList = new List<string>();
        /// <summary>
        /// Passes the clicked button from ResetST_Click to ResetProc on another thread. Reset
        /// clears it after a reply or a bad length, but not when the connection fails.
        /// </summary>
        string selectedButtonName = "";

        /// <summary>
        /// Model INI text built by BtnSet_Click and sent to every station by SendFileThread.
        /// </summary>
        string strIni;

        public MainWindow()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            logger.SetLogLevel(15);
        }

        /// <summary>
        /// Loads the three XML files in turn. A missing file only leaves its defaults, so the
        /// window can open with empty IP boxes, no models or null options.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Captures whatever the firmware IP box holds at load, before any network action reads
            // FwStationIP.
            FwStationIP = txtFwStationIP.Text;

            if (File.Exists(ConfigFile))
            {
                DataSet ds = new DataSet();
                ds.ReadXml(ConfigFile);
                // Only the first table of the DataSet is used. Its row order decides which row
                // ResetProc and the IP boxes treat as the first to sixth station.
                stationTable = ds.Tables[0];
                // The file must hold at most six rows, since stAddrList has only six slots.
                for (int i = 0; i < stationTable.Rows.Count; i++)
                {
                    stAddrList[i] = stationTable.Rows[i]["IP"].ToString();
                }

                // With fewer than six rows, the later boxes show whatever those array slots held
                // before.
                IP_ST1.Text = stAddrList[0];
                IP_ST2.Text = stAddrList[1];
                IP_ST3.Text = stAddrList[2];
                IP_ST4.Text = stAddrList[3];
                IP_ST5.Text = stAddrList[4];
                IP_ST6.Text = stAddrList[5];
            }

            // An empty table is kept when the model file is absent, so later lookups see zero rows
            // instead of null.
            modelTable = new DataTable();
            if (File.Exists(ModelConfFile))
            {
                DataSet ds = new DataSet();
                ds.ReadXml(ModelConfFile);
                modelTable = ds.Tables[0];

                for (int i = 0; i < modelTable.Rows.Count; i++)
                {
                    cbxModel.Items.Add(modelTable.Rows[i]["Name"]);
                }
            }

            if (File.Exists(OptionFile))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the loader does not fetch external DTDs or entities that the
                // file refers to.
                doc.XmlResolver = null;
                doc.Load(OptionFile);
                // Only the first Option element under Root is read, which is the layout
                // BtnOption_Click writes.
                XmlNode node = doc.SelectSingleNode("/Root/Option");
                if (node != null)
                {
                    StopOnFail = (node["StopOnFail"] != null) ? node["StopOnFail"].InnerText : "FALSE";
                    UseDB = (node["UseDB"] != null) ? node["UseDB"].InnerText : "FALSE";
                }
            }
        }

        /// <summary>
        /// Set, Get Status and all reset buttons are turned off before polling, and GetStatusProc
        /// turns them back on, so these buttons cannot start a second run while one is active.
        /// </summary>
        private void BtnGetStatus_Click(object sender, RoutedEventArgs e)
        {
            BtnSet.IsEnabled = false;
            BtnGetStatus.IsEnabled = false;
            SetResetButtonEnable(false);

            Task t = new Task(GetStatusProc);
            t.Start();
        }

        /// <summary>
        /// Polls the stations one after another on the worker thread; each station's exchange
        /// finishes before the next one starts.
        /// </summary>
        private void GetStatusProc()
        {
            // Without config.xml, or with fewer than six rows in it, only the stations it holds
            // are asked, and the buttons are still turned back on.
            for (int i = 0; stationTable != null && i < stationTable.Rows.Count && i < 6; i++)
            {
                string ipAddr = stationTable.Rows[i]["IP"].ToString();
                // A row with an empty IP is skipped, so an unused station slot costs no connection
                // attempt.
                if (ipAddr=="")
                    continue;
                RequestStationStatus(ipAddr);
            }

            // The reset buttons come back before Set and Get Status, each through its own
            // dispatcher call.
            SetResetButtonEnable(true);

            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
            {
                BtnSet.IsEnabled = true;
                BtnGetStatus.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Asks one station for the state of its two processes and shows both in that station's
        /// labels and icons.
        /// </summary>
        private void RequestStationStatus(string ipAddr)
        {
            // The client is created and Connect is called outside the try, so an exception there
            // is not handled by the catch below.
            BkTcpClient c = new BkTcpClient(this);
            c.Connect(ipAddr, Port);

            try
            {
                // A failed connect skips the exchange, and finally still closes the client.
                if (c != null && c.IsConnected)
                {
                    // send packet
                    // The status request is framed by hand: a 4-byte length from BitConverter, in
                    // machine byte order, then the 4-byte head. The length counts only the bytes
                    // after the prefix.
                    int nLen = 4;
                    byte[] bufLen = BitConverter.GetBytes(nLen);
                    c.Send(bufLen, 4);

                    byte[] buf = new byte[4] { 0xB0, 0xFE, 0x11, 0x01 };
                    c.Send(buf, 4);

                    // response packet
                    byte[] bufRes = new byte[4];
                    c.Receive(bufRes, bufRes.Length);
                    int packetLen = BitConverter.ToInt32(bufRes, 0);
                    // The reply must hold at least 6 bytes, the 4-byte head plus one status byte
                    // per process. A length of 6 passes, while 4 or 2000 returns early, and
                    // finally still closes the client.
                    if (!IsValidPacketLength(packetLen, 6))
                        return;

                    bufRes = new byte[packetLen];
                    c.Receive(bufRes, packetLen);

                    byte[] packetHead = new byte[4];
                    Array.Copy(bufRes, packetHead, 4);

                    buf = new byte[4] { 0xB0, 0xFE, 0x11, 0x02 };
                    // Any other head is ignored without a message.
                    if (buf.SequenceEqual(packetHead))
                    {
                        byte[] packetBody = new byte[2];
                        // Bytes 4 and 5 are the codes for the first and second process. A body of
                        // A1 A3, for example, shows side A as Ready and side B as Not Running.
                        Array.Copy(bufRes, 4, packetBody, 0, packetBody.Length);

                        // The station is identified by c.IP, which GetStationName compares with
                        // FwStationIP and the IP column.
                        SetStationStatus(c.IP, packetBody[0], StationStatusMessage(packetBody[0]), packetBody[1], StationStatusMessage(packetBody[1]));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("RequestStationStatus >" + ex.Message);
            }
            finally
            {
                c.Close();
            }
        }

        /// <summary>
        /// Maps the three known codes to text. Any other code gives an empty string, which the
        /// Set*Status methods take to mean leave the label unchanged.
        /// </summary>
        private string StationStatusMessage(byte code)
        {
            string str = "";
            switch (code)
            {
                case 0xA1:
                    str = "Ready";
                    break;
                case 0xA2:
                    str = "Not Ready";
                    break;
                case 0xA3:
                    str = "Not Running";
                    break;
                default:
                    break;
            }

            return str;
        }

        /// <summary>
        /// The check is inclusive, so minLength itself and exactly 1024 both pass; a negative
        /// length fails because every caller passes a minimum of zero or more.
        /// </summary>
        private static bool IsValidPacketLength(int packetLen, int minLength)
        {
            return packetLen >= minLength && packetLen <= MaxPacketLength;
        }

        /// <summary>
        /// The firmware address wins over a station row with the same IP. Otherwise the Name comes
        /// from the first of rows 0 to 5 whose IP equals ip exactly, and no match gives an empty
        /// string. stationTable must therefore hold six rows.
        /// </summary>
        private string GetStationName(string ip)
        {
            // the firmware station
            if (!string.IsNullOrEmpty(FwStationIP) && ip == FwStationIP)
            {
                return "FW";
            }

            for (int i = 0; i < 6; i++)
            {
                if (stationTable.Rows[i]["IP"].ToString() == ip)
                {
                    return stationTable.Rows[i]["Name"].ToString();
                }
            }

            return "";
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke, so any thread can call it, and the call
        /// returns only after the update is done. Unlike SetStationStatus, it clears the icon for
        /// an unknown code, because bmp_1 is assigned even when it stays null.
        /// </summary>
        public void SetFwStatus(byte status_1, string str1)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
            {
                BitmapFrame bmp_1 = null;
                switch (status_1)
                {
                    case 0xA1:
                        // Code A1 picks the green resource, A2 red and A3 gray. Each is converted
                        // to a PNG in a MemoryStream and decoded with BitmapFrame.Create for the
                        // WPF Image.
                        using (System.Drawing.Bitmap bitmap = Properties.Resources.green.ToBitmap())
                        {
                            MemoryStream stream = new MemoryStream();
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            bmp_1 = BitmapFrame.Create(stream);
                        }
                        break;
                    case 0xA2:
                        using (System.Drawing.Bitmap bitmap = Properties.Resources.red.ToBitmap())
                        {
                            MemoryStream stream = new MemoryStream();
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            bmp_1 = BitmapFrame.Create(stream);
                        }
                        break;
                    case 0xA3:
                        using (System.Drawing.Bitmap bitmap = Properties.Resources.gray.ToBitmap())
                        {
                            MemoryStream stream = new MemoryStream();
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            bmp_1 = BitmapFrame.Create(stream);
                        }
                        break;
                }

                imgFwStatus.Source = bmp_1;

                if (str1 != "")
                {
                    lblFwStatus.Content = str1;
                }
            }));
        }

        /// <summary>
        /// Shows the state of the two process slots of the station at ip. A zero or unknown code
        /// leaves that slot's icon as it was, and an empty string leaves its label, which is how
        /// Reset updates just one slot. ST1 to ST6 get both slots, the firmware address uses only
        /// the first, and a name that matches nothing changes nothing.
        /// </summary>
        public void SetStationStatus(string ip, byte status_1, string str1, byte status_2, string str2)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
            {
                BitmapFrame bmp_1 = null;
                BitmapFrame bmp_2 = null;
                switch (status_1)
                {
                    case 0xA1:
                        using (System.Drawing.Bitmap bitmap = Properties.Resources.green.ToBitmap())
                        {
                            MemoryStream stream = new MemoryStream();
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            bmp_1 = BitmapFrame.Create(stream);
                        }
                        break;
                    case 0xA2:
                        using (System.Drawing.Bitmap bitmap = Properties.Resources.red.ToBitmap())
                        {
                            MemoryStream stream = new MemoryStream();
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            bmp_1 = BitmapFrame.Create(stream);
                        }
                        break;
                    case 0xA3:
                        using (System.Drawing.Bitmap bitmap = Properties.Resources.gray.ToBitmap())
                        {
                            MemoryStream stream = new MemoryStream();
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            bmp_1 = BitmapFrame.Create(stream);
                        }
                        break;
                }

                switch (status_2)
                {
                    case 0xA1:
                        using (System.Drawing.Bitmap bitmap = Properties.Resources.green.ToBitmap())
                        {
                            MemoryStream stream = new MemoryStream();
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            bmp_2 = BitmapFrame.Create(stream);
                        }
                        break;
                    case 0xA2:
                        using (System.Drawing.Bitmap bitmap = Properties.Resources.red.ToBitmap())
                        {
                            MemoryStream stream = new MemoryStream();
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            bmp_2 = BitmapFrame.Create(stream);
                        }
                        break;
                    case 0xA3:
                        using (System.Drawing.Bitmap bitmap = Properties.Resources.gray.ToBitmap())
                        {
                            MemoryStream stream = new MemoryStream();
                            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            bmp_2 = BitmapFrame.Create(stream);
                        }
                        break;
                }

                // The case labels are the names BtnSetStation_Click writes into config.xml, plus
                // "FW" from GetStationName; rows carrying any other name update no control.
                switch (GetStationName(ip))
                {
                    case "ST1":
                        if (str1 != "")
                        {
                            lblST1_A.Content = str1;
                        }
                        if (bmp_1 != null)
                        {
                            imgST1_A.Source = bmp_1;
                        }
                        if (str2 != "")
                        {
                            lblST1_B.Content = str2;
                        }
                        if (bmp_2 != null)
                        {
                            imgST1_B.Source = bmp_2;
                        }
                        break;
                    case "ST2":
                        if (str1 != "")
                        {
                            lblST2_A.Content = str1;
                        }
                        if (bmp_1 != null)
                        {
                            imgST2_A.Source = bmp_1;
                        }
                        if (str2 != "")
                        {
                            lblST2_B.Content = str2;
                        }
                        if (bmp_2 != null)
                        {
                            imgST2_B.Source = bmp_2;
                        }
                        break;
                    case "ST3":
                        if (str1 != "")
                        {
                            lblST3_A.Content = str1;
                        }
                        if (bmp_1 != null)
                        {
                            imgST3_A.Source = bmp_1;
                        }
                        if (str2 != "")
                        {
                            lblST3_B.Content = str2;
                        }
                        if (bmp_2 != null)
                        {
                            imgST3_B.Source = bmp_2;
                        }
                        break;
                    case "ST4":
                        if (str1 != "")
                        {
                            lblST4_A.Content = str1;
                        }
                        if (bmp_1 != null)
                        {
                            imgST4_A.Source = bmp_1;
                        }
                        if (str2 != "")
                        {
                            lblST4_B.Content = str2;
                        }
                        if (bmp_2 != null)
                        {
                            imgST4_B.Source = bmp_2;
                        }
                        break;
                    case "ST5":
                        if (str1 != "")
                        {
                            lblST5_A.Content = str1;
                        }
                        if (bmp_1 != null)
                        {
                            imgST5_A.Source = bmp_1;
                        }
                        if (str2 != "")
                        {
                            lblST5_B.Content = str2;
                        }
                        if (bmp_2 != null)
                        {
                            imgST5_B.Source = bmp_2;
                        }
                        break;
                    case "ST6":
                        if (str1 != "")
                        {
                            lblST6_A.Content = str1;
                        }
                        if (bmp_1 != null)
                        {
                            imgST6_A.Source = bmp_1;
                        }
                        if (str2 != "")
                        {
                            lblST6_B.Content = str2;
                        }
                        if (bmp_2 != null)
                        {
                            imgST6_B.Source = bmp_2;
                        }
                        break;
                    case "FW":
                        if (str1 != "")
                        {
                            lblFwStatus.Content = str1;
                        }
                        if (bmp_1 != null)
                        {
                            imgFwStatus.Source = bmp_1;
                        }
                        break;
                    default:
                        break;
                }
            }));
        }

        /// <summary>
        /// Called from worker threads as well as the UI thread, so each change goes through the
        /// dispatcher. It covers the A and B reset buttons of all six stations.
        /// </summary>
        private void SetResetButtonEnable(bool bEnabled)
        {
            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
            {
                ResetST1_A.IsEnabled = bEnabled;
                ResetST1_B.IsEnabled = bEnabled;
                ResetST2_A.IsEnabled = bEnabled;
                ResetST2_B.IsEnabled = bEnabled;
                ResetST3_A.IsEnabled = bEnabled;
                ResetST3_B.IsEnabled = bEnabled;
                ResetST4_A.IsEnabled = bEnabled;
                ResetST4_B.IsEnabled = bEnabled;
                ResetST5_A.IsEnabled = bEnabled;
                ResetST5_B.IsEnabled = bEnabled;
                ResetST6_A.IsEnabled = bEnabled;
                ResetST6_B.IsEnabled = bEnabled;
            }));
        }

        /// <summary>
        /// Model editing needs a successful login; without one the click does nothing.
        /// </summary>
        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            LoginForm loginForm = new LoginForm();
            loginForm.Owner = this;
            loginForm.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            loginForm.ShowDialog();

            if (loginForm.bSuccess)
            {
                EditModelForm editForm = new EditModelForm(modelTable);
                editForm.Owner = this;
                editForm.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                editForm.ShowDialog();
                
                // The edited table replaces modelTable and the combo box is refilled in row order.
                // Clearing it drops the selection, which the selection handler ignores as index
                // -1, so TestFlowFile keeps its old path until a model is picked again.
                modelTable = editForm.modelTable;
                cbxModel.Items.Clear();
                for (int i = 0; i < modelTable.Rows.Count; i++)
                {
                    cbxModel.Items.Add(modelTable.Rows[i]["Name"]);
                }
            }
        }

        /// <summary>
        /// After login, the options chosen in OptionForm replace the current ones and are written
        /// to option.xml in the Root/Option layout that Window_Loaded reads back.
        /// </summary>
        private void BtnOption_Click(object sender, RoutedEventArgs e)
        {
            LoginForm loginForm = new LoginForm();
            loginForm.Owner = this;
            loginForm.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            loginForm.ShowDialog();

            if (loginForm.bSuccess)
            {
                OptionForm optForm = new OptionForm();
                optForm.Owner = this;
                optForm.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                optForm.ShowDialog();

                StopOnFail = optForm.StopOnFail;
                UseDB = optForm.UseDB;

                XDocument xdoc = new XDocument();
                XElement root = new XElement("Root");
                xdoc.Add(root);

                XElement child = new XElement("Option",
                    new XElement("StopOnFail", StopOnFail),
                    new XElement("UseDB", UseDB));

                root.Add(child);
                // Save overwrites the whole option file with just these two elements.
                xdoc.Save(OptionFile);
            }
        }

        /// <summary>
        /// Checks for a firmware IP and a selected model, then fixes every value the Set sequence
        /// reads before starting it on a worker thread.
        /// </summary>
        private void BtnSet_Click(object sender, RoutedEventArgs e)
        {
            lblNotify.Content = "";

            if (txtFwStationIP.Text=="")
            {
                System.Windows.Forms.MessageBox.Show("Firmware station IP를 입력하세요.");
                return;
            }

            if (cbxModel.SelectedIndex < 0)
            {
                MessageBox.Show("모델을 선택하세요.");
                return;
            }
            FwStationIP = txtFwStationIP.Text;

            // The model row is picked by combo index, which equals its row index.
            FW_Code = modelTable.Rows[cbxModel.SelectedIndex]["Code"].ToString();
            BinaryFile = modelTable.Rows[cbxModel.SelectedIndex]["Binary"].ToString();
            FW_Crc = modelTable.Rows[cbxModel.SelectedIndex]["CRC"].ToString();

            // Builds the station INI: a [BLDC] section with Model, Watt, Length, StopOnFail and
            // UseDB as quoted values, each line ending in \n. For a model M1 with Watt 400, Length
            // 50 and both options FALSE, the lines are [BLDC], Model="M1", Watt="400",
            // Length="50", StopOnFail="FALSE", UseDB="FALSE".
            strIni = string.Format("[BLDC]\n{0}=\"{1}\"\n{2}=\"{3}\"\n{4}=\"{5}\"\n{6}=\"{7}\"\n{8}=\"{9}\"\n",
                "Model", modelTable.Rows[cbxModel.SelectedIndex]["Name"], "Watt", modelTable.Rows[cbxModel.SelectedIndex]["Watt"].ToString(),
                "Length", modelTable.Rows[cbxModel.SelectedIndex]["Length"].ToString(),
                "StopOnFail", StopOnFail, "UseDB", UseDB);

            // SendFileThread turns all of these back on at its end.
            BtnSet.IsEnabled = false;
            BtnGetStatus.IsEnabled = false;
            SetResetButtonEnable(false);

            Task t = new Task(SendFileThread);
            t.Start();
        }

        /// <summary>
        /// For each configured station, sends the model INI, then the test-flow file, and after an
        /// accepted upload resets both processes, one station at a time. After the loop it sends
        /// the firmware to the firmware station, and only then turns Set and Get Status back on.
        /// </summary>
        public void SendFileThread()
        {
            // Without config.xml, or with fewer than six rows in it, only the stations it holds
            // are sent to; the firmware station follows and the buttons are turned back on.
            for (int i = 0; stationTable != null && i < stationTable.Rows.Count && i < 6; i++)
            {
                string ipAddr = stationTable.Rows[i]["IP"].ToString();
                string stationName = stationTable.Rows[i]["Name"].ToString();

                if (ipAddr == "")
                    continue;

                BkTcpClient c = new BkTcpClient(this);
                c.Connect(ipAddr, Port);
                // A station that cannot be reached is reported in lblFwStatus and skipped; a later
                // failing station overwrites that text.
                if (!c.IsConnected)
                {
                    Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                    {
                        lblFwStatus.Content = stationName + "에 연결 실패.";
                    }));
                    continue;
                }

                try
                {
                    // send model information
                    byte[] buf = new byte[1024];
                    Array.Clear(buf, 0, buf.Length);
                    byte[] headerData = { 0xB0, 0xFE, 0xAB, 0x01 };
                    byte[] bodyData = Encoding.UTF8.GetBytes(strIni);
                    Array.Copy(headerData, buf, 4);
                    Array.Copy(bodyData, 0, buf, 4, bodyData.Length);
                    c.SendPacket(buf, bodyData.Length + 4);

                    // response packet
                    byte[] bufSize = new byte[4];
                    c.Receive(bufSize, 4);
                    int packetLen = BitConverter.ToInt32(bufSize, 0);
                    // If the reply length is out of range, the test-flow file is not sent to this
                    // station and the loop carries on after closing the client.
                    if (IsValidPacketLength(packetLen, 4))
                    {
                        byte[] resPacket = new byte[packetLen];
                        int iRead = c.Receive(resPacket, packetLen);
                        // A read of zero or less ends this station's steps and moves to the next
                        // one.
                        if (iRead <= 0)
                        {
                            c.Close();
                            continue;
                        }

                        // head check
                        byte[] rspData = { 0xB0, 0xFE, 0xAB, 0x02 };
                        byte[] head = new byte[4];
                        Array.Copy(resPacket, head, 4);
                        // A mismatched reply head is only left unlogged. The test-flow file is still
                        // sent afterwards.
                        if (rspData.SequenceEqual(head))
                        {
                            logger.Debug("model 전송 성공");
                        }

                        // send file
                        using (FileStream fs = File.OpenRead(this.TestFlowFile))
                        {
                            int fileSize = (int)fs.Length;
                            int nRead;

                            // The length prefix covers the head (4 bytes), the name field (50) and
                            // the file bytes, so a 1,000-byte file gives 1054. The file size is
                            // cast to int, so it must fit in an int.
                            int packetSize = (50 + 4) + fileSize;
                            bufSize = BitConverter.GetBytes(packetSize);
                            c.Send(bufSize, 4);

                            // send Head
                            byte[] head2 = { 0xB0, 0xFE, 0xDC, 0x01 }; // head
                            c.Send(head2, 4);

                            // send FileName
                            byte[] fileName = Encoding.ASCII.GetBytes(Path.GetFileName(this.TestFlowFile));
                            // The file name is sent in a fixed 50-byte field, padded with zero
                            // bytes. A name longer than 50 ASCII bytes is cut to the first 50.
                            byte[] fileNameBuffer = new byte[50];
                            Array.Copy(fileName, fileNameBuffer, Math.Min(fileName.Length, 50));
                            c.Send(fileNameBuffer, 50);

                            // upload a file
                            try
                            {
                                // The whole file is read into one buffer of its full size and sent
                                // in a single Send.
                                byte[] filebuf = new byte[fileSize];
                                nRead = fs.Read(filebuf, 0, fileSize);
                                if (nRead > 0)
                                {
                                    c.Send(filebuf, nRead);
                                }
                                Thread.Sleep(1);

                                // response packet
                                bufSize = new byte[4];
                                c.Receive(bufSize, 4);
                                packetLen = BitConverter.ToInt32(bufSize, 0);
                                // Only head DC 04 leads to the resets; any other head, or a bad
                                // length, leaves the station without a reset and without a
                                // message.
                                if (IsValidPacketLength(packetLen, 4))
                                {
                                    resPacket = new byte[packetLen];
                                    c.Receive(resPacket, packetLen);

                                    head = new byte[4];
                                    Array.Copy(resPacket, head, 4);

                                    byte[] rspData2 = { 0xB0, 0xFE, 0xDC, 0x04 };
                                    if (rspData2.SequenceEqual(head))
                                    {
                                        // The upload connection is closed before Reset opens its
                                        // own connection on the same port.
                                        c.Close();
                                      
                                        // Process 1 is reset before process 2, each on its own
                                        // connection, and each reply updates one slot of this
                                        // station's display.
                                        Reset(1, ipAddr, Port);
                                        Reset(2, ipAddr, Port);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Debug(ex.Message);
                                c.Close();
                            }
                        }   // using
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug(ex.Message);
                    c.Close();
                }

                c.Close();
            }

            // The reset buttons come back before the firmware transfer, while Set and Get Status
            // stay off until TransferToFirmware returns.
            SetResetButtonEnable(true);

            // Runs even when every station failed, using FwStationIP, FW_Code, FW_Crc, UseDB and
            // BinaryFile as BtnSet_Click left them.
            TransferToFirmware();

            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
            {
                BtnSet.IsEnabled = true;
                BtnGetStatus.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Queries the firmware station on port 12347 directly on the UI thread, using the text box
        /// address rather than FwStationIP, and shows only the first status byte. SendPacket is
        /// given only the 4-byte head, whereas RequestStationStatus writes its own length prefix
        /// before the same head.
        /// </summary>
        private void FwGetStat_Click(object sender, RoutedEventArgs e)
        {
            BkTcpClient c = new BkTcpClient(this);
            c.Connect(txtFwStationIP.Text, 12347);
            try
            {
                if (c != null && c.IsConnected)
                {
                    // send packet
                    byte[] buf = new byte[] { 0xB0, 0xFE, 0x11, 0x01 };
                    c.SendPacket(buf, 4);

                    // response packet
                    byte[] bufRes = new byte[4];
                    c.Receive(bufRes, bufRes.Length);
                    int packetLen = BitConverter.ToInt32(bufRes, 0);
                    // Uses the same 6-byte minimum as the station query, though only body byte 4
                    // is used here.
                    if (!IsValidPacketLength(packetLen, 6))
                        return;

                    bufRes = new byte[packetLen];
                    c.Receive(bufRes, packetLen);

                    byte[] packetHead = new byte[4];
                    Array.Copy(bufRes, packetHead, 4);

                    buf = new byte[4] { 0xB0, 0xFE, 0x11, 0x02 };
                    if (buf.SequenceEqual(packetHead))
                    {
                        byte[] packetBody = new byte[2];
                        Array.Copy(bufRes, 4, packetBody, 0, packetBody.Length);

                        SetFwStatus(packetBody[0], StationStatusMessage(packetBody[0]));
                    }
                }
                else
                {
                    // The handler is already on the UI thread, so the label is set without the
                    // dispatcher.
                    lblFwStatus.Content = "연결 실패.";
                }
            }
            catch (Exception ex)
            {
                logger.Info("RequestStationStatus >" + ex.Message);
            }
            finally
            {
                c.Close();
            }
        }

        /// <summary>
        /// Stores the box's address in FwStationIP and resets process 1 of the firmware station on
        /// port 12347; the whole exchange runs on the UI thread.
        /// </summary>
        private void FwReset_Click(object sender, RoutedEventArgs e)
        {
            FwStationIP = txtFwStationIP.Text;

            if (FwStationIP == "")
            {
                lblFwStatus.Content = "IP주소를 입력하세요.";
                return;
            }

            Reset(1, txtFwStationIP.Text, 12347);

        }

        /// <summary>
        /// The clicked button's Name picks the station and process in ResetProc, and the sender
        /// must be a Button for the cast to succeed.
        /// </summary>
        private void ResetST_Click(object sender, RoutedEventArgs e)
        {
            selectedButtonName = ((Button)sender).Name;


            Task t = new Task(ResetProc);
            t.Start();
        }

        private string FindStationName(string ip)
        {
            for(int i=0; i<6; i++)
            {
                if(stationTable.Rows[i]["IP"].ToString().IndexOf(ip)>=0)
                {
                    return stationTable.Rows[i]["Name"].ToString();
                }
            }

            return "";
        }

        /// <summary>
        /// Turns the button name into a row index and a process number: the digit after ST picks
        /// rows 0 to 5, suffix A means process 1 and B means process 2. ResetST3_B, for example,
        /// resets process 2 at the IP in the third row of stationTable.
        /// </summary>
        private void ResetProc()
        {
            byte processNumber = 0;
            string ip = "";
            // An empty name means there is no pending click, so nothing is sent and the buttons
            // are left as they are.
            if (selectedButtonName == "")
                return;

            switch (selectedButtonName)
            {
                case "ResetST1_A":
                    processNumber = 1;
                    ip = stationTable.Rows[0]["IP"].ToString();
                    break;
                case "ResetST1_B":
                    processNumber = 2;
                    ip = stationTable.Rows[0]["IP"].ToString();
                    break;
                case "ResetST2_A":
                    processNumber = 1;
                    ip = stationTable.Rows[1]["IP"].ToString();
                    break;
                case "ResetST2_B":
                    processNumber = 2;
                    ip = stationTable.Rows[1]["IP"].ToString();
                    break;
                case "ResetST3_A":
                    processNumber = 1;
                    ip = stationTable.Rows[2]["IP"].ToString();
                    break;
                case "ResetST3_B":
                    processNumber = 2;
                    ip = stationTable.Rows[2]["IP"].ToString();
                    break;
                case "ResetST4_A":
                    processNumber = 1;
                    ip = stationTable.Rows[3]["IP"].ToString();
                    break;
                case "ResetST4_B":
                    processNumber = 2;
                    ip = stationTable.Rows[3]["IP"].ToString();
                    break;
                case "ResetST5_A":
                    processNumber = 1;
                    ip = stationTable.Rows[4]["IP"].ToString();
                    break;
                case "ResetST5_B":
                    processNumber = 2;
                    ip = stationTable.Rows[4]["IP"].ToString();
                    break;
                case "ResetST6_A":
                    processNumber = 1;
                    ip = stationTable.Rows[5]["IP"].ToString();
                    break;
                case "ResetST6_B":
                    processNumber = 2;
                    ip = stationTable.Rows[5]["IP"].ToString();
                    break;
                default:
                    break;
            }

            // A blank IP in the row, or an unknown button name, skips the reset but still turns
            // the buttons back on.
            if (ip != "")
            {
                Reset(processNumber, ip, Port);
            }

            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
            {
                BtnSet.IsEnabled = true;
                BtnGetStatus.IsEnabled = true;
            }));
            SetResetButtonEnable(true);
        }

        /// <summary>
        /// Sends a 5-byte reset request, head FF 01 followed by the process number, and reads one
        /// reply. Head FF 02 marks that process Reset Complete with code A1, and FF 03 marks it
        /// Restart failed with code A2, in slot A for process 1 or slot B for process 2. The other
        /// slot gets code 0 and empty text, so SetStationStatus leaves it as it was.
        /// </summary>
        private void Reset(byte processNumber, string addr, int port)
        {
            byte[] buf = new byte[] { 0xB0, 0xFE, 0xFF, 0x01, 0x00 };
            buf[4] = processNumber;
            BkTcpClient c = new BkTcpClient(this);
            c.Connect(addr, port);
            // On a failed connect the message goes to lblFwStatus whatever the target is, and
            // selectedButtonName is kept.
            if (!c.IsConnected)
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                {
                    lblFwStatus.Content = "연결 실패";
                }));
                return;
            }
            c.SendPacket(buf, 5);

            byte[] len = new byte[4];
            c.Receive(len, 4);
            int packetLen = BitConverter.ToInt32(len, 0);
            // The reply needs at least 5 bytes: the head plus the process number read from
            // bufRes[4].
            if (!IsValidPacketLength(packetLen, 5))
            {
                selectedButtonName = "";
                c.Close();
                return;
            }

            byte[] bufRes = new byte[packetLen];
            c.Receive(bufRes, packetLen);

            byte[] packetHead = new byte[4];
            Array.Copy(bufRes, packetHead, 4);

            buf = new byte[] { 0xB0, 0xFE, 0xFF, 0x02 };
            if (buf.SequenceEqual(packetHead))
            {
                string message_1 = "";
                string message_2 = "";
                byte stat_1 = 0;
                byte stat_2 = 0;

                // Byte 4 picks the slot; any value other than 1 or 2 passes two empty slots, so
                // nothing on screen changes.
                if (bufRes[4] == 0x01)
                {
                    message_1 = "Reset Complete.";
                    stat_1 = 0xA1;
                }
                if (bufRes[4] == 0x02)
                {
                    message_2 = "Reset Complete.";
                    stat_2 = 0xA1;
                }
                // For the firmware address only slot A is shown, so a process 1 reset is the one
                // that appears there.
                this.SetStationStatus(c.IP, stat_1, message_1, stat_2, message_2);
            }

            buf = new byte[] { 0xB0, 0xFE, 0xFF, 0x03 };
            if (buf.SequenceEqual(packetHead))
            {
                string message_1 = "";
                string message_2 = "";
                byte stat_1 = 0;
                byte stat_2 = 0;

                if (bufRes[4] == 0x01)
                {
                    message_1 = "Restart failed.";
                    stat_1 = 0xA2;
                }
                if (bufRes[4] == 0x02)
                {
                    message_2 = "Restart failed.";
                    stat_2 = 0xA2;
                }
                this.SetStationStatus(c.IP, stat_1, message_1, stat_2, message_2);
            }

            selectedButtonName = "";
            c.Close();
        }

        /// <summary>
        /// When the dialog returns true, the entered addresses are written to config.xml as six
        /// rows named ST1 to ST6, the names SetStationStatus switches on. Either way, config.xml is
        /// then read back into stationTable, the copy the network methods use.
        /// </summary>
        private void BtnSetStation_Click(object sender, RoutedEventArgs e)
        {
            SetStationsForm stForm = new SetStationsForm();
            stForm.Owner = this;
            stForm.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (stForm.ShowDialog() == true)
            {
                // stForm.addrs may hold at most six entries, the length of stAddrList.
                Array.Copy(stForm.addrs, stAddrList, stForm.addrs.Length);

                // The table name Station becomes the element name of each row in the written XML.
                DataTable configTable = new DataTable("Station");
                configTable.Columns.Add("Name");
                configTable.Columns.Add("IP");
                object[] obj;
                obj = new object[2];
                obj[0] = "ST1";
                obj[1] = stAddrList[0];
                configTable.Rows.Add(obj);
                obj = new object[2];
                obj[0] = "ST2";
                obj[1] = stAddrList[1];
                configTable.Rows.Add(obj);
                obj = new object[2];
                obj[0] = "ST3";
                obj[1] = stAddrList[2];
                configTable.Rows.Add(obj);
                obj = new object[2];
                obj[0] = "ST4";
                obj[1] = stAddrList[3];
                configTable.Rows.Add(obj);
                obj = new object[2];
                obj[0] = "ST5";
                obj[1] = stAddrList[4];
                configTable.Rows.Add(obj);
                obj = new object[2];
                obj[0] = "ST6";
                obj[1] = stAddrList[5];
                configTable.Rows.Add(obj);

                // WriteXml replaces any existing config.xml.
                configTable.WriteXml(ConfigFile);

                IP_ST1.Text = stAddrList[0];
                IP_ST2.Text = stAddrList[1];
                IP_ST3.Text = stAddrList[2];
                IP_ST4.Text = stAddrList[3];
                IP_ST5.Text = stAddrList[4];
                IP_ST6.Text = stAddrList[5];
            }

            // config.xml 이 있으면 읽어 온다.
            if (File.Exists(ConfigFile))
            {
                DataSet ds = new DataSet();
                ds.ReadXml(ConfigFile);
                stationTable = ds.Tables[0];
                for (int i = 0; i < stationTable.Rows.Count; i++)
                {
                    stAddrList[i] = stationTable.Rows[i]["IP"].ToString();
                }

                IP_ST1.Text = stAddrList[0];
                IP_ST2.Text = stAddrList[1];
                IP_ST3.Text = stAddrList[2];
                IP_ST4.Text = stAddrList[3];
                IP_ST5.Text = stAddrList[4];
                IP_ST6.Text = stAddrList[5];
            }
        }

        /// <summary>
        /// Talks to the firmware station on port 12347. It sends the [Download] settings, reads and
        /// discards the reply, uploads the binary in the same layout as the test-flow file, and
        /// then resets process 1 there.
        /// </summary>
        private void TransferToFirmware()
        {
            BkTcpClient c = new BkTcpClient(this);
            c.Connect(this.FwStationIP, 12347);
            if (!c.IsConnected)
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                {
                    lblFwStatus.Content = "연결 실패.";
                }));
                return;
            }

            // send table data
            string strFWModel = String.Format("[Download]\n{0}=\"{1}\"\n{2}=\"{3}\"\n{4}=\"{5}\"\n", 
                "Code", FW_Code,
                "UseDB", UseDB, "CRC", FW_Crc);

            byte[] bufOp = new byte[] { 0xB0, 0xFE, 0xF1, 0x01 };

            byte[] bufBody = Encoding.UTF8.GetBytes(strFWModel);

            byte[] sendBuf = new byte[bufBody.Length + 4];
            Array.Copy(bufOp, sendBuf, 4);
            Array.Copy(bufBody, 0, sendBuf, 4, bufBody.Length);

            c.SendPacket(sendBuf, bufBody.Length + 4);

            byte[] bufRead = new byte[4];
            c.Receive(bufRead, 4);
            int packetLen = BitConverter.ToInt32(bufRead, 0);
            // Any length from 0 to 1024 is accepted, and the reply bytes are read but not
            // inspected, so the upload follows whatever the station answered.
            if (!IsValidPacketLength(packetLen, 0))
            {
                c.Close();
                return;
            }
            bufRead = new byte[packetLen];
            c.Receive(bufRead, packetLen);

            // send binary data
            if (!File.Exists(this.BinaryFile))
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                {
                    lblNotify.Content = "바이너리 파일을 찾을 수 없습니다. 파일 위치를 확인하세요.";
                }));
                c.Close();
                return;
            }
            using (FileStream fs = File.OpenRead(this.BinaryFile))
            {
                int fileSize = (int)fs.Length;
                int nRead;

                // 54 is the 4-byte head plus the 50-byte name field, as in SendFileThread; a
                // 65,536-byte binary gives 65,590.
                int totalPacketSize = 54 + fileSize;
                byte[] size = BitConverter.GetBytes(totalPacketSize);
                c.Send(size, 4);

                // send Head
                byte[] buf = new byte[] { 0xB0, 0xFE, 0xDC, 0x01 }; // head
                c.Send(buf, 4);

                // send FileName
                byte[] fileName = Encoding.ASCII.GetBytes(Path.GetFileName(this.BinaryFile));
                byte[] fileNameBuffer = new byte[50];
                Array.Copy(fileName, fileNameBuffer, Math.Min(fileName.Length, 50));
                c.Send(fileNameBuffer, 50);

                // upload a file
                try
                {
                    byte[] filebuf = new byte[fileSize];
                    nRead = fs.Read(filebuf, 0, fileSize);
                    if (nRead > 0)
                    {
                        c.Send(filebuf, nRead);
                    }

                    Thread.Sleep(1);

                    // response packet
                    size = new byte[4];
                    c.Receive(size, 4);
                    packetLen = BitConverter.ToInt32(size, 0);
                    if (IsValidPacketLength(packetLen, 4))
                    {
                        byte[] resPacket = new byte[packetLen];
                        c.Receive(resPacket, packetLen);

                        byte[] head = new byte[4];
                        Array.Copy(resPacket, head, 4);

                        byte[] rspData2 = { 0xB0, 0xFE, 0xDC, 0x04 };
                        // DC 04 is only logged, DC 05 is shown in lblFwStatus, and any other head
                        // passes without a message.
                        if (rspData2.SequenceEqual(head))
                        {
                            logger.Info("download success.");
                        }
                        byte[] rspData3 = { 0xB0, 0xFE, 0xDC, 0x05 };
                        if (rspData3.SequenceEqual(head))
                        {
                            Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                            {
                                lblFwStatus.Content = "파일전송 실패.";
                            }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Debug(ex.Message);
                }
            }   // using

            c.Close();

            // The reset follows whatever the upload outcome was, including an exception caught in
            // the upload block above.
            Reset(1, FwStationIP, 12347);
        }

        private void cbxModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = ((ComboBox)sender).SelectedIndex;
            // Only a non-negative index updates TestFlowFile, so clearing the combo box keeps the
            // last path.
            if (index >= 0)
            {
                TestFlowFile = modelTable.Rows[index]["TestFlow"].ToString();
            }
        }
    }
}
