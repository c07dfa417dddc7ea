using Garlic.Import;
using Garlic.OpticalGraphGenerating;
using Garlic.Views;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Garlic;

public partial class EditorViewModel
{
  public async Task ImportAnythingOpticalOrSeparation(Action<object> callback, BasicImportAnythingView importView)
  {
    importView.ViewModel.CloseAppCallback = x =>
    {
      ShowApp(PreventMultipleWindows: false);
      callback(x);
    };

    try
    { //This requires Server shutdown for actual import afterwards
      HideApp();
      _ = importView.ShowDialog();
    }
    catch (Exception ex)
    {
      Debugger.Break();
      ShowApp(PreventMultipleWindows: false);
      LogAndShowExceptionAsync(ex);
    }
  }
}
