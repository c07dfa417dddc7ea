/*
 * Computes whether the control should be hidden: true only when HideIfMainShutter is set and the
 * bound DataContext reports IsMainShutter. It raises PropertyChanged for that computed property
 * whenever either input changes, so bindings re-read it.
 */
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
			// The computed property depends on DataContext, so a new context must trigger a change
			// notification.
			DataContextChanged += NamedShutterView_DataContextChanged;
		}

		private void NamedShutterView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			OnPropertyChanged(nameof(ShouldBeHiddenBecauseIsMainShutter));
		}

		private void UpdateHide()
		{
			OnPropertyChanged(nameof(ShouldBeHiddenBecauseIsMainShutter));
		}

		/// <summary>
		/// The callback re-raises the computed property's notification whenever this flag changes,
		/// default false.
		/// </summary>
		public static readonly DependencyProperty HideIfMainShutterProperty =
			DependencyProperty.Register(nameof(HideIfMainShutter), typeof(bool), typeof(NamedShutterView),
				new PropertyMetadata(false, (d, e) => ((NamedShutterView)d).UpdateHide()));

		public bool HideIfMainShutter
		{
			get { return (bool)GetValue(HideIfMainShutterProperty); }
			set { SetValue(HideIfMainShutterProperty, value); }
		}
		/// <summary>
		/// Short-circuiting means DataContext is read only when the flag is true. IsMainShutter is
		/// then resolved at runtime.
		/// </summary>
		public bool ShouldBeHiddenBecauseIsMainShutter => HideIfMainShutter && ((dynamic)DataContext).IsMainShutter;
	}
}
