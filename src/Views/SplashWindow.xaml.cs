using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuaneZa.Views;

/// <summary>
/// Startup splash. Plays the "Intro" storyboard, mirrors the loader bar's
/// width in the percent and status texts, and fades out once the intro
/// completes. A click or any key skips it at any time.
/// </summary>
public partial class SplashWindow : Window
{
    private static readonly string[] StepKeys = { "Splash.Step1", "Splash.Step2", "Splash.Step3" };
    /// <summary>
    /// Must equal the last key-frame width and MaxWidth of ProgressFill, or the percentage will
    /// never reach 100.
    /// </summary>
    private const double ProgressWidth = 380d;

    /// <summary>
    /// Starts at -1 so the first rendered frame always sets the status text.
    /// </summary>
    private int _stepIndex = -1;
    private bool _finishing;

    public SplashWindow()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var intro = (Storyboard)FindResource("Intro");
        intro.Completed += (_, _) => Finish();
        CompositionTarget.Rendering += OnRendering;
        intro.Begin(this, isControllable: true);
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // Derives progress from the animated bar width. For example, a width of 140 gives 37% and
        // step 1.
        double percent = Math.Clamp(ProgressFill.ActualWidth / ProgressWidth, 0d, 1d);
        PercentText.Text = $"{Math.Round(percent * 100):0}%";
        // Step boundaries are at 35% and 75% of the bar width.
        int step = percent < 0.35d ? 0 : percent < 0.75d ? 1 : 2;
        if (step != _stepIndex)
        {
            _stepIndex = step;
            StatusText.SetResourceReference(TextBlock.TextProperty, StepKeys[step]);
        }
    }

    private void Finish()
    {
        // The intro completing, a click and a key press can all call Finish, but only the first
        // call acts.
        if (_finishing) return;
        _finishing = true;
        // Detached before snapping the bar so a later frame cannot overwrite the "100%" text.
        CompositionTarget.Rendering -= OnRendering;

        // Release the key-frame value so the bar can snap to full width.
        ProgressFill.BeginAnimation(FrameworkElement.WidthProperty, null);
        ProgressFill.Width = ProgressWidth;
        PercentText.Text = "100%";
        StatusText.SetResourceReference(TextBlock.TextProperty, "Splash.Ready");

        // Holds the ready state for 260 ms, fades out over 320 ms, then closes the window.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(320))
        {
            BeginTime = TimeSpan.FromMilliseconds(260),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Finish();
    private void Window_KeyDown(object sender, KeyEventArgs e) => Finish();
}
