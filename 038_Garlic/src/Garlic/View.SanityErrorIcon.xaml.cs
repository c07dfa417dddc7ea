/*
 * Code-behind that only loads the markup of the sanity error icon.
 */
using System.Windows.Controls;

namespace Garlic
{
	public partial class SanityErrorIcon : UserControl
	{
		public SanityErrorIcon()
		{
			this.InitializeComponent();
		}
	}
}
