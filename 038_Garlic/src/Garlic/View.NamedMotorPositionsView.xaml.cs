/*
 * A WPF user control for editing a motor's list of named positions, held in the
 * NamedPositionsLocal collection of the MotorClientViewModel set as its DataContext. Each public
 * method is paired with an ICommand property marked for Utils.PostSharpCommandBinder, which the
 * constructor calls after InitializeComponent. The methods reorder, copy, paste, add, shift,
 * import and export entries in that shared collection. Edits are skipped while
 * NamedPositionsDataGrid is read-only; reordering, copying and export do not check this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using Microsoft.Win32;
using Mint.Abstractions;
using Newtonsoft.Json;
using PostSharp.Patterns.Xaml;
using System.IO;

namespace Garlic
{
    /// <summary>
    /// Interaction logic for NamedMotorPositionsView.xaml
    /// </summary>
    [DependencyObjectInstanceAspect]
    public partial class NamedMotorPositionsView : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));



        /// <summary>
        /// Yields null when the DataContext is not a MotorClientViewModel, and the methods below
        /// dereference it without a check.
        /// </summary>
        public MotorClientViewModel ActualDataContext
        {
            get
            {
                return this.DataContext as MotorClientViewModel;
            }
        }


        [Utils.PostSharpCommand]
        public ICommand MoveSavedPositionUpCommand { get; private set; }
        /// <summary>
        /// save the positions option, move selected position up in the list
        /// </summary>
        /// <param name="position"></param>
        public void MoveSavedPositionUp(object position)
        {
            if (!(position is NamedMotorPosition pos)) return;

            var index = ActualDataContext.NamedPositionsLocal.IndexOf(pos);

            // A result below 1 covers both an item not in the list (-1) and one already first (0);
            // for index 2, Move(2, 1) swaps it with its upper neighbour.
            if (index < 1) return;

            this.ActualDataContext.NamedPositionsLocal.Move(index, index - 1);
        }

        [Utils.PostSharpCommand]
        public ICommand MoveSavedPositionDownCommand { get; private set; }
        /// <summary>
        /// save the positions option, move selected position down in the list
        /// </summary>
        /// <param name="position"></param>
        public void MoveSavedPositionDown(object position)
        {
            if (!(position is NamedMotorPosition pos)) return;

            var index = ActualDataContext.NamedPositionsLocal.IndexOf(pos);

            // Stops for an unknown item and for the last one: with Count 3 and index 2, index + 1
            // equals 3.
            if (index < 0 || index + 1 == ActualDataContext.NamedPositionsLocal.Count) return;

            this.ActualDataContext.NamedPositionsLocal.Move(index, index + 1);
        }

        [Utils.PostSharpCommand]
        public ICommand CopySelectedPointsCommand { get; private set; }

        public void CopySelectedPoints()
        {
            var clipboard = "";

            StringBuilder builder = new StringBuilder();
            builder.Append(clipboard);

            // Each selected point becomes its ToString text followed by a newline, in list order.
            foreach (var point in ActualDataContext.NamedPositionsLocal.Where(p => p.IsSelected).ToArray())
            {
                builder.Append(point.ToString() + Environment.NewLine);
            }

            clipboard = builder.ToString();

            // When nothing is selected the built text stays empty and the clipboard keeps its old
            // content.
            if (clipboard != "")
            {
                Clipboard.SetText(clipboard);
            }
        }

        [Utils.PostSharpCommand(ExecuteMethod = nameof(PasteSelectedPoints))]
        public ICommand PastePointsCommand { get; private set; }




        public void PasteSelectedPoints()
        {
            if (NamedPositionsDataGrid.IsReadOnly) return;


            // "\r\n" comes first in the pattern so a Windows line break is taken as one separator
            // rather than two, which would add an empty line.
            var lines = Regex.Split(Clipboard.GetText(TextDataFormat.UnicodeText), "\r\n|\r|\n");

            foreach (var line in lines)
            {
                var pos = NamedMotorPosition.FromTabulatedString(line);

                // Lines that FromTabulatedString turns into null are skipped, so text that does
                // not parse adds nothing.
                if (pos != null)
                {
                    this.ActualDataContext.NamedPositionsLocal.Add(pos);
                }
            }
        }

        [Utils.PostSharpCommand]
        public ICommand AddNamedMotorPositionForCurrentPositionCommand { get; private set; }
        public void AddNamedMotorPositionForCurrentPosition()
        {
            if (NamedPositionsDataGrid.IsReadOnly) return;

            // The new entry takes the motor's current ActualPosition and the fixed name "New",
            // which the user can then edit in the grid.
            var newPos = new NamedMotorPosition()
            {
                Name = "New",
                Position = ActualDataContext.Motor.ActualPosition,
            };

            this.ActualDataContext.NamedPositionsLocal.Add(newPos);
        }

        [Utils.PostSharpCommand]
        public ICommand MoveAllPositionsByOffsetCommand { get; private set; }
        public void MoveAllPositionsByOffset()
        {
            if (NamedPositionsDataGrid.IsReadOnly) return;

            for (int i = 0; i < this.ActualDataContext.NamedPositionsLocal.Count; i++)
            {
                // The cast truncates toward zero, so an offset of 2.7 adds 2 and -2.7 adds -2 to
                // every position.
                this.ActualDataContext.NamedPositionsLocal[i].Position += (int)PositionsOffsetToSet;
            }
        }

        private double _positionsOffsetToSet = 0;
        public double PositionsOffsetToSet
        {
            get => _positionsOffsetToSet;
            set
            {
                // PropertyChanged is raised only when the value really changes.
                if (_positionsOffsetToSet == value) return;
                _positionsOffsetToSet = value;

                this.OnPropertyChanged(nameof(PositionsOffsetToSet));
            }
        }


        [Utils.PostSharpCommand]
        public ICommand AddNamedMotorPositionsFromFileCommand { get; private set; }
        public async void AddNamedMotorPositionsFromFileAsync()
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "NamedMotorPositions|*.namedMotorPositions",
                Multiselect = false,
                CheckPathExists = true,
            };

            if (openFileDialog.ShowDialog() != true) return;
            if (openFileDialog.FileName == null) return;

            string dirSetup = openFileDialog.FileName;
            if (!File.Exists(dirSetup)) return;

            // A null result ends the import with no changes to the list.
            var newMotorPositions = await GlobalStuff.DeserializeObjectShowUserErrorAsync<List<NamedMotorPosition>>(File.ReadAllText(dirSetup));

            if (newMotorPositions == null) return;

            foreach (var pos in newMotorPositions)
            {
                // An imported entry replaces every local entry of the same name and is appended at
                // the end: local [A, B] with file [B, C] gives [A, B from file, C]. If a name
                // repeats within the file, only its last entry remains.
                var uniques = this.ActualDataContext.NamedPositionsLocal.Where(x => x.Name == pos.Name).ToList();

                foreach (var item in uniques)
                {
                    this.ActualDataContext.NamedPositionsLocal.Remove(item);
                }

                this.ActualDataContext.NamedPositionsLocal.Add(pos);
            }
        }


        [Utils.PostSharpCommand]
        public ICommand ExportNamdPositionsToFileCommand { get; private set; }
        public async void ExportNamdPositionsToFileAsync()
        {
            // The whole collection is saved as indented JSON, not just the selected rows.
            var serialized = JsonConvert.SerializeObject(this.ActualDataContext.NamedPositionsLocal, Formatting.Indented);

            // The motor's Title plus the file extension is offered as the file name.
            await GlobalStuff.SaveSomethingToFileAsync("NamedMotorPositions|*.namedMotorPositions", this.ActualDataContext.Motor.Title + ".namedMotorPositions", serialized);
        }



        public NamedMotorPositionsView()
        {
            InitializeComponent();
            // A context menu is not part of the control's visual tree, so it gets this control's
            // name scope to let names inside it resolve.
            NameScope.SetNameScope(DataGridContextMenu, NameScope.GetNameScope(this));
            Utils.PostSharpCommandBinder.BindCommands(this);
        }
    }
}
