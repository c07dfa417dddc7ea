using System.Windows.Controls;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for AccessLevelAtLeast100View.xaml
    /// </summary>
    public partial class AccessLevelAtLeast100View : UserControl
    {
        /// <summary>
        /// Only loads its markup; the class adds no behaviour.
        /// </summary>
        public AccessLevelAtLeast100View()
        {
            this.InitializeComponent();
        }
    }
}
