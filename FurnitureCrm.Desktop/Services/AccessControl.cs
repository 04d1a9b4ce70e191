/*
 * Holds the signed-in user's permission keys, role code and role directory as one shared instance
 * for WPF bindings. LoadAsync fetches permissions and roles from the API and hands them to Apply,
 * which swaps the state and tells bindings that every property changed. When the permissions call
 * fails or returns null, it falls back to built-in role presets.
 */
using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;

namespace FurnitureCrm.Desktop.Services;

/// <summary>
/// Текущие права входа: набор ключей с бэкенда и справочник ролей.
/// </summary>
public sealed class AccessControl : System.ComponentModel.INotifyPropertyChanged
{
    public static AccessControl Instance { get; } = new();
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private HashSet<string> _keys = new();
    private List<RoleInfo> _roles = LegacyRoles();   // fallback пока не подгрузили /roles
    private string _role = "";

    public IReadOnlyList<RoleInfo> Roles => _roles;
    /// <summary>Код своей роли — для RoleName без повторного API-запроса.</summary>
    public string CurrentRole => _role;

    /// <summary>
    /// The admin role bypasses the key set. Any other role needs the exact key, and before the
    /// first Apply the set is empty, so every check fails.
    /// </summary>
    public bool Can(string key) => _role == "admin" || _keys.Contains(key);

    /// <summary>«Исполнитель» по коду роли: признак IsWorker из справочника (мастер/универсал).</summary>
    public bool IsWorkerRole(string code) =>
        (_roles.FirstOrDefault(r => r.Code == code)?.IsWorker)
        ?? code is "master" or "universal";   // хардкод-фолбэк как в LegacyRoles()

    public string RoleName(string code) =>
        string.IsNullOrEmpty(code) ? "" : (_roles.FirstOrDefault(r => r.Code == code)?.Name ?? code);
    /// <summary>Коды из серверного справочника — для прав/корзины/календаря/сводки.</summary>
    public string[] RoleCodes(string? keep = null) =>
        _roles.Select(r => r.Code).ToArray();

    public bool CanViewOrders   => Can("orders.view");
    public bool CanEditOrders   => Can("orders.edit");
    public bool CanManageTasks  => Can("tasks.manage");
    public bool CanEditClients  => Can("clients.edit");
    public bool CanEditStock    => Can("stock.edit");
    public bool CanEditFinance  => Can("finance.edit");
    public bool CanManageFinance => Can("finance.manage");
    public bool CanManageEmployees => Can("employees.manage");

    public void Apply(string role, IEnumerable<string> keys,
        IEnumerable<RoleInfo>? roles)
    {
        _role = role;
        // Replaces the key set rather than merging into it, so keys from an earlier sign-in do not
        // survive; duplicate keys collapse into one.
        _keys = new HashSet<string>(keys);
        // A null roles argument means the directory could not be fetched, so the current directory
        // is kept.
        if (roles != null)
        {
            var list = roles.ToList();
            if (list.Count > 0) _roles = list;  // пустой ответ не затирает справочник
        }
        // An empty property name tells WPF bindings that every property may have changed, which
        // refreshes all Can* flags at once.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// Обновляет справочник ролей вместе с ролью и набором своих прав.
    /// </summary>
    public void ApplyRoles(IEnumerable<RoleInfo> roles, string role,
        IEnumerable<string> myKeys) => Apply(role, myKeys, roles);

    public async Task LoadAsync(ApiService api, string roleCode)
    {
        try
        {
            // A null response is turned into an exception so it takes the same legacy fallback
            // path as a failed request.
            var me = await api.GetMyPermissionsAsync()
                ?? throw new System.InvalidOperationException("пустой ответ");
            List<RoleInfo>? roles = null;
            // Roles are optional here: a failure leaves roles null, so Apply keeps the existing
            // directory while still using the fetched permissions.
            try { roles = await api.GetRolesAsync(); } catch { }
            Apply(roleCode, me.Permissions, roles);
        }
        catch
        {
            // старый бэкенд без /account/me/permissions — пресет прежних ролей
            Apply(roleCode, LegacyPermissions(roleCode), LegacyRoles());
        }
    }

    private static readonly string[] ManagerLegacy =
    {
        "orders.view","orders.edit","tasks.manage","tasks.execute","clients.view",
        "clients.edit","stock.view","stock.edit","stock.reports","finance.view",
        "finance.edit","analytics.view","print.use","employees.view","backup.view",
        "audit.view","chat.use","bot.use"
    };

    /// <summary>
    /// Managers get the full ManagerLegacy set, master and universal get only task execution, and
    /// any other code, admin included, gets no keys; admin still passes Can through its role check.
    /// </summary>
    private static IEnumerable<string> LegacyPermissions(string role) => role switch
    {
        "manager" => ManagerLegacy,
        // мастер / универсал: исполнение задач
        "master" or "universal" => new[] { "tasks.execute" },
        _ => Array.Empty<string>()
    };

    /// <summary>Fallback-справочник на случай сбоя /roles.</summary>
    private static List<RoleInfo> LegacyRoles() => new()
    {
        new RoleInfo { Code = "admin", Name = "Администратор", IsSystem = true },
        new RoleInfo { Code = "manager", Name = "Менеджер", IsSystem = true },
        new RoleInfo { Code = "master", Name = "Мастер", IsSystem = true, IsWorker = true },
        new RoleInfo { Code = "universal", Name = "Универсал", IsSystem = true, IsWorker = true }
    };
}
