/*
 * Passes each progress report straight to the ProgressCard control inside it and keeps no progress
 * state of its own.
 */
using Gartavia.Shared.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Gartavia.Installer.UI.Views.Steps
{
    public partial class ProgressStepView : UserControl
    {
        public ProgressStepView()
        {
            InitializeComponent();
        }

        public void UpdateProgress(InstallationProgressReport report)
        {
            ProgressCard.UpdateReport(report);
        }
    }
}
