/*
 * Edits the addresses of six stations, one text box each. On load it fills the boxes from the IP
 * column of config.xml's first table. On Apply it copies the boxes into addrs and closes with
 * DialogResult true. This form does not save the file.
 */
using System.Windows;
using System.Windows.Controls;

using System.Data;
using System.IO;

using BkLogger;

namespace BLDCMaster
{
    /// <summary>
    /// SetStationsForm.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SetStationsForm : Window
    {
        /// <summary>
        /// Index i holds the address from text box ST(i+1).
        /// </summary>
        public string[] addrs = new string[6];

        private string ConfigFile = "config.xml";

        public SetStationsForm()
        {
            InitializeComponent();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            addrs[0] = txtST1.Text;
            addrs[1] = txtST2.Text;
            addrs[2] = txtST3.Text;
            addrs[3] = txtST4.Text;
            addrs[4] = txtST5.Text;
            addrs[5] = txtST6.Text;

            // Lets the caller tell Apply apart from closing the window, which leaves DialogResult
            // unset.
            DialogResult = true;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (File.Exists(ConfigFile))
            {
                DataSet ds = new DataSet();
                ds.ReadXml(ConfigFile);

                // Rows map in order to addrs slots; slots with no row stay null.
                for (int i = 0; i< ds.Tables[0].Rows.Count; i++)
                {
                    addrs[i] = ds.Tables[0].Rows[i]["IP"].ToString();
                }
                txtST1.Text = addrs[0];
                txtST2.Text = addrs[1];
                txtST3.Text = addrs[2];
                txtST4.Text = addrs[3];
                txtST5.Text = addrs[4];
                txtST6.Text = addrs[5];
            }
        }
    }
}
