using System.Windows.Controls;

namespace IVAApp.WPF.Views
{
    /// <summary>
    /// Interaction logic for LimitsView.xaml
    /// </summary>
    public partial class LimitsView : UserControl
    {
        public LimitsView()
        {
            InitializeComponent();
        }
    }
}
