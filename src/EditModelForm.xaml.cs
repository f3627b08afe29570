/*
 * Edits the model list: a DataTable shared with the caller and shown in a grid. Users add rows or
 * load and change them, and Submit writes the table to XML. Picking a binary file builds arguments
 * for an external converter. ProcessCRC then runs it on a background task, checksums the generated
 * .wni file and posts the result to the UI through the Dispatcher. Grid handlers map the selected
 * item back to its table row, so edits land on the right row even when the grid is sorted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;

using System.IO;
using System.Diagnostics;

namespace BLDCMaster
{
    /// <summary>
    /// EditModelForm.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class EditModelForm : Window
    {
        /// <summary>
        /// The caller's own table object, so adds, edits and deletes are visible to the caller even
        /// without Submit.
        /// </summary>
        public DataTable modelTable;
        private string ModelConfFile = "BLDC_Models.xml";
        /// <summary>
        /// Set by BtnBinary_Click and read by ProcessCRC on the background task.
        /// </summary>
        private string wniFileName;
        private string wniArgs;

        public EditModelForm(DataTable dataTable)
        {
            modelTable = dataTable;
            InitializeComponent();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// Model, Watt, Length, TestFlow and Binary are required; Code and CRC may be left empty.
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            if((txtModel.Text == "") || (txtWatt.Text == "") || (txtLength.Text == "") || (txtTestFlow.Text == "") || (txtBinary.Text == ""))
            {
                MessageBox.Show("값을 입력하세요.");
                return;
            }
            string modelName    = txtModel.Text;
            string watt         = txtWatt.Text;
            string length       = txtLength.Text;
            string testFlow     = txtTestFlow.Text;
            string code         = txtCode.Text;
            string binary       = txtBinary.Text;
            string crc          = txtCRC.Text;

            // Checking Name alone covers an empty table with no schema; all seven columns are then
            // added together.
            if (modelTable.Columns.Contains("Name") == false)
            {
                DataColumn col_name     = new DataColumn();
                col_name.DataType       = System.Type.GetType("System.String");
                col_name.ColumnName     = "Name";
                modelTable.Columns.Add(col_name);

                DataColumn col_watt     = new DataColumn();
                col_watt.DataType       = System.Type.GetType("System.String");
                col_watt.ColumnName     = "Watt";
                modelTable.Columns.Add(col_watt);

                DataColumn col_length   = new DataColumn();
                col_length.DataType     = System.Type.GetType("System.String");
                col_length.ColumnName   = "Length";
                modelTable.Columns.Add(col_length);

                DataColumn col_testFlow   = new DataColumn();
                col_testFlow.DataType     = System.Type.GetType("System.String");
                col_testFlow.ColumnName   = "TestFlow";
                modelTable.Columns.Add(col_testFlow);

                DataColumn col_binary   = new DataColumn();
                col_binary.DataType     = System.Type.GetType("System.String");
                col_binary.ColumnName   = "Binary";
                modelTable.Columns.Add(col_binary);

                DataColumn col_crc      = new DataColumn();
                col_crc.DataType        = System.Type.GetType("System.String");
                col_crc.ColumnName      = "CRC";
                modelTable.Columns.Add(col_crc);

                DataColumn col_code     = new DataColumn();
                col_code.DataType       = System.Type.GetType("System.String");
                col_code.ColumnName     = "Code";
                modelTable.Columns.Add(col_code);
            }

            DataRow newRow          = modelTable.NewRow();
            newRow["Name"]          = modelName;
            newRow["Watt"]          = watt;
            newRow["Length"]        = length;
            newRow["TestFlow"]        = testFlow;
            newRow["Binary"]        = binary;
            newRow["CRC"]           = crc;
            newRow["Code"]          = code;

            modelTable.Rows.Add(newRow);

            // A new view is bound each time, so the grid shows the added row.
            DataView dView = new DataView(modelTable);
            dgModels.ItemsSource = dView;

            InitControls();
        }
        /// <summary>
        /// Clears every input box; it is used after add and modify and by BtnNew.
        /// </summary>
        private void InitControls()
        {
            txtModel.Text   = "";
            txtWatt.Text    = "";
            txtLength.Text  = "";
            txtTestFlow.Text  = "";
            txtCode.Text    = "";
            txtBinary.Text  = "";
            txtCRC.Text     = "";
        }

        /// <summary>
        /// Writes the boxes back into the selected row, then returns the buttons to add mode.
        /// </summary>
        private void BtnModify_Click(object sender, RoutedEventArgs e)
        {
            int nRow = dgModels.SelectedIndex;

            if (nRow < 0)
            {
                return;
            }
            // The grid may be sorted, so the selected row is found in the table by its item.
            nRow = modelTable.Rows.IndexOf(((DataRowView)dgModels.SelectedItem).Row);

            modelTable.Rows[nRow]["Name"]    = txtModel.Text;
            modelTable.Rows[nRow]["Watt"]    = txtWatt.Text;
            modelTable.Rows[nRow]["Length"]  = txtLength.Text;
            modelTable.Rows[nRow]["TestFlow"]  = txtTestFlow.Text;
            modelTable.Rows[nRow]["Binary"]  = txtBinary.Text;
            modelTable.Rows[nRow]["CRC"]     = txtCRC.Text;
            modelTable.Rows[nRow]["Code"]    = txtCode.Text;

            InitControls();

            BtnModify.Visibility = Visibility.Hidden;
            BtnAdd.Visibility = Visibility.Visible;
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            int nRow = dgModels.SelectedIndex;

            if (nRow < 0)
            {
                return;
            }
            nRow = modelTable.Rows.IndexOf(((DataRowView)dgModels.SelectedItem).Row);

            // RemoveAt takes the row out at once, whatever its state, so the grid and a later
            // WriteXml no longer include it.
            modelTable.Rows.RemoveAt(nRow);
        }

        /// <summary>
        /// Puts the chosen file's full path into the TestFlow box.
        /// </summary>
        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openDlg = new System.Windows.Forms.OpenFileDialog();
            // Keeps the working directory, where the model list and the other files are saved.
            openDlg.RestoreDirectory = true;

            System.Windows.Forms.DialogResult result = openDlg.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                txtTestFlow.Text = openDlg.FileName;
            }
        }

        /// <summary>
        /// Runs on a worker task, so it may touch controls only through Dispatcher.Invoke.
        /// </summary>
        private void ProcessCRC()
        {
            ProcessStartInfo proc = new ProcessStartInfo();
            proc.FileName = "wn_bin2wni.exe";
            proc.Arguments = wniArgs;
            proc.UseShellExecute = false;
            proc.CreateNoWindow = true;
            proc.RedirectStandardOutput = true;
            proc.RedirectStandardError = true;

            string results = null;

            using (Process process = Process.Start(proc))
            {
                // Error output is read and discarded in the background, so neither pipe fills up
                // while the other is read; on a nonzero exit the standard output text is shown in
                // the CRC box instead of a checksum.
                process.BeginErrorReadLine();
                // Standard output is read to the end before WaitForExit, so the child cannot block
                // on a full output pipe while this waits.
                results = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode == 0)
                {
                    Crc32 crc = new Crc32();

                    FileStream fs = File.Open(wniFileName, FileMode.Open);
                    BinaryReader br = new BinaryReader(fs);

                    // The checksum skips the first 512 bytes; a 2560-byte file gives 2048
                    // checksummed bytes.
                    br.BaseStream.Position = 512;
                    byte[] body = br.ReadBytes((int)(fs.Length - 512));

                    // Arguments in order: width 32, polynomial, direct flag, initial value all
                    // ones, final XOR all ones, reflected input and reflected output.
                    crc.API_SetParameter(32, 0x4C11DB7, 1, 0xFFFFFFFF, 0xFFFFFFFF, 1, 1);
                    // X8 gives eight uppercase hex digits with leading zeros.
                    String strCrc32 = crc.API_GetCRC(body).ToString("X8");

                    fs.Close();

                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => { txtCRC.Text = strCrc32; }));
                }
                else
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => { txtCRC.Text = results; }));
                }
            }
            // Cleared after each run, so the arguments are used only once.
            wniArgs = "";
        }

        /// <summary>
        /// Picking a binary stores its path and starts the CRC calculation in the background.
        /// </summary>
        private void BtnBinary_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openDlg = new System.Windows.Forms.OpenFileDialog();
            // Keeps the working directory, where the model list and the other files are saved.
            openDlg.RestoreDirectory = true;

            System.Windows.Forms.DialogResult result = openDlg.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                txtBinary.Text = openDlg.FileName;

                // Quoted so paths with spaces reach the tool as one argument.
                string binFilePath = "\"" + openDlg.FileName + "\"";

                // Only the file name is kept, so the .wni file is written to, and read back from,
                // the working directory: C:\fw\motor.hex gives motor.wni.
                wniFileName = Path.GetFileNameWithoutExtension(openDlg.FileName) + ".wni";
                wniArgs = "-load FILE -filein " + binFilePath + " -format IHEX -generate -fileout \"" + wniFileName + "\" -format WNI -fillout HFF -fillmode disable -report on";


                System.Threading.Tasks.Task thdProcessCRC = new System.Threading.Tasks.Task(ProcessCRC);
                thdProcessCRC.Start();
                // Invoke from the task waits until this handler returns, so this placeholder text
                // always shows before the result replaces it.
                txtCRC.Text = "CRC 계산중..";
            }
        }

        private void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // WriteXml needs a table name, so an unnamed table is given "Model".
            if (modelTable.TableName == "")
            {
                modelTable.TableName = "Model";
            }
            modelTable.WriteXml(ModelConfFile);
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The form opens in add mode.
            BtnModify.Visibility = Visibility.Hidden;

            DataView dView = new DataView(modelTable);
            dgModels.ItemsSource = dView;
        }

        private void dgModels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Context-menu copy of BtnDelete_Click.
        /// </summary>
        private void menuDelete_Click(object sender, RoutedEventArgs e)
        {
            int nRow = dgModels.SelectedIndex;

            if (nRow < 0)
            {
                return;
            }
            nRow = modelTable.Rows.IndexOf(((DataRowView)dgModels.SelectedItem).Row);

            modelTable.Rows.RemoveAt(nRow);
        }

        /// <summary>
        /// Loads the selected row into the boxes and switches to modify mode.
        /// </summary>
        private void menuModify_Click(object sender, RoutedEventArgs e)
        {
            int nRow = dgModels.SelectedIndex;

            if (nRow < 0)
            {
                return;
            }
            nRow = modelTable.Rows.IndexOf(((DataRowView)dgModels.SelectedItem).Row);

            txtModel.Text   = modelTable.Rows[nRow]["Name"].ToString();
            txtWatt.Text    = modelTable.Rows[nRow]["Watt"].ToString();
            txtLength.Text  = modelTable.Rows[nRow]["Length"].ToString();
            txtTestFlow.Text  = modelTable.Rows[nRow]["TestFlow"].ToString();
            txtCode.Text    = modelTable.Rows[nRow]["Code"].ToString();
            txtBinary.Text  = modelTable.Rows[nRow]["Binary"].ToString();
            txtCRC.Text     = modelTable.Rows[nRow]["CRC"].ToString();

            BtnModify.Visibility    = Visibility.Visible;
            BtnAdd.Visibility       = Visibility.Hidden;
        }

        /// <summary>
        /// Does the same as menuModify_Click when a grid row is clicked.
        /// </summary>
        private void dgModels_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            int nRow = dgModels.SelectedIndex;

            if (nRow < 0)
            {
                return;
            }
            nRow = modelTable.Rows.IndexOf(((DataRowView)dgModels.SelectedItem).Row);

            txtModel.Text   = modelTable.Rows[nRow]["Name"].ToString();
            txtWatt.Text    = modelTable.Rows[nRow]["Watt"].ToString();
            txtLength.Text  = modelTable.Rows[nRow]["Length"].ToString();
            txtTestFlow.Text  = modelTable.Rows[nRow]["TestFlow"].ToString();
            txtCode.Text    = modelTable.Rows[nRow]["Code"].ToString();
            txtBinary.Text  = modelTable.Rows[nRow]["Binary"].ToString();
            txtCRC.Text     = modelTable.Rows[nRow]["CRC"].ToString();

            BtnModify.Visibility = Visibility.Visible;
            BtnAdd.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Clears the selection and boxes so the next action is an add.
        /// </summary>
        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            dgModels.SelectedIndex = -1;

            InitControls();
            BtnAdd.Visibility = Visibility.Visible;
            BtnModify.Visibility = Visibility.Hidden;
        }

    }
}
