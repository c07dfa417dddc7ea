using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PostSharp.Patterns.Xaml;
using SimpleMvvmToolkit;
using System.Linq.Expressions;

namespace Garlic
{
	public partial class NamedShutterView : UserControl, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
      
		public NamedShutterView()
		{
			InitializeComponent();
			DataContextChanged += NamedShutterView_DataContextChanged;
		}

		private void NamedShutterView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// The derived flag reads DataContext, so bindings must re-read it whenever the context
			// changes.
			OnPropertyChanged(nameof(ShouldBeHiddenBecauseIsMainShutter));
		}

		private void UpdateHide()
		{
			OnPropertyChanged(nameof(ShouldBeHiddenBecauseIsMainShutter));
		}

		/// <summary>
		/// UpdateHide runs on each change.
		/// </summary>
		[DependencyProperty(PropertyChangedMethod = nameof(UpdateHide))]
		public bool HideIfMainShutter { get; set; }
		/// <summary>
		/// The &amp;&amp; skips the DataContext lookup while HideIfMainShutter is false; once true,
		/// DataContext must expose IsMainShutter.
		/// </summary>
		public bool ShouldBeHiddenBecauseIsMainShutter => HideIfMainShutter && ((dynamic)DataContext).IsMainShutter;
	}
}
