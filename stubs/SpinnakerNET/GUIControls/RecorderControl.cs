// Stand-in for the SpinnakerNET camera SDK (a device; not served): the GUI's recorder, a plain WPF control with
// a file name and a start/stop button; while it records, appended frames go to the video file.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SpinnakerNET.Video;

namespace SpinnakerNET.GUI
{
    public class RecorderControl : UserControl
    {
        private readonly ManagedSpinVideo video = new ManagedSpinVideo();
        private readonly TextBox fileName = new TextBox
        {
            Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SpinnakerRecording.pgm")
        };
        private readonly Button startStop = new Button { Content = "Start Recording", Margin = new Thickness(0, 8, 0, 0) };

        public RecorderControl()
        {
            startStop.Click += StartStop_Click;
            Content = new StackPanel { Margin = new Thickness(8), Children = { new Label { Content = "Video file" }, fileName, startStop } };
        }

        public IManagedCamera CameraObject { get; set; }

        public bool RecordingInProgress { get; private set; }

        public void AppendImage(IManagedImage image)
        {
            if (RecordingInProgress)
                video.Append(image);
        }

        private void StartStop_Click(object sender, RoutedEventArgs e)
        {
            if (RecordingInProgress)
            {
                RecordingInProgress = false;
                video.Close();
            }
            else
            {
                try
                {
                    video.Open(fileName.Text);
                    RecordingInProgress = true;
                }
                catch (Exception x) when (x is IOException || x is UnauthorizedAccessException || x is ArgumentException)
                {
                    MessageBox.Show(x.Message, "Recording", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            fileName.IsEnabled = !RecordingInProgress;
            startStop.Content = RecordingInProgress ? "Stop Recording" : "Start Recording";
        }
    }
}
