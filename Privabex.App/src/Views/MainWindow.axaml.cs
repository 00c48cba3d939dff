using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.ComponentModel;
using Privabex.App.ViewModels;
using BravelyAccount.Offer;
using Avalonia.Platform;

namespace Privabex.App.Views;

/// <summary>
/// Shell window that sizes itself per screen (sign-in, paywall, main shell)
/// and swaps screens in place.
/// </summary>
public partial class MainWindow : Window
{
    private MainWindowViewModel? _observedViewModel;
    /// <summary>
    /// True once the main shell has been sized. Sign-in and paywall clear it.
    /// </summary>
    private bool _sizedForMain;

    /// <summary>Creates the shell window and wires screen-aware sizing on the
    /// view model's <see cref="MainWindowViewModel.Screen"/> property.</summary>
    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detach from the previous view model so its Screen changes no longer resize this window.
        if (_observedViewModel is not null)
            _observedViewModel.PropertyChanged -= OnViewModelPropertyChanged;

        _observedViewModel = DataContext as MainWindowViewModel;

        if (_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged += OnViewModelPropertyChanged;
            // Hop a frame so one-shot adjustments don't fight the initial
            // layout of the shell at launch.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ApplyWindowForScreen(_observedViewModel.Screen));
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainWindowViewModel.Screen))
        {
            return;
        }

        if (sender is not MainWindowViewModel vm)
        {
            return;
        }

        // Hop a dispatcher frame so one-shot window adjustments don't fight
        // resize/move events raised along the same tick.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(
            () => ApplyWindowForScreen(vm.Screen));
    }

    private void ApplyWindowForScreen(ShellScreen screen)
    {
        // User-held states stay untouched while maximized or in full-screen.
        if (WindowState == WindowState.Maximized || WindowState == WindowState.FullScreen)
        {
            return;
        }

        // Size against the current monitor's working area, converted to
        // logical units with that monitor's own scaling.
        Screen? screen2 = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen2 is null)
        {
            return;
        }

        // A zero or negative scale would give infinite or negative sizes below, so fall back to 1.
        double scale = screen2.Scaling <= 0 ? 1.0 : screen2.Scaling;
        PixelRect workingArea = screen2.WorkingArea;
        double workWidth = workingArea.Width / scale;
        double workHeight = workingArea.Height / scale;

        switch (screen)
        {
            case ShellScreen.SignIn:
            {
                OfferWindowSize size = BravelyOfferWindowSizer.Preferred(
                    workWidth, workHeight, OfferWindowStep.SignIn);
                MinWidth = 440;
                MinHeight = 480;
                ResizeAndCenter(size.Width, size.Height, screen2, scale);
                // Leaving Main clears the flag, so the next switch to Main sizes and centres
                // again.
                _sizedForMain = false;
                break;
            }

            case ShellScreen.Paywall:
            {
                OfferWindowSize size = BravelyOfferWindowSizer.Preferred(
                    workWidth, workHeight, OfferWindowStep.Offer);
                MinWidth = 640;
                MinHeight = 480;
                ResizeAndCenter(size.Width, size.Height, screen2, scale);
                _sizedForMain = false;
                break;
            }

            case ShellScreen.Main:
            {
                MinWidth = 860;
                MinHeight = 560;
                // Only the first transition onto the main shell sets a size:
                // after that the user's drag/maximize choices stay theirs even
                // if the screen toggles away and back.
                if (!_sizedForMain)
                {
                    // Capped at the working area so the default 1100×720 still fits small
                    // monitors.
                    ResizeAndCenter(
                        Math.Min(1100, workWidth),
                        Math.Min(720, workHeight),
                        screen2,
                        scale);
                    _sizedForMain = true;
                }
                break;
            }
        }
    }

    private void ResizeAndCenter(double width, double height, Screen screen, double scale)
    {
        Width = width;
        Height = height;

        PixelRect workingArea = screen.WorkingArea;
        // Width and Height are logical units, so multiply by the monitor scale before comparing
        // with pixel bounds.
        double windowWidthPixels = (width * scale);
        double windowHeightPixels = (height * scale);

        // Position and WorkingArea are in physical pixels. Example: a 1920 px wide area at scale
        // 1.5 and a 1100-wide window gives 1650 px, so X is the area's X plus 135. Math.Max pins a
        // window wider or taller than the area to its left or top edge instead of a negative
        // offset.
        int centeredX = workingArea.X + (int)Math.Max(0, (workingArea.Width - windowWidthPixels) / 2.0);
        int centeredY = workingArea.Y + (int)Math.Max(0, (workingArea.Height - windowHeightPixels) / 2.0);

        Position = new PixelPoint(centeredX, centeredY);
    }
}
