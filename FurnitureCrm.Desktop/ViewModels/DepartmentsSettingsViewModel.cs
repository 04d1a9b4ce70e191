/*
 * Edits the list of departments. Rows are loaded from the API, then added, reordered, renamed,
 * switched on or off and deleted in a table, and finally saved together. Each row is a
 * DepartmentRow, and a row without Code exists only locally until SaveAsync creates it on the
 * server. SaveAsync validates the rows, sends them one request at a time, then reads the list back
 * to refill the table and update the shared DepartmentCatalog used by pickers and filters. All
 * editing commands need CanEdit and are off while _isBusy is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;

namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>Одна строка справочника в редакторе. Код неизменный — задан сервером при создании.</summary>
public class DepartmentRow : ViewModelBase
{
    private string _name = "";
    private string _shortName = "";
    private string _icon = ""; 
    private bool _isActive = true;

    /// <summary>null — цех ещё не сохранён (ожидает создания на сервере).</summary>
    public string? Code { get; set; }
    /// <summary>
    /// Code is the only mark of a saved row. SaveAsync assigns it after creation, and DeleteAsync
    /// uses its absence to skip the server.
    /// </summary>
    public bool IsNew => Code == null;

    /// <summary>
    /// Tasks and Employees are usage counts from the last server load. DeleteAsync refuses a row
    /// where either is above zero.
    /// </summary>
    public int Tasks { get; set; }
    public int Employees { get; set; }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    /// <summary>Необязательное сокращение — выводится вместо <see cref="Name"/> только на интерактивной доске.</summary>
    public string ShortName
    {
        get => _shortName;
        set => SetProperty(ref _shortName, value);
    }

    public string Icon
    {
        get => _icon;
        set => SetProperty(ref _icon, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    /// <summary>
    /// A new row has no counts from the server, so a marker is shown instead of them.
    /// </summary>
    public string Usage => IsNew ? "новый" : $"заданий: {Tasks}, сотрудников: {Employees}";
}

public class DepartmentsSettingsViewModel : ViewModelBase
{
    private readonly ApiService _api;
    private string _status = "";
    private bool _statusIsError;
    private bool _isBusy;

    public ObservableCollection<DepartmentRow> Rows { get; } = new();

    public DepartmentsSettingsViewModel(ApiService api, bool isAdmin)
    {
        _api = api;
        CanEdit = isAdmin;

        // New rows are appended at the end with IsActive true and no Code, and get a server code
        // only when saved.
        AddCommand = new RelayCommand(_ => Rows.Add(new DepartmentRow()), _ => CanEdit && !_isBusy);
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanEdit && !_isBusy);
        MoveUpCommand = new RelayCommand<DepartmentRow>(r => Move(r, -1), _ => CanEdit && !_isBusy);
        MoveDownCommand = new RelayCommand<DepartmentRow>(r => Move(r, +1), _ => CanEdit && !_isBusy);
        DeleteCommand = new RelayCommand<DepartmentRow>(async r => await DeleteAsync(r), _ => CanEdit && !_isBusy);

        _ = LoadAsync();
    }

    public bool CanEdit { get; }
    public string ReadOnlyHint => CanEdit ? "" : "Изменять список цехов может только администратор.";

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public bool StatusIsError
    {
        get => _statusIsError;
        private set => SetProperty(ref _statusIsError, value);
    }

    public ICommand AddCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand DeleteCommand { get; }

    // ----------------------------------------------------------------------

    private async Task LoadAsync()
    {
        try
        {
            Fill(await _api.GetDepartmentsAsync(includeInactive: true));
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось загрузить список цехов: {ex.Message}", isError: true);
        }
    }

    private void Fill(IEnumerable<Department> items)
    {
        Rows.Clear();
        // Rows appear by SortOrder, and Code breaks ties between equal sort orders.
        foreach (var d in items.OrderBy(x => x.SortOrder).ThenBy(x => x.Code))
        {
            // A short name equal to the full name is shown as empty, so the editor only shows a
            // real abbreviation. On save, Optional sends the empty value back as null.
            Rows.Add(new DepartmentRow
            {
                Code = d.Code,
                Name = d.Name,
                ShortName = d.ShortName == d.Name ? "" : d.ShortName,
                Icon = d.Icon ?? "",
                IsActive = d.IsActive,
                Tasks = d.Tasks,
                Employees = d.Employees,
            });
        }
    }

    private void Move(DepartmentRow? row, int delta)
    {
        if (row == null) return;
        var index = Rows.IndexOf(row);
        var target = index + delta;
        // IndexOf gives -1 for a row not in the list, and target is checked against both ends. For
        // example, moving the first of three rows up gives target -1, and nothing happens.
        if (index < 0 || target < 0 || target >= Rows.Count) return;
        Rows.Move(index, target);
    }

    private async Task SaveAsync()
    {
        // Строки без названия игнорируем — чтобы случайная пустая строка не
        // становилась обязательной ошибкой сохранения остальных цехов.
        var filled = Rows.Where(r => !string.IsNullOrWhiteSpace(r.Name)).ToList();
        // Blank rows are already filtered out here, so a table of only blank rows counts as empty.
        if (filled.Count == 0)
        {
            SetStatus("Нужен хотя бы один цех с названием.", isError: true);
            return;
        }
        // Работающий цех обязан остаться.
        if (filled.All(r => !r.IsActive))
        {
            SetStatus("Хотя бы один цех должен работать.", isError: true);
            return;
        }
        // Одинаковые названия запутывают список выбора и фильтры — сервер такое
        // принял бы, так что проверяем сразу, до запросов.
        var dup = filled.GroupBy(r => r.Name.Trim().ToLowerInvariant()).FirstOrDefault(g => g.Count() > 1);
        // Names are compared trimmed and lower-cased, so "Paint" and " paint " count as
        // duplicates.
        if (dup != null)
        {
            SetStatus($"Название «{dup.First().Name.Trim()}» повторяется — у каждого цеха своё название.", isError: true);
            return;
        }

        SetBusy(true);
        try
        {
            // Два прохода: сначала работающие цеха, потом остальные.
            // Порядок сортировки — тот, в котором строки стоят на экране.
            foreach (var pass in new[] { true, false })
            {
               // Each pass handles only rows whose IsActive matches it, so every active row is
               // sent before any inactive one.
               for (var i = 0; i < filled.Count; i++)
                {
                    var row = filled[i];
                    if (row.IsActive != pass) continue;

                    // A new row is created first to get its code, then goes through the same
                    // update as the rest, because the create call carries no sort order or active
                    // flag.
                    if (row.IsNew)
                    {
                        var created = await _api.CreateDepartmentAsync(
                            row.Name.Trim(), Optional(row.ShortName), Optional(row.Icon));
                        // A reply without a code is turned into an exception, so the catch below
                        // reports it and reloads the table.
                        row.Code = created?.Code ?? throw new Exception("Сервер не вернул код цеха");
                    }

                    // Sort order is i + 1 over filled, not Rows, so skipped blank rows leave no
                    // gaps. For example, rows A, blank, B get 1 and 2.
                    await _api.UpdateDepartmentAsync(
                        row.Code!, row.Name.Trim(), Optional(row.ShortName),
                        Optional(row.Icon), i + 1, row.IsActive);
                }
            }

            // Reading back after all updates gives the table the server's final state, including
            // codes and counts for rows created in this save.
            var fresh = await _api.GetDepartmentsAsync(includeInactive: true);
            Fill(fresh);

            // Общий справочник цехов для списков выбора и фильтров.
            DepartmentCatalog.Instance.Apply(fresh);
            SetStatus("Сохранено. Списки выбора и фильтры уже используют обновлённые цеха; открытые окна обновятся при повторном открытии.", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, isError: true);
            // Частичное сохранение: пересобираем таблицу с сервера, чтобы уже созданные цеха
            // обрели код и не создались повторно при следующей попытке.
            try { Fill(await _api.GetDepartmentsAsync(includeInactive: true)); } catch { }
        }
        finally { SetBusy(false); }
    }

    private async Task DeleteAsync(DepartmentRow? row)
    {
        if (row == null) return;

        // An unsaved row exists only in the table, so it is removed without a request or
        // confirmation.
        if (row.IsNew) { Rows.Remove(row); return; }

        // Цех с историей не удаляется — только становится нерабочим.
        if (row.Tasks > 0 || row.Employees > 0)
        {
            SetStatus(
                $"Цех «{row.Name}» используется (заданий: {row.Tasks}, сотрудников: {row.Employees}) — удалить нельзя. " +
                "Снимите галочку «Работает»: цех исчезнет из списков выбора, а история сохранится.",
                isError: true);
            return;
        }

        if (MessageBox.Show($"Удалить цех «{row.Name}»?",
                "Удаление цеха", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        SetBusy(true);
        try
        {
            // Code is set here, because new rows already returned above.
            await _api.DeleteDepartmentAsync(row.Code!);
            Rows.Remove(row);

            // The catalog is refreshed from a new server read, while the table is updated only
            // locally by removing the row.
            DepartmentCatalog.Instance.Apply(await _api.GetDepartmentsAsync(includeInactive: true));
            SetStatus("Цех удалён.", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, isError: true);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Blank input becomes null and other input is trimmed. For example, "  " gives null and " A "
    /// gives "A".
    /// </summary>
    private static string? Optional(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private void SetStatus(string text, bool isError)
    {
        Status = text;
        StatusIsError = isError;
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        // _isBusy is a plain field, so command availability is re-queried here by hand.
        CommandManager.InvalidateRequerySuggested();
    }
}
