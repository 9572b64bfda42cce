/*
 * Shows a splash window that closes itself 3.5 seconds after loading, using a dispatcher timer on
 * the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace DallaTix.Launcher;

public partial class SplashWindow : Window
{
    private readonly DispatcherTimer closeTimer = new() { Interval = TimeSpan.FromSeconds(3.5) };

    public SplashWindow()
    {
        InitializeComponent();
        closeTimer.Tick += (_, _) => Close();
        // The countdown starts on Loaded, not in the constructor, so the delay is counted from
        // when the window appears.
        Loaded += (_, _) => closeTimer.Start();
        Closed += (_, _) => closeTimer.Stop();
    }
}
