/*
 * Runs an import window while the application's own windows are hidden, then routes the chosen
 * object to the right handler. HideApp records every visible window in HiddenWindows and ShowApp
 * restores and clears that list, so the two must pair up around each import. The callbacks
 * dispatch on the object's runtime type to upload configurations, add devices or interactions, or
 * upload pictures, logging and showing any exception.
 */
using Garlic.Views;
using Mint.OpticalSystem;
using Mint.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Utils;

namespace Garlic;

public partial class EditorViewModel
{
  /// <summary>
  /// Filled by HideApp and emptied by ShowApp; it holds only windows that were visible when hiding
  /// began.
  /// </summary>
  private readonly List<Window> HiddenWindows = new List<Window>();

  public async Task ImportAnythingOpticalOrSeparation(Action<object> callback, BasicImportAnythingView importView)
  {
    // The close callback is wrapped so the windows come back before the caller's callback runs.
    importView.ViewModel.CloseAppCallback = x =>
    {
      ShowApp(PreventMultipleWindows: false);
      callback(x);
    };

    try
    { //This requires Server shutdown for actual import afterwards
      // Windows are hidden before ShowDialog, which blocks until the import window closes.
      HideApp();
      _ = importView.ShowDialog();
    }
    catch (Exception ex)
    {
      if (Debugger.IsAttached) Debugger.Break();
      // On failure the hidden windows are restored first so the application is not left invisible,
      // then the error is logged and shown.
      ShowApp(PreventMultipleWindows: false);
      await LogAndShowExceptionAsync(ex);
    }
  }

  /// <summary>
  /// Hides the program's windows while an import window is open.
  /// </summary>
  private void HideApp()
  {
    foreach (Window window in Application.Current.Windows)
    {
      if (window.IsVisible)
      {
        HiddenWindows.Add(window);
        window.Hide();
      }
    }
  }

  /// <summary>
  /// Shows the windows HideApp hid again; with PreventMultipleWindows only the main window.
  /// </summary>
  private void ShowApp(bool PreventMultipleWindows)
  {
    // With PreventMultipleWindows false every recorded window is shown; with true only the main
    // window is, and Clear still drops the rest from the list.
    foreach (Window window in HiddenWindows.Where(d => !PreventMultipleWindows || d == Application.Current.MainWindow))
    {
      window.Show();
    }
    HiddenWindows.Clear();
    Application.Current.MainWindow?.Activate();
  }

  private async Task LogAndShowExceptionAsync(Exception ex)
  {
    exceptionLogger.logException(ex);
    await ShowDialogProvider.ShowErrorAsync(ex.Message);
  }

  /// <summary>
  /// Takes what the user chose in the import window: a whole configuration is added to the
  /// device's configurations (under a new GUID when the device already has its GUID), a device
  /// or an interaction goes into the current configuration, and pictures are uploaded. Null (the
  /// window closed without a choice) does nothing.
  /// </summary>
  private async void ImportAnythingOpticalCallBack(object x)
  {
    try
    {
      switch (x)
      {
        case OpticalDevicesConfiguration configuration:
          // An imported configuration whose GUID matches an available one gets a fresh GUID, so it
          // no longer matches any existing configuration when uploaded.
          if (AvailableOpticalConfigurations.Any(d => d.GUID == configuration.GUID))
          {
            configuration.GUID = Guid.NewGuid().ToString();
          }
          await UploadOpticalDeviceConfiguration(configuration);
          break;
        case OpticalDevice device:
          await OpticalConfManipulator.AddOpticalDeviceAsnync(device);
          break;
        case Interaction interaction:
          OpticalConfiguration.AddInteraction(interaction);
          break;
        case ImportAnythingFromZipFileViewModel.ImportPicturesHolder pictures:
          await UploadImagesAsync(pictures);
          break;
      }
    }
    catch (Exception ex)
    {
      await LogAndShowExceptionAsync(ex);
    }
  }

  /// <summary>
  /// Same dispatch as the optical callback without the interaction case; unmatched objects, null
  /// included, fall through the switch.
  /// </summary>
  private async void ImportAnythingSeparationCallBack(object x)
  {
    try
    {
      switch (x)
      {
        case SeparationDevicesConfiguration configuration:
          if (AvailableSeparationConfigurations.Any(d => d.GUID == configuration.GUID))
          {
            configuration.GUID = Guid.NewGuid().ToString();
          }
          await UploadSeparationDeviceConfiguration(configuration);
          break;
        case SeparationDevice device:
          await SeparationConfManipulator.AddSeparationDeviceAsnync(device);
          break;
        case ImportAnythingFromZipFileViewModel.ImportPicturesHolder pictures:
          await UploadImagesAsync(pictures);
          break;
      }
    }
    catch (Exception ex)
    {
      await LogAndShowExceptionAsync(ex);
    }
  }

  /// <summary>
  /// Each picture keeps its file name on the device.
  /// </summary>
  private async Task UploadImagesAsync(ImportAnythingFromZipFileViewModel.ImportPicturesHolder pictures)
  {
    foreach (Tuple<string, byte[]> image in pictures.Images)
    {
      // The upload returns a temporary name, and the rename then gives the image its file name
      // from Item1.
      string temporaryName = ServicesProvider.SeparationConfigurationService.UploadImage(new MemoryStream(image.Item2));
      ServicesProvider.SeparationConfigurationService.RenameImage(new OldNameNewName { OldName = temporaryName, NewName = image.Item1 });
    }
    // The image list is reloaded once after all uploads, not per image.
    ReloadAvailableImagesNonUserInitiated();
    await ShowDialogProvider.ShowInformationAsync("Images uploaded", $"{pictures.Images.Count} images were uploaded to the device.");
  }
}
