/*
 * Drives the stock inventory screen by loading the list of acts and the categories from
 * ApiService, keeping one act selected and mirroring its lines into Rows. Each reply about a
 * single act goes through ApplyDetail, which swaps the list entry and refreshes the rows; that
 * covers detail loads, count edits, start, confirm and cancel. _suppressSelection is raised around
 * changes to Selected made by the code itself, so the setter does not start an extra detail load,
 * and it is reset in the error handlers too. _isBusy is set during start and confirm and turns off
 * the start, confirm and cancel commands until a finally block clears it and asks for a requery.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;

namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>
/// Инвентаризация стока: фиксированный снимок → посчитать по партиям →
/// подтвердить с корректировочными движениями → печатный акт. Подтверждает только admin.
/// </summary>
public class StockInventoryViewModel : ViewModelBase
{
    private readonly ApiService _apiService;
    private StockInventory? _selected;
    private bool _isBusy;
    /// <summary>
    /// While true, assigning Selected still stores the value and notifies the derived properties,
    /// but it skips LoadDetailAsync.
    /// </summary>
    private bool _suppressSelection;

    /// <summary>
    /// Sentinel with Id 0 that means no category filter. It is the first entry of Categories and
    /// the fallback when SelectedCategory is set to null, and StartAsync sends null in place of its
    /// Id.
    /// </summary>
    private static readonly StockCategory AllCategories = new() { Id = 0, Name = "Все категории" };
    private StockCategory _selectedCategory = AllCategories;
    private string _statusText = "";

    public ObservableCollection<StockInventory> Inventories { get; } = new();
    public ObservableCollection<InventoryLineRow> Rows { get; } = new();
    /// <summary>
    /// Starts with only the sentinel; LoadAsync adds the real categories while the count is still
    /// 1.
    /// </summary>
    public ObservableCollection<StockCategory> Categories { get; } = new() { AllCategories };

    public StockInventoryViewModel(ApiService apiService, bool isAdmin)
    {
        _apiService = apiService;
        IsAdmin = isAdmin;

        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        StartCommand = new RelayCommand(async _ => await StartAsync(), _ => !_isBusy);
        ConfirmCommand = new RelayCommand(async _ => await ConfirmAsync(), _ => CanConfirm);
        CancelCommand = new RelayCommand(async _ => await CancelInventoryAsync(), _ => Selected?.IsOpen == true && !_isBusy);
        PrintCommand = new RelayCommand(async _ => await PrintAsync(), _ => Selected is not null);

        // The task is discarded, and errors are caught inside LoadAsync and shown as a dialog.
        _ = LoadAsync();
    }

    public bool IsAdmin { get; }

    public StockCategory SelectedCategory
    {
        get => _selectedCategory;
        // Null falls back to the sentinel, so StartAsync can read SelectedCategory.Id without a
        // null check.
        set => SetProperty(ref _selectedCategory, value ?? AllCategories);
    }

    public StockInventory? Selected
    {
        get => _selected;
        set
        {
            // Nothing more happens unless the reference actually changed, so assigning the same
            // instance again does not reload the rows.
            if (!SetProperty(ref _selected, value)) return;
            RaiseSelectionState();
            if (!_suppressSelection)
                _ = LoadDetailAsync(value);
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>Есть выбранный акт.</summary>
    public bool HasSelection => Selected is not null;

    /// <summary>Есть активный акт — счётное поле, блок кнопок, отмена.</summary>
    public bool IsSelectedOpen => Selected?.IsOpen == true;

    /// <summary>Заголовок детального блока: «Акт №12 · Поролон».</summary>
    public string SelectionTitle => Selected is null ? "" : $"Акт {Selected.TitleText} · {Selected.ScopeText}";

    /// <summary>Строка-сводка учёта и фактической стоимости.</summary>
    public string SelectionSummary => Selected?.SummaryText ?? "";

    /// <summary>Подтвердить можно только admin и только открытый акт с посчитанными партиями.</summary>
    public bool CanConfirm => IsAdmin && Selected?.IsOpen == true && Selected.LinesCounted > 0 && !_isBusy;

    /// <summary>Напоминание в подвале блока, пока подтверждать нельзя.</summary>
    public string ConfirmHint =>
        Selected?.IsOpen != true ? "" :
        !IsAdmin ? "Подтверждает администратор: расхождения превратятся в корректировки остатков" :
        "";

    public ICommand RefreshCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand PrintCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            StatusText = "⏳ Загрузка...";
            // If the server returns no categories, the count stays 1 and the fetch is tried again
            // on the next refresh.
            if (Categories.Count == 1)
                foreach (var c in await _apiService.GetStockCategoriesAsync(false))
                    Categories.Add(c);

            var items = await _apiService.GetStockInventoriesAsync();
            // The selection after a refresh is, in order, the same act by id, then the first open
            // act, then the first act, then null. For example, if act 12 was selected and is no
            // longer in the list, the first open act is chosen.
            var keepId = Selected?.Id;
            // Suppressed so that rebuilding the list and reassigning Selected do not each trigger
            // a detail load; one explicit LoadDetailAsync follows.
            _suppressSelection = true;
            Inventories.Clear();
            foreach (var i in items)
                Inventories.Add(i);
            Selected = Inventories.FirstOrDefault(i => i.Id == keepId)
                       ?? Inventories.FirstOrDefault(i => i.IsOpen)
                       ?? Inventories.FirstOrDefault();
            _suppressSelection = false;
            await LoadDetailAsync(Selected);

            StatusText = Inventories.Count == 0
                ? "Инвентаризаций пока не было. Нажмите «Начать инвентаризацию»."
                : $"Актов: {Inventories.Count}";
        }
        catch (Exception ex)
        {
            // Resets the flag in case the exception was thrown between raising and lowering it
            // above.
            _suppressSelection = false;
            StatusText = "";
            await DialogService.ShowErrorAsync(DialogService.MainIdentifier, ex.Message, "Ошибка");
        }
    }

    /// <summary>
    /// Rows is cleared first so the lines of the previous act never appear under a new selection;
    /// this also makes ApplyDetail rebuild the rows. A reply is applied only if the same act is
    /// still selected when it arrives, otherwise it is dropped.
    /// </summary>
    private async Task LoadDetailAsync(StockInventory? summary)
    {
        Rows.Clear();
        if (summary is null) return;
        try
        {
            var detail = await _apiService.GetStockInventoryAsync(summary.Id);
            if (detail is not null && Selected?.Id == summary.Id)
                ApplyDetail(detail);
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync(DialogService.MainIdentifier, ex.Message, "Ошибка");
        }
    }

    /// <summary>
    /// Перезаливает строки из ответа сервера и обновляет строку списка. Если набор партий
    /// не менялся — обновляем строки на месте (видимые фактические поля перерисовываются
    /// из INotifyPropertyChanged, без скачка прокрутки).
    /// </summary>
    private void ApplyDetail(StockInventory detail)
    {
        // The fresh detail replaces the summary entry, and Selected is re-pointed to it under
        // suppression, so the list row and SelectionSummary show the server totals without another
        // fetch. If the act is not in Inventories, Selected is left as it is.
        var idx = Inventories.ToList().FindIndex(i => i.Id == detail.Id);
        if (idx >= 0)
        {
            _suppressSelection = true;
            Inventories[idx] = detail;
            Selected = detail;
            _suppressSelection = false;
        }

        var editable = detail.IsOpen;
        // Rows are kept in place only when the line ids match in count and order. For example, ids
        // [5,6,7] against lines [5,6,7] are refreshed one by one, while [5,6,7] against [5,7] are
        // rebuilt.
        if (Rows.Count == detail.Lines.Count && Rows.Select(r => r.LineId).SequenceEqual(detail.Lines.Select(l => l.Id)))
        {
            for (var i = 0; i < Rows.Count; i++)
            {
                Rows[i].CanEdit = editable;
                Rows[i].Refresh(detail.Lines[i]);
            }
        }
        else
        {
            Rows.Clear();
            foreach (var line in detail.Lines)
                Rows.Add(new InventoryLineRow(line, editable, OnCountEditedAsync));
        }
        // Called in every case because, when the act is missing from Inventories, Selected is not
        // reassigned and the derived properties would otherwise stay stale.
        RaiseSelectionState();
    }

    /// <summary>
    /// The computed selection properties have no backing fields, so they are notified together here
    /// after any change that affects them.
    /// </summary>
    private void RaiseSelectionState()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsSelectedOpen));
        OnPropertyChanged(nameof(SelectionTitle));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(ConfirmHint));
    }

    /// <summary>Автосохранение введённого факта: LostFocus/Enter в строке.</summary>
    private async Task OnCountEditedAsync(InventoryLineRow row, string previousText)
    {
        // Blank input sends a null count. Unparsable or negative input, such as "-2", restores
        // previousText and shows a message without calling the server.
        if (Selected is null || !Selected.IsOpen) return;

        decimal? counted = null;
        var raw = (row.CountedText ?? "").Trim();
        if (raw.Length > 0)
        {
            if (!InputParsing.TryParseDecimal(raw, out var value) || value < 0)
            {
                row.RevertCountedText(previousText);
                StatusText = "Фактическое количество — число, не меньше нуля";
                return;
            }
            counted = value;
        }

        try
        {
            // The server replies with the whole act, including recalculated totals, which
            // ApplyDetail then spreads over the rows.
            var updated = await _apiService.SetInventoryLineCountAsync(Selected.Id, row.LineId, counted);
            // Dropped if the user picked another act meanwhile, as in LoadDetailAsync.
            if (updated is not null && Selected?.Id == updated.Id)
            {
                ApplyDetail(updated);
                StatusText = "";
            }
        }
        catch (Exception ex)
        {
            // On failure the row goes back to the text it had before the edit.
            row.RevertCountedText(previousText);
            StatusText = ex.Message;
        }
    }

    /// <summary>Создаёт акт по выбранной категории (или по всем) и показывает его строки.</summary>
    private async Task StartAsync()
    {
        try
        {
            // The early return when detail is null still passes through finally, which clears the
            // flag and requeries the commands.
            _isBusy = true;
            var detail = await _apiService.StartStockInventoryAsync(
                SelectedCategory.Id == 0 ? null : SelectedCategory.Id);
            if (detail is null)
                return;

            // The list is reloaded to include the new act, and Selected points to it under
            // suppression. Rows is then cleared so that ApplyDetail always rebuilds it for the new
            // act.
            var items = await _apiService.GetStockInventoriesAsync();
            _suppressSelection = true;
            Inventories.Clear();
            foreach (var i in items)
                Inventories.Add(i);
            Selected = Inventories.FirstOrDefault(i => i.Id == detail.Id);
            _suppressSelection = false;

            Rows.Clear();
            ApplyDetail(detail);
            StatusText = $"Акт №{detail.Id} создан: партий для пересчёта — {detail.LinesTotal}. Введите фактическое количество.";
        }
        catch (Exception ex)
        {
            _suppressSelection = false;
            await DialogService.ShowErrorAsync(DialogService.MainIdentifier, ex.Message, "Инвентаризация");
        }
        finally
        {
            _isBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task ConfirmAsync()
    {
        if (Selected is null) return;
        // For example, with LinesTotal 10 and LinesCounted 7, the dialog warns that 3 lots will
        // keep their stock unchanged.
        var uncounted = Selected.LinesTotal - Selected.LinesCounted;
        var ask = $"Подтвердить акт №{Selected.Id}?\n\n{Selected.SummaryText}" +
                  (uncounted > 0 ? $"\n\nНепосчитанных партий: {uncounted} — их остатки не изменятся." : "") +
                  "\n\nОстатки посчитанных партий будут приведены к фактическим. Отменить это действие нельзя.";
        // A modal question shown before any server call; any answer other than Yes aborts.
        if (System.Windows.MessageBox.Show(WindowHelper.MainWindow, ask, "Инвентаризация",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            _isBusy = true;
            var detail = await _apiService.ConfirmStockInventoryAsync(Selected.Id);
            if (detail is not null)
            {
                ApplyDetail(detail);
                StatusText = $"Акт №{detail.Id} подтверждён. Остатки скорректированы.";
            }
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync(DialogService.MainIdentifier, ex.Message, "Инвентаризация");
            // After an error the act is reloaded so the rows match the server state.
            await LoadDetailAsync(Selected);
        }
        finally
        {
            _isBusy = false;
            // CanConfirm reads _isBusy, which does not notify on its own, so the selection state
            // is raised again once the flag is cleared.
            RaiseSelectionState();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task PrintAsync()
    {
        if (Selected is null) return;
        // PrintService returns error text or null, and null clears the status line.
        var error = await PrintService.OpenAsync(_apiService, $"inventory/{Selected.Id}", $"Инвентаризация-{Selected.Id}");
        StatusText = error ?? "";
    }

    private async Task CancelInventoryAsync()
    {
        if (Selected is null) return;
        if (System.Windows.MessageBox.Show(WindowHelper.MainWindow,
                $"Отменить акт №{Selected.Id}? Остатки не изменятся.",
                "Инвентаризация", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            var detail = await _apiService.CancelStockInventoryAsync(Selected.Id);
            if (detail is not null)
            {
                ApplyDetail(detail);
                StatusText = $"Акт №{detail.Id} отменён.";
            }
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync(DialogService.MainIdentifier, ex.Message, "Инвентаризация");
        }
        finally
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
