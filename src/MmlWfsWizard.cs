/*
 * Runs a small window where the user enters credentials, fetches the service's capabilities and
 * then hands a shared client to drawing callbacks supplied by the host. The constructor clears old
 * temp logs, binds the main grid to the client, sets a default service address and restores the
 * last user name from the current user's registry hive. The user name is saved again on each
 * capabilities request, while the password passes from the password box to the client only at that
 * moment. The drawing buttons hide the window, run the callback and show the window again through
 * ShowWindow.
 */
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Cyvovo.Beldalio.KuntaGml.Common;
using Cyvovo.Beldalio.KuntaGml.MmlWfs.Resources;
using Fvp.Base.Drawing.Extensions;
using VidLibNet;
using System.Net.NetworkInformation;
using Cyvovo.Beldalio.KuntaGml.MmlWfs;

namespace Cyvovo.Beldalio.KuntaGml.MmlWfs
{
    /// <summary>
    /// Interaction logic for MmlWfsWizard.xaml
    /// The wizard is quite simple so no MVVM or WPF Delegates are used.
    /// </summary>
    public partial class MmlWfsWizard : Window
    {
        public delegate void DrawBoundariesAndIdsDelegate(MmlWfsClient client);
        public delegate void DrawMarkingsDelegate(MmlWfsClient client);
        public DrawBoundariesAndIdsDelegate DrawBoundariesAndIds;
        public DrawMarkingsDelegate DrawMarkings;
        public delegate bool? ShowWindowDelegate(Window w);
        public ShowWindowDelegate ShowWindow;

        MmlWfsClient client;

        public MmlWfsWizard()
        {
            // Static and run before the controls exist; it empties the same temp folder that
            // WriteLogToTemp writes into, and any failure, such as a file still open, is
            // swallowed.
            ClearLogs();
            InitializeComponent();
            client = new MmlWfsClient();
            // Bindings in the grid resolve against the client, so its notifying properties drive
            // the form.
            mainGrid.DataContext = client;
            client.ServiceUrl = "https://ws.nls.fi/ktjkii/wfs-2015/wfs";
            // Get the original user logged in
            LoadUser();
        }

        /// <summary>
        /// Logs can be left in temp, in releases, delete them all at first run
        /// </summary>
        static private void ClearLogs()
        {
            try
            {
                // Delete previous temp logs, files in a dedicated folder.
                string folder = Path.Combine(Path.GetTempPath(), "MMLWFS");
                if (Directory.Exists(folder))
                {
                    Directory.GetFiles(folder).ToList().ForEach(f => File.Delete(f));
                }
            }
            catch { }
        }
        
        #region User

        private void LoadUser()
        {
            var regKey = Registry.CurrentUser.OpenSubKey(@"Software\Cyvovo\Beldalio\FinnishValuePack\MMLWFSClient");
            if (regKey != null)
            {
                object user = regKey.GetValue("User");
                if (user != null)
                {
                    client.User = user.ToString();
                }
                regKey.Close();
            }
        }

        private void SaveUser()
        {
            RegistryKey regKey = Registry.CurrentUser.CreateSubKey(@"Software\Cyvovo\Beldalio\FinnishValuePack\MMLWFSClient");
            regKey.SetValue("User", client.User);
            regKey.Close();
        }
        #endregion

        #region Event Handlers

        private void ButtonGetCapabilities_Click(object sender, RoutedEventArgs e)
        {
            // Saves the user in the registry before the request
            // Passwords are never saved
            SaveUser();
            // Copied only here, right before the request, so the password never goes through the
            // registry or a binding.
            client.Pwd = passwordBox.Password;
            client.RequestCapabilities();
        }

        private void ButtonGetBordersAndIds_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs synchronously on the UI thread while the window is hidden;
            // ShowWindow is called even when no callback was assigned.
            Hide();
            if (DrawBoundariesAndIds != null)
            {
                DrawBoundariesAndIds(client);
            }
            ShowWindow(this);
        }
        private void ButtonGetMarkings_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            if (DrawMarkings != null)
            {
                DrawMarkings(client);
            }
            ShowWindow(this);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion
    }
}
