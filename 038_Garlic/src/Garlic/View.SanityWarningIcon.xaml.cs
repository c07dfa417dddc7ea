/*
 * Code-behind that only loads the markup of the sanity warning icon.
 */
using System.Windows.Controls;

namespace Garlic
{
	public partial class SanityWarningIcon : UserControl
	{
		public SanityWarningIcon()
		{
			this.InitializeComponent();
		}
	}
}
