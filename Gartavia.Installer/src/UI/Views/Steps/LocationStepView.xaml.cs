/*
 * Lets the user pick an installation folder and shows the free space on that folder's drive. The
 * free-space figure is refreshed when the view loads and after each successful folder choice. Both
 * refreshes read the drive from TargetPathTextBox.
 */
using Microsoft.Win32;
using Gartavia.Shared.Utilities;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Gartavia.Installer.UI.Views.Steps
{
    public partial class LocationStepView : UserControl
    {
        public LocationStepView()
        {
            InitializeComponent();
            // Runs on Loaded, after the control is in the visual tree, rather than in the
            // constructor.
            Loaded += (s, e) => UpdateAvailableDiskSpace();
        }

        private void OnBrowseClicked(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Selecionar Pasta de Instalação",
                InitialDirectory = TargetPathTextBox.Text
            };

            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
            {
                // The product folder is appended to the chosen folder, for example D:\Apps becomes
                // D:\Apps\Gartavia_Client.
                TargetPathTextBox.Text = Path.Combine(dialog.FolderName, "Gartavia_Client");
                UpdateAvailableDiskSpace();
            }
        }

        private void UpdateAvailableDiskSpace()
        {
            try
            {
                string? root = Path.GetPathRoot(TargetPathTextBox.Text);
                // For D:\Apps\Gartavia_Client the root is D:\. Relative or empty text gives an
                // empty root and falls back to C:\.
                var drive = new DriveInfo(string.IsNullOrEmpty(root) ? "C:\\" : root);
                // A drive that is not ready, such as an empty disc drive, leaves the previous text
                // unchanged.
                if (drive.IsReady)
                {
                    AvailableSpaceText.Text = ByteSizeFormatter.FormatBytes(drive.AvailableFreeSpace);
                }
            }
            catch
            {
                // An invalid root or a failure reading the drive replaces the figure with a fixed
                // label instead of a size.
                AvailableSpaceText.Text = "Disponível";
            }
        }
    }
}
