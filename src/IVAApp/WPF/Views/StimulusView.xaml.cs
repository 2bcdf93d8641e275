using System.Windows.Controls;

namespace IVAApp.WPF.Views
{
    /// <summary>
    /// Interaction logic for StimulusView.xaml
    /// </summary>
    public partial class StimulusView : UserControl
    {
        public StimulusView()
        {
            InitializeComponent();
        }
    }
}
