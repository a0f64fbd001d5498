using System;
using System.Net.Http;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Shapes;
using Jalvolor.Models;
using Jalvolor.Services;
using Jalvolor.ViewModels;

namespace Jalvolor
{
    [XamlCompilation(XamlCompilationOptions.Skip)]
    public partial class TunnelListPage : ContentPage
    {
        private static TunnelListPage? _current;
        private readonly TunnelListViewModel _viewModel;
        private bool _isLocked;
        private const double WideLayoutBreakpoint = 900;
        private const double SidePanelWidth = 380;
        private const double MaxContentWidth = 1360;
        private bool? _isWideLayout;

        public TunnelListPage()
        {
            InitializeComponent();
            _viewModel = (TunnelListViewModel)BindingContext;
            _viewModel.LoggedOut += OnLoggedOut;
            SizeChanged += (_, _) => ApplyResponsiveLayout(Width);
            UpdateThemeGlyph();
        }

        private void OnThemeToggleTapped(object? sender, TappedEventArgs e)
        {
            ThemeService.Toggle();
        }

        /// <summary>Runtime resource lookups refresh automatically; this updates the sun/moon glyph and re-colors dynamic brushes.</summary>
        private void OnThemeChanged()
        {
            UpdateThemeGlyph();
            _viewModel.RefreshAsync();
        }

        private void UpdateThemeGlyph()
        {
            SunIcon.IsVisible = ThemeService.IsDark;
            MoonIcon.IsVisible = !ThemeService.IsDark;
            SemanticProperties.SetDescription(ThemeToggleButton,
                ThemeService.IsDark ? "Switch to light theme" : "Switch to dark theme");
        }

        private void OnSearchCompleted(object? sender, EventArgs e)
        {
            SearchEntry.Unfocus();
        }

        /// <summary>Two-column dashboard on wide screens (tablets / desktop); single column with stacked header on phones.</summary>
        private void ApplyResponsiveLayout(double pageWidth)
        {
            if (pageWidth <= 0) return;

            ContentGrid.WidthRequest = Math.Min(pageWidth, MaxContentWidth);

            var wide = pageWidth >= WideLayoutBreakpoint;
            if (_isWideLayout == wide)
                return;
            _isWideLayout = wide;

            ContentGrid.ColumnDefinitions.Clear();
            if (wide)
            {
                ContentGrid.ColumnDefinitions.Add(new ColumnDefinition(SidePanelWidth));
                ContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                MoveTo(SideStack, HeaderPanel, SidePanel);
                Grid.SetColumn(TunnelCollection, 1);
                SideScroll.IsVisible = true;
            }
            else
            {
                ContentGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                SideScroll.IsVisible = false;
                Grid.SetColumn(TunnelCollection, 0);
                MoveTo(HeaderStack, HeaderPanel, SidePanel);
            }
        }

        private static void MoveTo(Layout target, params View[] views)
        {
            var index = 0;
            foreach (var view in views)
            {
                if (view.Parent != target)
                {
                    (view.Parent as Layout)?.Remove(view);
                    target.Insert(index, view);
                }
                index++;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            UpdateThemeGlyph();
            ThemeService.Changed += OnThemeChanged;
            _current = this;
            if (!_isLocked)
            {
                _viewModel.StartAutoRefresh();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ThemeService.Changed -= OnThemeChanged;
            if (_current == this)
            {
                _current = null;
            }
            _viewModel.StopAutoRefresh();
        }

        internal static void PauseIfActive()
        {
            _current?._viewModel.StopAutoRefresh();
        }

        internal static void ResumeIfActive()
        {
            if (_current != null && !_current._isLocked)
            {
                _current._viewModel.StartAutoRefresh();
            }
        }

        private async void OnLoggedOut()
        {
            await Shell.Current.GoToAsync("//LoginPage");
        }

        private void OnLockScreenTapped(object? sender, TappedEventArgs e)
        {
            _isLocked = true;
            _viewModel.StopAutoRefresh();
            LockOverlay.IsVisible = true;
            SafeAreaEdges = SafeAreaEdges.None;
            HideSystemStatusBar();
            InvalidateMeasure();
        }

        private void OnUnlockScreenTapped(object? sender, TappedEventArgs e)
        {
            UnlockScreen();
        }

        private void UnlockScreen()
        {
            _isLocked = false;
            LockOverlay.IsVisible = false;
            SafeAreaEdges = SafeAreaEdges.All;
            ShowSystemStatusBar();
            InvalidateMeasure();
            if (_current == this)
            {
                _viewModel.StartAutoRefresh();
            }
        }

        private static void HideSystemStatusBar()
        {
#if ANDROID
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            if (activity?.Window != null)
            {
                var window = activity.Window;
                var controller = AndroidX.Core.View.WindowCompat.GetInsetsController(window, window.DecorView);
                controller.Hide(AndroidX.Core.View.WindowInsetsCompat.Type.StatusBars());
                controller.SystemBarsBehavior = AndroidX.Core.View.WindowInsetsControllerCompat.BehaviorShowTransientBarsBySwipe;
            }
#elif IOS || MACCATALYST
            UIKit.UIApplication.SharedApplication.SetStatusBarHidden(true, UIKit.UIStatusBarAnimation.Fade);
#endif
        }

        private static void ShowSystemStatusBar()
        {
#if ANDROID
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            if (activity?.Window != null)
            {
                var window = activity.Window;
                var controller = AndroidX.Core.View.WindowCompat.GetInsetsController(window, window.DecorView);
                controller.Show(AndroidX.Core.View.WindowInsetsCompat.Type.StatusBars());
            }
#elif IOS || MACCATALYST
            UIKit.UIApplication.SharedApplication.SetStatusBarHidden(false, UIKit.UIStatusBarAnimation.Fade);
#endif
        }
    }
}
