/*
 * Asks for a password and records in bSuccess whether it matched a fixed string. The window closes
 * only on a match, so a wrong password leaves it open with an error message. The button and the
 * Enter key run the same check.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BLDCMaster
{
    /// <summary>
    /// LoginForm.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoginForm : Window
    {
        /// <summary>
        /// Read by the opener after the window closes; it stays false when the window is closed any
        /// other way.
        /// </summary>
        public bool bSuccess
        {
            get;
            set;
        }

        public LoginForm()
        {
            bSuccess = false;
            InitializeComponent();
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (txtPassword.Password == "<ADMIN_PASSWORD>")
            {
                bSuccess = true;
                Close();
            }
            else
            {
                bSuccess = false;
                lblComment.Content = "잘못된 비밀번호입니다!";
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtPassword.Focus();
        }

        /// <summary>
        /// Only the Enter key triggers the check; other keys are ignored.
        /// </summary>
        private void txtPassword_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (txtPassword.Password == "<ADMIN_PASSWORD>")
                {
                    bSuccess = true;
                    Close();
                }
                else
                {
                    bSuccess = false;
                    lblComment.Content = "잘못된 비밀번호입니다!";
                }
            }
        }
    }
}
