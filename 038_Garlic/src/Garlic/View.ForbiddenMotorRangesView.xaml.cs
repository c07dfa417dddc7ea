/*
 * Lets the user edit a motor's forbidden position ranges in a grid, with copy, paste, file import
 * and JSON export. The ranges live in the ForbiddenRangesLocal collection of the
 * MotorClientViewModel taken from DataContext. Each action is a public method behind an ICommand
 * property that PostSharpCommandBinder fills in when the view is built. Every handler adds to or
 * reads that same collection, so the DataContext must be a MotorClientViewModel before any command
 * runs.
 */
using Mint.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PostSharp.Patterns.Xaml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Utils;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for ForbiddenMotorRangesView.xaml
    /// </summary>
    [DependencyObjectInstance, PostSharp.Patterns.Xaml.DependencyObject]
    public partial class ForbiddenMotorRangesView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The "as" cast gives null when DataContext is unset or of another type, and each command
        /// would then fail on its first member access.
        /// </summary>
        public MotorClientViewModel ActualDataContext { get { return this.DataContext as MotorClientViewModel; } }

        public ForbiddenMotorRangesView()
        {
            this.InitializeComponent();
            // A ContextMenu sits outside the control's visual tree, so sharing this view's name
            // scope lets names used inside the menu resolve to elements of this view.
            NameScope.SetNameScope(DataGridContextMenu, NameScope.GetNameScope(this));
            // Creates a command for each [PostSharpCommand] property, each running its matching
            // method.
            PostSharpCommandBinder.BindCommands(this);
        }

        [PostSharpCommand] public ICommand CopySelectedPointsCommand { get; private set; }
        /// <summary>
        /// Each selected range becomes one line of its ToString text, ended by a newline.
        /// </summary>
        public void CopySelectedPoints()
        {
            string text = "";
            StringBuilder sb = new StringBuilder();
            sb.Append(text);
            foreach (var marker in ActualDataContext.ForbiddenRangesLocal.Where(p => p.IsSelected))
            {
                sb.Append(marker.ToString() + Environment.NewLine);
            }
            text = sb.ToString();
            // With nothing selected the text stays empty and the clipboard is left unchanged.
            if (text != "")
            {
                Clipboard.SetText(text);
            }
        }

        /// <summary>
        /// ExecuteMethod is named explicitly because the method name does not match the command
        /// name.
        /// </summary>
        [PostSharpCommand(ExecuteMethod = nameof(PasteSelectedPoints))] public ICommand PastePointsCommand { get; private set; }
        public void PasteSelectedPoints()
        {
            // A read-only grid blocks pasting, so the collection is only changed while editing is
            // allowed.
            if (this.ForbiddenPositionsDataGrid.IsReadOnly) { return; }
            // Splitting on any of the three line-ending styles gives one entry per pasted line.
            var splittedString = Regex.Split(Clipboard.GetText(TextDataFormat.UnicodeText), "\r\n|\r|\n");
            foreach (var s in splittedString)
            {
                var n = ForbiddenMotorPositionRange.FromTabulatedString(s);
                // Lines that FromTabulatedString cannot turn into a range come back as null and
                // are skipped.
                if (n != null)
                {
                    ActualDataContext.ForbiddenRangesLocal.Add(n);
                }
            }

        }

        [PostSharpCommand] public ICommand AddForbiddenRangesFromFileCommand { get; private set; }
        public async void AddForbiddenRangesFromFile()
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog() { Filter = "ForbiddenMotorRanges|*.forbiddenMotorRanges", Multiselect = false, CheckPathExists = true };
            var resultOpenFileDialog = openFileDialog.ShowDialog();
            if (resultOpenFileDialog != true) { return; }
            var fileName = openFileDialog.FileName;
            // Each early return leaves the collection untouched when the dialog is cancelled or
            // the file cannot be found.
            if (fileName == null) { return; }
            if (!File.Exists(fileName)) { return; }

            var text = File.ReadAllText(fileName);
            var workDone = await GlobalStuff.DeserializeObjectShowUserErrorAsync<List<ForbiddenMotorPositionRange>>(text);
            // A null result from the deserializer ends the import without adding anything.
            if (workDone == null) { return; }
            foreach (var range in workDone)
            {
                this.ActualDataContext.ForbiddenRangesLocal.Add(range);
            }
        }

        [PostSharpCommand] public ICommand ExportForbiddenRangesToFileCommand { get; private set; }
        public async void ExportForbiddenRangesToFile()
        {
            var json = JsonConvert.SerializeObject(ActualDataContext.ForbiddenRangesLocal, Newtonsoft.Json.Formatting.Indented);
            // The motor's title becomes the suggested file name, for example "X" gives
            // "X.forbiddenMotorRanges".
            await GlobalStuff.SaveSomethingToFileAsync("ForbiddenMotorRanges|*.forbiddenMotorRanges", ActualDataContext.Motor.Title + ".forbiddenMotorRanges", json);
        }

    }

}
