/*
 * Hosts the configuration editor and serves as the view model's dialog service through
 * IShowDialog, showing MahApps message and input dialogs over the host MetroWindow. Every dialog
 * is awaited by the caller, with show and hide animations turned off. The property editor button
 * hands a modal window from the view model to the hosting window before showing it.
 */
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Garlic
{
   /// <summary>
   /// Interaction logic for ConfigurationEditorView.xaml
   /// </summary>
   public partial class ConfigurationEditorView : UserControl, System.ComponentModel.INotifyPropertyChanged, IShowDialog
   {
      #region NotifyPropertyChangedBoilerplate
      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// CallerMemberName fills propertyName with the calling member's name, so a property setter
      /// can call this with no argument.
      /// </summary>
      protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
      {
         this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
      }
      #endregion

      /// <summary>
      /// A direct cast: a DataContext of any other type throws InvalidCastException, while a null
      /// DataContext yields null.
      /// </summary>
      public ConfigurationEditorViewModel ActualDataContext => (ConfigurationEditorViewModel)this.DataContext;

      public ConfigurationEditorView()
      {
         this.InitializeComponent();
      }

      /// <summary>
      /// The editor is made anew from the file as it is now, so edits that were not saved are
      /// dropped; Save writes what the editor was closed with.
      /// </summary>
      private void ShowPropertyEditor(object sender, RoutedEventArgs e)
      {
         var viewModel = ActualDataContext;
         // Covers both a DataContext not yet set and no configuration chosen; either way no editor
         // opens.
         if (viewModel?.SelectedConfig == null)
         {
            return;
         }
         // Assigning the property to itself runs its setter again with the current value, so this
         // line is not a no-op whenever that setter has side effects and should not be dropped as
         // redundant.
         viewModel.SelectedConfig = viewModel.SelectedConfig;
         // Setting Owner ties the modal window to the window hosting this control; ShowDialog then
         // blocks here until it is closed.
         viewModel.VisualPropertyEditor.Owner = Window.GetWindow(this);
         viewModel.VisualPropertyEditor.ShowDialog();
      }

      async Task<bool> IShowDialog.AskForConfirmationAsync(string title, string message)
      {
         // The "as" cast gives null if the host is not a MetroWindow. Only Yes maps to true, and
         // focus starts on No.
         return await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(Window.GetWindow(this) as MahApps.Metro.Controls.MetroWindow,
                                                              title,
                                                              message,
                                                              MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative,
                                                              new MetroDialogSettings() { AffirmativeButtonText = "Yes", NegativeButtonText = "No", AnimateHide = false, AnimateShow = false, DefaultButtonFocus = MahApps.Metro.Controls.Dialogs.MessageDialogResult.Negative }) == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative;
      }

      async Task IShowDialog.ShowInformationAsync(string title, string message)
      {
         await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(Window.GetWindow(this) as MahApps.Metro.Controls.MetroWindow,
                                                              title,
                                                              message,
                                                              MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative,
                                                              new MetroDialogSettings() {  AnimateHide = false, AnimateShow = false, DefaultButtonFocus = MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative });
      }

      async Task IShowDialog.ShowErrorAsync(string message)
      {
         await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(Window.GetWindow(this) as MahApps.Metro.Controls.MetroWindow,
                                                   "Error..",
                                                   message,
                                                   MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative,
                                                   new MetroDialogSettings() { AnimateHide = false, AnimateShow = false, DefaultButtonFocus = MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative });
      }

      /// <summary>
      /// The entered text is returned, with the box prefilled with defaultText.
      /// </summary>
      async Task<string> IShowDialog.GetUserInputAsync(string title, string message, string defaultText)
      {
         return await MahApps.Metro.Controls.Dialogs.DialogManager.ShowInputAsync(Window.GetWindow(this) as MahApps.Metro.Controls.MetroWindow,
                                                            title,
                                                            message,
                                                            new MetroDialogSettings() { AffirmativeButtonText = "OK", DefaultText = defaultText, NegativeButtonText = "Cancel", AnimateHide = false, AnimateShow = false });
      }
   }
}
