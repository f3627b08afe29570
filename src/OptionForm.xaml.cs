/*
 * Shows two option check boxes loaded from option.xml under /Root/Option. On Apply, it stores
 * their states as "TRUE" or "FALSE" strings for the caller to read. This form only reads the file
 * and never writes it.
 */
using System.Windows;
using System.Xml;

using System.Windows.Controls;

namespace BLDCMaster
{
    /// <summary>
    /// OptionForm.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class OptionForm : Window
    {
        /// <summary>
        /// Both stay null if the file lacks the value and Apply is never pressed.
        /// </summary>
        public string StopOnFail;
        public string UseDB;

        public OptionForm()
        {
            InitializeComponent();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate box counts as unchecked.
            if (true == ckbStopOnFail.IsChecked)
            {
                StopOnFail = "TRUE";
            }
            else
            {
                StopOnFail = "FALSE";
            }
            if (true == ckbUseDB.IsChecked)
            {
                UseDB = "TRUE";
            }
            else
            {
                UseDB = "FALSE";
            }
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string OptionFile = "option.xml";
            if (System.IO.File.Exists(OptionFile))
            {
                XmlDocument optionXml = new XmlDocument();
                // With no resolver, external DTDs or entities named in the file are not fetched.
                optionXml.XmlResolver = null;
                optionXml.Load(OptionFile);

                XmlNode docNode = optionXml.SelectSingleNode("/Root/Option");

                if (docNode != null)
                {
                    // Missing or empty elements leave both the field and the check box unchanged.
                    if ((docNode["StopOnFail"] != null) && (docNode["StopOnFail"].InnerText != ""))
                    {
                        StopOnFail = docNode["StopOnFail"].InnerText;
                        // bool.Parse ignores case, so "TRUE" and "true" both work; any other text
                        // throws.
                        ckbStopOnFail.IsChecked = bool.Parse(docNode["StopOnFail"].InnerText);
                    }
                    if ((docNode["UseDB"] != null) && (docNode["UseDB"].InnerText != ""))
                    {
                        UseDB = docNode["UseDB"].InnerText;
                        ckbUseDB.IsChecked = bool.Parse(docNode["UseDB"].InnerText);
                    }
                }
            }
        }
    }
}
