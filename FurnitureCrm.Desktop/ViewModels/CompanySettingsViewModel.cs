/*
 * Loads the company details, currency, timezone, quote texts and logo from the API. It lets an
 * administrator edit and save them, upload or remove the logo, and open the server setup window.
 * The detail fields are plain auto-properties with no change notification of their own; Fill
 * copies a CompanyInfo into them and then announces that every property changed. Each editing
 * command checks CanEdit, which is fixed at construction, and all but ChangeServerCommand also
 * check the _isBusy flag that SetBusy sets around each request. Failures are reported in Status
 * with StatusIsError set, not in a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.Views;
using Microsoft.Win32;

namespace FurnitureCrm.Desktop.ViewModels;

/// <summary>
/// Вкладка «Компания и документы».
///
/// Редактирует реквизиты компании, которые подставляются в печатные документы
/// (расчёт, акт замера, акт сдачи). Менять их может только администратор —
/// остальные видят то же самое, но поля закрыты.
/// </summary>
public class CompanySettingsViewModel : ViewModelBase
{
    private readonly ApiService _api;
    private bool _hasLogo;
    private System.Windows.Media.Imaging.BitmapSource? _logo;
    private string _status = "";
    private bool _statusIsError;
    private bool _isBusy;

    public CompanySettingsViewModel(ApiService api, bool isAdmin)
    {
        _api = api;
        CanEdit = isAdmin;

        // Every command includes CanEdit in its predicate, so for a non-administrator they stay
        // disabled whatever the busy state. Removing also needs HasLogo, so that button is off
        // when there is nothing to delete.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanEdit && !_isBusy);
        ChooseLogoCommand = new RelayCommand(async _ => await ChooseLogoAsync(), _ => CanEdit && !_isBusy);
        RemoveLogoCommand = new RelayCommand(async _ => await RemoveLogoAsync(), _ => CanEdit && HasLogo && !_isBusy);
        ChangeServerCommand = new RelayCommand(_ => ChangeServer(), _ => CanEdit);

        _ = LoadAsync();
    }

    public bool CanEdit { get; }
    public string ReadOnlyHint => CanEdit ? "" : "Изменять настройки компании может только администратор.";

    // -- реквизиты ----------------------------------------------------------

    public string CompanyName { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string LegalName { get; set; } = "";
    public string Inn { get; set; } = "";
    public string Kpp { get; set; } = "";
    public string Ogrn { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Website { get; set; } = "";
    public string Timezone { get; set; } = "Europe/Moscow";
    public string CurrencySymbol { get; set; } = "₽";
    public string QuoteAgreement { get; set; } = "";
    public string QuoteTerms { get; set; } = "";

    /// <summary>
    /// Starts as a one-item list so the picker has a value before the server answers. Fill replaces
    /// it only with a non-empty list from the server.
    /// </summary>
    public List<string> Timezones { get; private set; } = new() { "Europe/Moscow" };

    // -- какой сервер сейчас используется (для справки) ----------------------

    public string ServerUrl => AppEnvironment.ApiBaseUrl;
    public ICommand ChangeServerCommand { get; }

    // -- логотип ------------------------------------------------------------

    public bool HasLogo
    {
        get => _hasLogo;
        // NoLogo is computed from the same field, so its change is raised here by hand whenever
        // HasLogo actually changes.
        private set { if (SetProperty(ref _hasLogo, value)) OnPropertyChanged(nameof(NoLogo)); }
    }

    public bool NoLogo => !_hasLogo;

    public System.Windows.Media.Imaging.BitmapSource? Logo
    {
        get => _logo;
        private set => SetProperty(ref _logo, value);
    }

    // -- состояние ----------------------------------------------------------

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

    public ICommand SaveCommand { get; }
    public ICommand ChooseLogoCommand { get; }
    public ICommand RemoveLogoCommand { get; }

    // ----------------------------------------------------------------------

    private async Task LoadAsync()
    {
        try
        {
            var info = await _api.GetCompanyAsync();
            // A null answer leaves the default values in place and sets no status.
            if (info == null) return;
            Fill(info);
            await LoadLogoAsync(info.HasLogo);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, isError: true);
        }
    }

    private void Fill(CompanyInfo c)
    {
        CompanyName = c.CompanyName; Tagline = c.Tagline; LegalName = c.LegalName;
        Inn = c.Inn; Kpp = c.Kpp; Ogrn = c.Ogrn; Address = c.Address;
        Phone = c.Phone; Email = c.Email; Website = c.Website; Timezone = c.Timezone;
        CurrencySymbol = c.CurrencySymbol; QuoteAgreement = c.QuoteAgreement; QuoteTerms = c.QuoteTerms;
        if (c.Timezones.Count > 0) Timezones = c.Timezones;
        // An empty property name tells WPF bindings that every property changed. This is needed
        // because the auto-properties above raise nothing when assigned.
        OnPropertyChanged(string.Empty);   // все привязки заново
    }

    private async Task LoadLogoAsync(bool hasLogo)
    {
        HasLogo = hasLogo;
        // The old image is cleared before any request, so the view shows no logo while fetching or
        // when none exists.
        Logo = null;
        if (!hasLogo) return;

        var bytes = await _api.GetCompanyLogoAsync();
        // If the server reports a logo but returns no bytes, the flag is corrected to false.
        if (bytes == null) { HasLogo = false; return; }

        var image = new System.Windows.Media.Imaging.BitmapImage();
        using (var stream = new MemoryStream(bytes))
        {
            image.BeginInit();
            // OnLoad decodes the whole image during EndInit, which is what lets the stream be
            // disposed right after the using block.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
        }
        // Freezing makes the bitmap read-only and usable from any thread.
        image.Freeze();
        Logo = image;
    }

    private async Task SaveAsync()
    {
        SetBusy(true);
        try
        {
            var saved = await _api.SaveCompanyAsync(new CompanyInfo
            {
                CompanyName = CompanyName, Tagline = Tagline, LegalName = LegalName,
                Inn = Inn, Kpp = Kpp, Ogrn = Ogrn, Address = Address,
                Phone = Phone, Email = Email, Website = Website, Timezone = Timezone,
                CurrencySymbol = CurrencySymbol, QuoteAgreement = QuoteAgreement, QuoteTerms = QuoteTerms,
            });
            if (saved != null)
            {
                // Refilled from the server's reply so the form shows the values as stored. The
                // brand name and tagline shown in the app are updated from the same reply.
                Fill(saved);
                Brand.Instance.Apply(saved.CompanyName, saved.Tagline);
            }
            SetStatus("Сохранено. Новые данные сразу используются в окнах и печатных документах.", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally { SetBusy(false); }
    }

    private async Task ChooseLogoAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Логотип компании",
            Filter = "Изображения (PNG, JPEG)|*.png;*.jpg;*.jpeg",
        };
        // Cancelling the file dialog ends here without setting busy or changing the status.
        if (dialog.ShowDialog() != true) return;

        SetBusy(true);
        try
        {
            var bytes = await File.ReadAllBytesAsync(dialog.FileName);
            var info = await _api.UploadCompanyLogoAsync(bytes);
            // The shown logo is reloaded from the server, not from the local file. A null reply
            // counts as no logo.
            await LoadLogoAsync(info?.HasLogo ?? false);
            SetStatus("Логотип загружен — он будет в шапке печатных документов.", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally { SetBusy(false); }
    }

    private async Task RemoveLogoAsync()
    {
        SetBusy(true);
        try
        {
            await _api.DeleteCompanyLogoAsync();
            await LoadLogoAsync(false);
            SetStatus("Логотип удалён.", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally { SetBusy(false); }
    }

    private void ChangeServer()
    {
        new ServerSetupWindow(AppEnvironment.ApiBaseUrl, isChange: true).ShowDialog();
    }

    private void SetStatus(string text, bool isError)
    {
        Status = text;
        StatusIsError = isError;
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        // _isBusy is a plain field, so WPF is asked here to re-query CanExecute; otherwise buttons
        // could keep their old enabled state until other input arrives.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }
}
