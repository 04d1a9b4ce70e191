/*
 * Lists clients from the API, optionally filtered by a search string, and opens the client edit
 * window to create or edit a client. LoadAsync runs at construction, on RefreshCommand, on each
 * SearchText change and after an edit window closes with a positive result. A load token from
 * StartLoad keeps an older, slower response from overwriting a newer one. Creating a client
 * requires the "clients.edit" permission from AccessControl, but opening an existing client does
 * not. The current user's role is only passed on to the edit window.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.Views;

namespace FurnitureCrm.Desktop.ViewModels;

public class ClientsViewModel : ViewModelBase
{
    private readonly ApiService _apiService;
    private readonly string _currentUserRole;
    private ObservableCollection<Client> _clients = new();
    private string _searchText = "";
    private bool _isLoading;
    private string _statusText = "";

    public ClientsViewModel(ApiService apiService, string currentUserRole)
    {
        _apiService = apiService;
        _currentUserRole = currentUserRole;
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        // The permission check sits in CanExecute, so the command is disabled for users without it
        // instead of failing on click.
        CreateClientCommand = new RelayCommand(_ => CreateClient(), _ => AccessControl.Instance.Can("clients.edit"));
        EditClientCommand = new RelayCommand<Client>(client => EditClient(client));
        _ = LoadAsync();
    }

    public ObservableCollection<Client> Clients
    {
        get => _clients;
        set => SetProperty(ref _clients, value);
    }

    public string SearchText
    {
        get => _searchText;
        // Every keystroke in the search box starts a new load with no delay or cancellation.
        // Only the latest load fills the list.
        set { if (SetProperty(ref _searchText, value)) _ = LoadAsync(); }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand CreateClientCommand { get; }
    public ICommand EditClientCommand { get; }

    private async Task LoadAsync()
    {
        var load = StartLoad();
        try
        {
            IsLoading = true;
            StatusText = "⏳ Загрузка клиентов...";

            // A blank or whitespace-only search is sent as null, not as spaces.
            var search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText;

            var clients = await _apiService.GetClientsAsync(search);
            if (!IsLatestLoad(load)) return;
            Clients.Clear();
            foreach (var client in clients)
                Clients.Add(client);

            StatusText = $"✅ Загружено {Clients.Count} клиентов";
        }
        catch (Exception ex)
        {
            StatusText = "";
            await Services.DialogService.ShowErrorAsync(Services.DialogService.MainIdentifier,
                $"Ошибка загрузки клиентов:\n{ex.Message}", "Ошибка");
        }
        finally
        {
            // Only the latest load turns the indicator off. An earlier load that finishes late
            // therefore cannot hide it while a newer one is still running.
            if (IsLatestLoad(load)) IsLoading = false;
        }
    }

    private void CreateClient()
    {
        var window = new ClientEditWindow(_apiService, null, _currentUserRole)
        {
            Owner = Application.Current.Windows[0]
        };
        // ShowDialog blocks until the window closes. The list reloads only when it returns true,
        // not on cancel or close.
        if (window.ShowDialog() == true)
            _ = LoadAsync();
    }

    private void EditClient(Client? client)
    {
        if (client == null) return;

        var window = new ClientEditWindow(_apiService, client, _currentUserRole)
        {
            Owner = Application.Current.Windows[0]
        };
        if (window.ShowDialog() == true)
            _ = LoadAsync();
    }
}
