/*
 * Code-behind that passes the view's two button clicks to the bound stabilizer: one starts a
 * single optimization, the other stops optimizations.
 */
using System.Windows;
using System.Windows.Controls;
using BeamPositioning.Models;

namespace LightComposer.OutputBeamStabilization
{
    /// <summary>
    /// Shows one channel's beam stabilizer; its DataContext is the channel's IBeamStabilization.
    /// </summary>
    public partial class OutputBeamStabilizationSingleChannelView : UserControl
    {
        public OutputBeamStabilizationSingleChannelView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The as cast gives null when DataContext is unset or of another type, and both handlers
        /// then do nothing.
        /// </summary>
        private IBeamStabilization Stabilizer => DataContext as IBeamStabilization;

        private void CenterBeamButton_Click(object sender, RoutedEventArgs e)
        {
            Stabilizer?.StartOptimizeOnce();
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            Stabilizer?.StopOptimizations();
        }
    }
}
