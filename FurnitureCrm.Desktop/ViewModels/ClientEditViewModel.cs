/*
 * Backs the client card for both creating and editing a client; which one depends on whether an
 * existing client is passed in. In edit mode the fields are copied from that client and its orders
 * are fetched in the background. SaveAsync sends either an update for the original id or a create
 * request, both built from the same five fields. The view model closes nothing itself. It raises
 * Saved with the client the server returned, Cancelled, or OrderRequested with an order from the
 * list, and whoever holds it reacts.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.ViewModels;

public class ClientEditViewModel : ViewModelBase
{
    private readonly ApiService _apiService;
    private readonly Client? _originalClient;
    private string _name = "";
    private string _phone = "";
    private string? _email;
    private string? _address;
    private string? _notes;
    private string _errorMessage = "";
    private bool _isSaving;

    public ObservableCollection<Order> Orders { get; } = new();

    public ClientEditViewModel(ApiService apiService, Client? existingClient)
    {
        _apiService = apiService;
        _originalClient = existingClient;

        // Save is offered only while IsSaving is false, so one save request runs at a time.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsSaving);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(this, EventArgs.Empty));
        OpenOrderCommand = new RelayCommand<Order>(order => OrderRequested?.Invoke(this, order));

        // Заполняем поля, если редактируем существующего клиента
        if (existingClient != null)
        {
            Name = existingClient.Name;
            Phone = existingClient.Phone;
            Email = existingClient.Email;
            Address = existingClient.Address;
            Notes = existingClient.Notes;
            // Not awaited: the constructor returns at once and Orders fills when the request
            // completes. A failure lands in ErrorMessage instead of throwing.
            _ = LoadOrdersAsync(existingClient.Id);
        }
    }

    public bool IsEditMode => _originalClient != null;
    /// <summary>
    /// Uses the name the client had when the card was opened, so the title does not follow edits to
    /// Name.
    /// </summary>
    public string Title => IsEditMode ? $"Клиент: {_originalClient!.Name}" : "Новый клиент";

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string Phone
    {
        get => _phone;
        set => SetProperty(ref _phone, value);
    }

    public string? Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string? Address
    {
        get => _address;
        set => SetProperty(ref _address, value);
    }

    public string? Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public bool IsSaving
    {
        get => _isSaving;
        set => SetProperty(ref _isSaving, value);
    }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand OpenOrderCommand { get; }

    public event EventHandler<Client>? Saved;
    public event EventHandler? Cancelled;
    public event EventHandler<Order>? OrderRequested;

    private async Task LoadOrdersAsync(int clientId)
    {
        try
        {
            var orders = await _apiService.GetClientOrdersAsync(clientId);
            Orders.Clear();
            foreach (var order in orders)
                Orders.Add(order);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Не удалось загрузить заказы клиента: " + ex.Message;
        }
    }

    private async Task SaveAsync()
    {
        // Cleared first so that a message from an earlier attempt or from the order load does not
        // linger after a new try.
        ErrorMessage = "";

        // Only name and phone are required, and a value of only spaces counts as empty. Email,
        // address and notes may stay null.
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Phone))
        {
            ErrorMessage = "Укажите имя и телефон клиента";
            return;
        }

        try
        {
            IsSaving = true;

            Client? saved;
            if (IsEditMode)
            {
                saved = await _apiService.UpdateClientAsync(_originalClient!.Id, new ClientUpdate
                {
                    Name = Name,
                    Phone = Phone,
                    Email = Email,
                    Address = Address,
                    Notes = Notes,
                });
            }
            else
            {
                saved = await _apiService.CreateClientAsync(new ClientCreate
                {
                    Name = Name,
                    Phone = Phone,
                    Email = Email,
                    Address = Address,
                    Notes = Notes,
                });
            }

            // Saved fires only with a non-null result from the server. A null result raises no
            // event and sets no error.
            if (saved != null)
                Saved?.Invoke(this, saved);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Ошибка сохранения: {ex.Message}";
        }
        finally
        {
            // Reset in finally so that a failed request still turns IsSaving back off.
            IsSaving = false;
        }
    }
}
