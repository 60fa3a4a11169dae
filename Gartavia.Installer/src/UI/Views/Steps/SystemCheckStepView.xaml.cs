/*
 * Code-behind for the system check step view, which only loads its markup.
 */
using System.Windows.Controls;

namespace Gartavia.Installer.UI.Views.Steps
{
    public partial class SystemCheckStepView : UserControl
    {
        public SystemCheckStepView()
        {
            InitializeComponent();
        }
    }
}
