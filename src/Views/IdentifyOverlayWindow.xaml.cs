using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using MidaLix.Models;

namespace MidaLix.Views
{
    /// <summary>
    /// Covers one display for a few seconds with its label, port and resolution, so the operator
    /// can tell which physical screen a card stands for. A click closes it early.
    /// </summary>
    public partial class IdentifyOverlayWindow : Window
    {
        private const uint SWP_SHOWWINDOW = 0x0040;
        private readonly DispatcherTimer _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };

        public IdentifyOverlayWindow(DetectedDisplay display)
        {
            InitializeComponent();
            LabelText.Text = display.DisplayLabel;
            DetailText.Text = display.PortLabel + "  ·  " + display.ResolutionLabel;
            WindowStartupLocation = WindowStartupLocation.Manual;

            // Placed in physical pixels over the display's bounds, as PlayerWindow places itself.
            SourceInitialized += (_, _) => PlayerWindow.SetWindowPos(new WindowInteropHelper(this).Handle, IntPtr.Zero,
                display.LeftPx, display.TopPx, display.WidthPx, display.HeightPx, SWP_SHOWWINDOW);
            MouseDown += (_, _) => Close();
            _closeTimer.Tick += (_, _) => Close();
            Loaded += (_, _) => _closeTimer.Start();
            Closed += (_, _) => _closeTimer.Stop();
        }
    }
}
