/*
 * A WPF control that lets the user pick a motor from the AllMotorsViewModel in its DataContext, by
 * typing a search query or by keyboard. Setting SearchForMotorQuery rebuilds SearchMotorResults
 * from the upper-cased query. FocusThisMotor hands the chosen motor to the view model, then closes
 * ParentPopUp and forgets it, so the popup must be assigned again before the next pick can close
 * it. Key handlers pick a motor with Enter, Escape or Down, or activate a named position with
 * digit keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PostSharp.Patterns.Xaml;

using Utils;

namespace Garlic {
    [DependencyObjectInstanceAspect]
    [DependencyObjectAspect]
    public partial class RecentMotorsView : UserControl, INotifyPropertyChanged {
        private Popup parentPopUp;
        private string searchForMotorQuery = "";
        public event PropertyChangedEventHandler PropertyChanged;
        public RecentMotorsView() {
            InitializeComponent();
            PostSharpCommandBinder.BindCommands(this);
        }
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        [PostSharpCommand]
        public ICommand FocusThisMotorCommand { get; private set; }
        public Popup ParentPopUp {
            get { return parentPopUp; }
            set {
                if (Equals(parentPopUp, value)) return;
                parentPopUp = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// An argument that is not an IMotorClientViewModel is still passed on, as null.
        /// </summary>
        public void FocusThisMotor(object motor_) {
            var motor = motor_ as IMotorClientViewModel;
            (DataContext as AllMotorsViewModel).FocusThisMotor(motor);
            CloseParentPopUp();
        }
        private void CloseParentPopUp() {
            if (ParentPopUp != null) ParentPopUp.IsOpen = false;
            // Clearing the reference means later picks leave the popup alone until ParentPopUp is
            // set again.
            ParentPopUp = null;
        }
        /// <summary>
        /// Raises change notices for both query properties and HasSearchMotorResults, but does not
        /// rebuild the results; only the public setter does.
        /// </summary>
        private string _SearchForMotorQuery {
            get { return searchForMotorQuery; }
            set {
                if (string.Equals(searchForMotorQuery, value)) return;
                searchForMotorQuery = value;
                OnPropertyChanged(nameof(SearchForMotorQuery));
                OnPropertyChanged(nameof(HasSearchMotorResults));
                OnPropertyChanged();
            }
        }
        public string SearchForMotorQuery {
            get { return _SearchForMotorQuery; }
            set {
                if (string.Equals(SearchForMotorQuery, value)) return;
                _SearchForMotorQuery = value;
                // Titles are upper-cased too at the title match below, so matching ignores case.
                UpdateSearchResults(value.ToUpperInvariant());
                OnPropertyChanged(nameof(HasSearchMotorResults));
                OnPropertyChanged();
            }
        }
        void UpdateSearchResults(string value) {
            if (string.IsNullOrEmpty(value)) {
                SearchMotorResults.Clear();
                return;
            }
            SearchMotorResults.Clear();
            var AllMotors = (DataContext as AllMotorsViewModel).Motors;
            // A numeric query that equals an existing motor index is handled first. For example,
            // with query "3" and motor 3 present, the motor is focused at once if no motor has an
            // index from 30 to 39. Otherwise motor 3 alone is listed, so the user can keep typing
            // "31". If no motor has the index, the title search runs instead.
            if (int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var motorIndex)) {
                var focusThisMotor = AllMotors.FirstOrDefault(d => d.Motor.Index == motorIndex);
                if (focusThisMotor != null) {
                    if (AllMotors.Where(d => d.Motor.Index - motorIndex * 10 < 10 && d.Motor.Index - motorIndex * 10 >= 0).Count() == 0) {
                        FocusThisMotor(focusThisMotor);
                        return;
                    } else {
                        SearchMotorResults.Add(focusThisMotor);
                        return;
                    }
                }
            }
            // Each space-separated word is split further into letter and non-letter runs, so "AX2"
            // becomes "AX" and "2". Repeated spaces leave empty fragments, which every title
            // contains.
            var queries = value.Split(' ').Where(d => d != " ").SelectMany(d => SplitAlpha(d)).ToList();
            if (queries.Count == 0) {
                foreach (var m in AllMotors) {
                    SearchMotorResults.Add(m);
                }
                return;
            }
            // A motor matches when its title contains every fragment, in any order. For example,
            // "2 AX" matches "AXIS 2".
            foreach (var m in AllMotors.Where(d => queries.All(query => d.Motor.Title.ToUpperInvariant().Contains(query)))) {
                SearchMotorResults.Add(m);
            }
        }
        /// <summary>
        /// Starts a new piece wherever letter-ness changes between neighbouring characters, e.g.
        /// "M12B" gives "M", "12" and "B". Empty input gives one empty string.
        /// </summary>
        static public IEnumerable<string> SplitAlpha(string input) {
            List<StringBuilder> sb = new List<StringBuilder> { new StringBuilder() };
            for (int i = 0; i < input.Length; i++) {
                sb[sb.Count - 1].Append(input[i]);
                if (i + 1 < input.Length && (char.IsLetter(input[i]) != char.IsLetter(input[i + 1]))) {
                    sb.Add(new StringBuilder());
                }
            }
            return sb.Select(x => x.ToString());
        }
        public ObservableCollection<IMotorClientViewModel> SearchMotorResults { get; } = new ObservableCollection<IMotorClientViewModel>();
        /// <summary>
        /// True whenever the query is non-empty, even if nothing matched.
        /// </summary>
        public bool HasSearchMotorResults => !string.IsNullOrEmpty(SearchForMotorQuery);
        private void TextBox_PreviewKeyUp(object sender, KeyEventArgs e) {
            // Enter picks the first match. With an empty query it picks the first recently used
            // motor, which may be null. A non-empty query with no matches does nothing.
            if (e.Key == Key.Return || e.Key == Key.Return) {
                if (SearchMotorResults.Any()) {
                    FocusThisMotor(SearchMotorResults.First());
                    return;
                } else if (!HasSearchMotorResults) {
                    FocusThisMotor((DataContext as AllMotorsViewModel).RecentlyUsedMotors.FirstOrDefault());
                    return;
                }
            } else if (e.Key == Key.Down) {
                var itmsCntrl = HasSearchMotorResults ? SearchItemsControl : ItemsControl;
                // Down focuses the first search result, or the second recent item, since index 1
                // is taken for the recent list.
                var size = HasSearchMotorResults ? 0 : 1;
                if (itmsCntrl.Items.Count > size) {
                    // Focus goes to the grandchild of the item's ContentPresenter, so the item
                    // template must have at least two visual levels.
                    var frameworkElement = VisualTreeHelper.GetChild((itmsCntrl.ItemContainerGenerator.ContainerFromIndex(size) as ContentPresenter), 0) as FrameworkElement;
                    frameworkElement = VisualTreeHelper.GetChild(frameworkElement, 0) as FrameworkElement;
                    frameworkElement.Focus();
                    Keyboard.Focus(frameworkElement);
                }
            }
        }
        private void ThisUserControl_PreviewKeyUp(object sender, KeyEventArgs e) {
            // Escape is marked handled and returns focus to the last focused motor, which also
            // closes the popup; nothing else happens if there is none.
            if (e.Key == Key.Escape) {
                e.Handled = true;
                var prevMotor = (DataContext as AllMotorsViewModel).LastFocusedMotor;
                if (prevMotor != null) {
                    FocusThisMotor(prevMotor);
                }
            }
        }
        private void Button_PreviewKeyUp(object sender, KeyEventArgs e) {
            if ((sender as Button).DataContext is MotorClientViewModel m && m.ShowMotorAsTyped != MotorClientViewModel.NamedMotorPositionShowStyle.NONE) {
                // Keys 1 to 9 on either row map to positions 0 to 8.
                if ((e.Key >= Key.D1 && e.Key <= Key.D9) || (e.Key >= Key.NumPad1 && e.Key <= Key.NumPad9)) {
                    var index = e.Key - Key.D1;
                    // Numpad keys come after the digit-row keys in the Key enum, so their index is
                    // recomputed. For example, NumPad3 gives 2.
                    if (e.Key >= Key.NumPad1) index = e.Key - Key.NumPad1;
                    // Digits beyond the motor's number of named positions are ignored and left
                    // unhandled.
                    if (index < 0 || index >= m.Motor.NamedPositions.Count) return;
                    m.Motor.NamedPositions[index].IsActive = true;
                    e.Handled = true; ;
                }
            }
        }
    }
}
