/*
 * Code-behind for a WPF view that edits one separation messenger held in DataContext, exposed as
 * ActualDataContext. Commands wired by PostSharpCommandBinder work on the messenger's points
 * (paste from the clipboard, copy the selected ones, select all) or on device images through
 * EditorViewModel's services, then reload the image list. EditorViewModel is a dependency property
 * that also raises PropertyChanged, and DataContext changes are announced again as
 * ActualDataContext. Other handlers show a placeholder for image combo boxes, expand a doubled "w"
 * in a text box, and add device and messenger identifiers to telemetry events.
 */
using ApplicationInsightsWeaver;
using Microsoft.ApplicationInsights.DataContracts;
using Mint.OpticalSystem;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Utils;
using Key = System.Windows.Input.Key;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for SeparationMessengerView.xaml
    /// </summary>
    public partial class SeparationMessengerView : INotifyPropertyChanged
    {
        public SeparationMessengerView()
        {
            InitializeComponent();
            // The context menu and the grid column are not part of the visual tree. Sharing the
            // view's name scope lets ElementName bindings inside them resolve against this view.
            NameScope.SetNameScope(DataGridContextMenu, NameScope.GetNameScope((this))); // to be able to bind in that DataMenu
            NameScope.SetNameScope(ImagesColumn, NameScope.GetNameScope((this))); // to bind from Grid's DataTemplate to our viewModel
            PostSharpCommandBinder.BindCommands(this);
        }

        /// <summary>
        /// Gets instance of the 'actual' data context (as opposed to 'ViewModel')
        /// </summary>
        public SeparationMessenger ActualDataContext => this.DataContext as SeparationMessenger;

        public static readonly DependencyProperty EditorViewModelProperty = DependencyProperty.Register(
            "EditorViewModel", typeof (EditorViewModel), typeof (SeparationMessengerView), new PropertyMetadata(default(EditorViewModel)));

        public EditorViewModel EditorViewModel
        {
            get { return (EditorViewModel) GetValue(EditorViewModelProperty); }
            set
            {
                // Skipping an equal value avoids a redundant SetValue and a duplicate
                // PropertyChanged. Values set directly through the dependency property, as
                // bindings do, bypass this setter and raise no PropertyChanged.
                if (Equals(EditorViewModel, value))
                {
                    return;
                }
                SetValue(EditorViewModelProperty, value);
                NotifyPropertyChanged("EditorViewModel");
            }
        }

        [ModifyTelemetry]
        private void ModifyTelemetryData(EventTelemetry data)
        {
            // Each null-conditional chain yields a null value when any link is missing, so an
            // event is still sent without that detail.
            data.Properties.Add("SN", this?.EditorViewModel?.SerialNumber);
            data.Properties.Add("Model", this?.EditorViewModel?.ServicesProvider?.DeviceModel);
            data.Properties.Add("SeparationDeviceIndex", ActualDataContext?.ParentSeparationDevice?.Index.ToString());
            data.Properties.Add("MessengerIndex", ActualDataContext?.Index.ToString());
        }

        #region viewModel
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region events
        private void HandleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // ActualDataContext is computed from DataContext, so bindings to it only refresh when
            // this name is raised.
            NotifyPropertyChanged("ActualDataContext");
        }
        #endregion

        #region commands
        #region paste points
        [PostSharpCommand]
        public ICommand PastePointsCommand { get; private set; }

        public void PastePoints() 
        {
            // Splitting on CRLF, CR or LF gives one string per line whatever the line endings, so
            // "a\r\nb" becomes "a" and "b". Lines for which FromTabulatedString returns null are
            // skipped, and the rest are appended in clipboard order.
            foreach (var pointString in Regex.Split(Clipboard.GetText(TextDataFormat.UnicodeText), "\r\n|\r|\n"))
            {
                var point = SeparationCurveMessagePoint.FromTabulatedString(pointString);
                if (point != null)
                {
                    ActualDataContext.Points.Add(point);
                }
            }
        }
        #endregion

        #region copy selected points
        [PostSharpCommand]
        public ICommand CopySelectedPointsCommand { get; private set; }

        public void CopySelectedPoints()
        {
            var text = "";
            var sb = new StringBuilder();
            sb.Append(text);
            // Each selected point is written with ToString and ended with CRLF, one point per
            // line.
            foreach (var s in ActualDataContext.Points.Where(p => p.IsSelected))
            {
                sb.Append(s.ToString() + "\r\n");
            }

            text = sb.ToString();
            // When no point is selected the text stays empty, and the clipboard keeps its previous
            // content.
            if (text != "")
            {
                Clipboard.SetText(text);
            }
        }
        #endregion

        #region select all points
        [PostSharpCommand]
        public ICommand SelectAllPointsCommand { get; private set; }

        public void SelectAllPoints()
        {
            foreach (var s in ActualDataContext.Points)
            {
                s.IsSelected = true;
            }
        }
        #endregion

        #region delete image from device
        [PostSharpCommand]
        public ICommand DeleteImageFromDeviceCommand { get; private set; }

        public void DeleteImageFromDevice(object imageNameObj)
        {
            var imageName = imageNameObj as string;
            // A null, non-string or whitespace-only parameter returns before the service is called
            // or the list is reloaded.
            if (string.IsNullOrWhiteSpace(imageName))
            {
                // do nothing
                return;
            }

            // Any exception from DeleteImage is swallowed, so the image list is reloaded whether
            // or not the delete succeeded.
            try
            {
                EditorViewModel.ServicesProvider.SeparationConfigurationService.DeleteImage(imageName);
            }
            catch
            {
            }
            EditorViewModel.ReloadAvailableImagesNonUserInitiated();
        }
        #endregion

        #region upload new image to device
        [PostSharpCommand]
        public ICommand UploadNewImageToDeviceCommand { get; private set; }

        public async void UploadNewImageToDeviceAsync()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*jpeg;*.bmp",
                Multiselect = true,
                CheckPathExists = true
            };
            bool? result = dialog.ShowDialog();
            if (result == true && dialog.FileNames != null)
            {
                foreach (var path in dialog.FileNames)
                {
                    // An empty result from the check means the file passed, and only then is it
                    // uploaded.
                    var checkResult = CheckIfImageResolutionAndSizeIsOk(path);
                    if (!checkResult.Any())
                    {
                        // upload with Oldname=NewName
                        var tmpName = EditorViewModel.ServicesProvider.SeparationConfigurationService.UploadImage(new MemoryStream(File.ReadAllBytes(path)));
                        EditorViewModel.ServicesProvider.SeparationConfigurationService.RenameImage(new Mint.Services.OldNameNewName
                            {
                                OldName = tmpName,
                                NewName = Path.GetFileName(path)
                            });
                    }
                    else
                    {
                        // Failures are shown as one dialog per file, with the check descriptions
                        // joined by newlines. Awaiting it shows the dialogs one after another, and
                        // the loop then goes on to the next file.
                        await EditorViewModel.ShowDialogProvider.ShowErrorAsync(string.Join(System.Environment.NewLine, checkResult.Select(d => d.Description)));
                    }
                }
                // Reloads once, after all selected files are handled, and only when the dialog was
                // confirmed.
                EditorViewModel.ReloadAvailableImagesNonUserInitiated();

            }
        }

        private List<Mint.OpticalSystem.SanityCheckItem> CheckIfImageResolutionAndSizeIsOk(string path)
        {
            var check = new Mint.Configuration.SeparationConfigurationChecker();
            // The checker gets the file name and its directory as separate arguments, with a list
            // holding only this one file.
            return check.CheckImagesSize(new List<string>{Path.GetFileName(path)}, Path.GetDirectoryName(path));
        }
        #endregion

        #region help related
        [PostSharpCommand]
        public ICommand ShowHelpInteractionNamesHelpCommand { get; private set; }

        public void ShowHelpInteractionNamesHelp()
        {
            var helpView = new HelpView();
            helpView.AcivateAndShowSection(HelpView.HelpSections.InteractionStrings);
        }
        #endregion
        #endregion

        #region comboBox image select
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;
            AdaptComboBoxAndTextBlockForImage(combo);
        }

        private void ComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            var combo = sender as ComboBox;
            AdaptComboBoxAndTextBlockForImage(combo);
        }


        private void AdaptComboBoxAndTextBlockForImage(ComboBox combo)
        {
            // Expects the combo's visual parent to be a Grid whose first child is the placeholder
            // TextBlock. The placeholder shows only while SelectedIndex is -1, and Hidden keeps
            // its layout space.
            if (combo == null) throw new ArgumentNullException(nameof(combo), "combo is null.");
            ((VisualTreeHelper.GetParent(combo) as Grid)?.Children[0] as TextBlock)
                .Visibility = (combo.SelectedIndex == -1)
                ? Visibility.Visible
                : Visibility.Hidden;
        }
        #endregion


        private void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textEdit = sender as TextBox;
            // Only the W key is handled, with or without Shift.
            if (e.Key != Key.W) return;


            // PreviewKeyDown runs before the pressed character is inserted. Text ending in "w" or
            // "W" therefore means this press is the second W in a row.
            if (textEdit.Text.EndsWith("w") || textEdit.Text.EndsWith("W"))
            {
                var point = textEdit.DataContext as SeparationCurveMessagePoint;
                if (point == null) return;
                var toPaste = "WS" + point.Input.From.ToNiceString(4, false) + "-" + point.Input.To.ToNiceString(4, false);
                // The trailing w is replaced by "WS", the point's Input.From, "-" and Input.To,
                // with both values formatted by ToNiceString(4, false). For example, "Xw" becomes
                // "XWS" followed by those values.
                textEdit.Text = textEdit.Text.Substring(0, textEdit.Text.Length - 1) + toPaste;
                textEdit.CaretIndex = textEdit.Text.Length;
                // Marking the event handled keeps the pressed W out of the text after the
                // expansion.
                e.Handled = true;
            }
        }

    }
}
