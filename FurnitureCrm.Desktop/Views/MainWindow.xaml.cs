using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow(ApiService apiService, AuthResponse authResponse)
    {
        InitializeComponent();

        // This runs in the constructor, before the window is first shown, because
        // WindowStartupLocation only takes effect at that first show.
        ApplySavedWindowBounds();

        _viewModel = new MainWindowViewModel(apiService, authResponse);
        DataContext = _viewModel;

        // Справочники отделов и должностей грузим один раз на главном
        // окне — на нём же под каждого сотрудника считаются права.
        _ = LoadCatalogsAsync(apiService);

        Title = Brand.Instance.Name + " — " + authResponse.Username + " (" +
                AccessControl.Instance.RoleName(authResponse.Role) + ")" +
                AppEnvironment.TitleSuffix;

        _viewModel.NavigateRequested += OnNavigateRequested;
        Closing += OnClosing;
        // ViewModel-ы навигации держат подписки на ApiService — без этого при
        // выходе (Logout) все три остаются в памяти с прикреплёнными
        // обработчиками, и каждое очередное событие от сервера приходит ещё и
        // в них. Отписываем их независимо от того, как окно закрылось.
        Closed += (_, _) => _viewModel.Dispose();

        // The column widths are saved before settings open, so the settings page works with the
        // layout currently on screen.
        _viewModel.SettingsOpening += (_, _) =>
        {
            if (MainFrame.Content is OrdersView ordersView)
                ordersView.SaveColumnState();
        };

        // Стартовая страница — по роли (тот же отдел, что и
        // «Отдел по умолчанию» в настройках)
        if (_viewModel.StartsWithOrders)
            _viewModel.NavigateToOrdersCommand.Execute(null);
        else
            _viewModel.NavigateToTasksCommand.Execute(null);
    }

    /// <summary>
    /// The constructor does not await this, so the window opens before the department catalog has
    /// finished refreshing.
    /// </summary>
    private static async System.Threading.Tasks.Task LoadCatalogsAsync(ApiService apiService)
    {
        await DepartmentCatalog.Instance.RefreshAsync(apiService);
    }

    private void OnNavigateRequested(object? sender, UIElement page)
    {
        MainFrame.Navigate(page);

        // Сбрасываем историю навигации — кнопка "назад" нам не нужна
        while (MainFrame.CanGoBack)
        {
            MainFrame.RemoveBackEntry();
        }
    }

    private void ApplySavedWindowBounds()
    {
        var bounds = SettingsService.Load().MainWindow;
        // Sizes that are zero or negative are skipped, and the size from the XAML stays.
        if (bounds.Width > 0)
        {
            Width = bounds.Width;
        }
        if (bounds.Height > 0)
        {
            Height = bounds.Height;
        }
        // The position is restored only when both coordinates exist and part of the window would
        // still be visible, for example after a monitor has been removed.
        if (bounds.Left.HasValue && bounds.Top.HasValue &&
            IsPositionOnScreen(bounds.Left.Value, bounds.Top.Value))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = bounds.Left.Value;
            Top = bounds.Top.Value;
        }
    }

    private static bool IsPositionOnScreen(double left, double top)
    {
        // Достаточно, чтобы на экран попала хотя бы часть окна
        return left + 80 > SystemParameters.VirtualScreenLeft &&
               left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 80 &&
               top + 80 > SystemParameters.VirtualScreenTop &&
               top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 80;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Сохраняем оформление таблицы заказов (ширины колонок) до закрытия
        if (MainFrame.Content is OrdersView ordersView)
            ordersView.SaveColumnState();

        // This must come after SaveColumnState. SaveWindowBounds reloads the settings, so the
        // column layout just written is kept.
        SaveWindowBounds();
    }

    private void SaveWindowBounds()
    {
        double width, height, left, top;
        // A maximized or minimized window would store the wrong rectangle. RestoreBounds holds the
        // normal-state bounds instead.
        if (WindowState == WindowState.Normal)
        {
            width = ActualWidth;
            height = ActualHeight;
            left = Left;
            top = Top;
        }
        else if (!RestoreBounds.IsEmpty)
        {
            width = RestoreBounds.Width;
            height = RestoreBounds.Height;
            left = RestoreBounds.X;
            top = RestoreBounds.Y;
        }
        else
        {
            // No normal bounds are known, so the previously saved bounds are kept.
            return;
        }

        var settings = SettingsService.Load();
        settings.MainWindow.Width = width;
        settings.MainWindow.Height = height;
        settings.MainWindow.Left = left;
        settings.MainWindow.Top = top;
        SettingsService.Save(settings, true);
    }
}
