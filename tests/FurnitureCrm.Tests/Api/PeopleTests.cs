/*
 * Tests clients, employees, finance, roles, departments, company data, the audit log, local
 * backups and update checks through ApiService against the shared server. Most tests make their
 * rows distinct with ServerFixture.Tag or with dates far from the other tests' data. The backup
 * test also writes settings through SettingsService into the temp config folder that
 * TestEnvironment sets up. The update test drops installer files into the fixture's UpdatesFolder,
 * where the server looks for updates.
 */
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using Xunit;

namespace FurnitureCrm.Tests.Api;

/// <summary>Clients, employees, finance, audit and the settings window (company, departments, roles, backups, updates).</summary>
[Collection("server")]
public class PeopleTests(ServerFixture server)
{
    [Fact]
    public async Task Clients_are_created_searched_edited_and_show_their_orders()
    {
        // Signed in as the seeded manager, not admin, so a manager is shown to be able to create
        // and edit clients.
        var api = await server.LoginAsync("manager");
        var tag = ServerFixture.Tag();
        // The tag is in both name and phone, so GetClientsAsync(tag) finds only this client.
        var client = await api.CreateClientAsync(new ClientCreate { Name = "Анна " + tag, Phone = "+7 " + tag, Email = "anna@example.ru" });
        Assert.Equal(client!.Id, Assert.Single(await api.GetClientsAsync(tag)).Id);
        // ClientUpdate replaces the fields it is given; the phone is passed back unchanged
        // alongside the new name and address.
        var saved = await api.UpdateClientAsync(client.Id, new ClientUpdate { Name = "Анна Смирнова " + tag, Phone = client.Phone, Address = "Тверская, 1" });
        Assert.Equal(("Анна Смирнова " + tag, "Тверская, 1"), (saved!.Name, saved.Address));

        // The order carries only the client's name and phone, not the client id, yet
        // GetClientOrdersAsync still returns it under this client.
        var order = await api.CreateOrderAsync(new Order { ClientName = saved.Name, ClientPhone = saved.Phone, EstimatedAmount = 9000 });
        Assert.Equal(order!.Id, Assert.Single(await api.GetClientOrdersAsync(client.Id)).Id);
    }

    [Fact]
    public async Task Employees_in_every_list_form_and_switched_off_and_on()
    {
        var api = await server.LoginAsync();
        var tag = ServerFixture.Tag();
        var e = await api.CreateEmployeeAsync(new EmployeeCreate { Name = "Швея " + tag, Department = "sewing", Username = "sew" + tag, Password = "pw", Role = "master" });
        Assert.True(e!.IsActive);
        // The update resends all fields and switches the role from "master" to "universal".
        e = await api.UpdateEmployeeAsync(e.Id, new EmployeeUpdate { Name = e.Name, Department = "sewing", Phone = "+7 1", Username = e.Username, Role = "universal", IsActive = true });
        Assert.Equal("universal", e!.Role);

        await api.DeactivateEmployeeAsync(e.Id);
        // After deactivation the employee is missing from the list with false as the second
        // argument, but still present in the list with true, marked inactive.
        Assert.DoesNotContain(await api.GetEmployeesAsync("sewing", false), x => x.Id == e.Id);
        Assert.False((await api.GetEmployeesAsync("sewing", true)).Single(x => x.Id == e.Id).IsActive);
        Assert.DoesNotContain(await api.GetEmployeesAsync(isActive: true), x => x.Id == e.Id);
        // A fresh, unsigned ApiService is used: its LoginAsync returns null for a deactivated
        // account.
        Assert.Null(await new ApiService(server.Url).LoginAsync(e.Username, "pw"));
        await api.ActivateEmployeeAsync(e.Id);
        Assert.Contains(await api.GetEmployeesAsync(), x => x.Id == e.Id);
        // The fixture's LoginAsync asserts a non-null result, so this shows the reactivated
        // account can sign in again.
        await server.LoginAsync(e.Username, "pw");

        Assert.Contains(await api.GetEmployeesAsync(), x => x.Role == "admin");
        // The default list includes an admin-role account, and showSystem: false hides every
        // admin-role entry.
        Assert.DoesNotContain(await api.GetEmployeesAsync(null, showSystem: false), x => x.Role == "admin");
    }

    [Fact]
    public async Task Finance_entries_and_the_period_summary()
    {
        var api = await server.LoginAsync();
        // Entries dated in 2031 keep this test's period apart from other tests' finance data. The
        // window runs from March 1 to from.AddDays(30), which is March 31.
        var from = new DateTime(2031, 3, 1);
        var order = await ServerFixture.NewOrderAsync(api, "Финансы " + ServerFixture.Tag());
        var master = (await api.GetEmployeesAsync()).First(x => x.Username == "master");
        await api.CreateIncomeAsync(new Income { OrderId = order.Id, Amount = 7000, PaymentDate = "2031-03-05", PaymentType = "card" });
        // This April payment falls outside the March window, so it must not count in the summary.
        await api.CreateIncomeAsync(new Income { OrderId = order.Id, Amount = 1000, PaymentDate = "2031-04-01", PaymentType = "cash" });
        // The first category is taken as it comes; the test does not depend on which one it is.
        var category = (await api.GetExpenseCategoriesAsync())[0];
        await api.CreateExpenseAsync(new Expense { Amount = 1500, ExpenseDate = "2031-03-10", Category = category, Description = "Ткань", EmployeeId = master.Id });
        await api.CreateSalaryAsync(new Salary { EmployeeId = master.Id, Amount = 2500, PeriodStart = "2031-03-01", PeriodEnd = "2031-03-15" });

        var salary = Assert.Single(await api.GetSalariesAsync(from, from.AddDays(30)));
        Assert.Equal((master.Name, false), (salary.EmployeeName, salary.IsPaid));
        // The paid date is read back as a "yyyy-MM-dd" string.
        await api.MarkSalaryPaidAsync(salary.Id, new DateTime(2031, 3, 20));
        Assert.Equal("2031-03-20", Assert.Single(await api.GetSalariesAsync(from, from.AddDays(30))).PaymentDate);
        Assert.Equal(master.Name, Assert.Single(await api.GetExpensesAsync(from, from.AddDays(30))).EmployeeName);

        var summary = await api.GetFinanceSummaryAsync(from, from.AddDays(30));
        // Only March entries count: income 7000, expenses 1500, salaries 2500, so profit is 7000 -
        // 1500 - 2500 = 3000.
        Assert.Equal((7000m, 1500m, 2500m, 3000m), (summary!.TotalIncome, summary.TotalExpenses, summary.TotalSalaries, summary.Profit));

        var income = Assert.Single(await api.GetIncomeAsync(from, from.AddDays(30)));
        await api.DeleteIncomeAsync(income.Id);
        await api.DeleteExpenseAsync(Assert.Single(await api.GetExpensesAsync(from, from.AddDays(30))).Id);
        // After deleting the March income and expense both totals drop to zero; the salary stays
        // and is not checked here.
        Assert.Equal((0m, 0m), ((await api.GetFinanceSummaryAsync(from, from.AddDays(30)))!.TotalIncome, (await api.GetFinanceSummaryAsync(from, from.AddDays(30)))!.TotalExpenses));
    }

    [Fact]
    public async Task Roles_and_permissions()
    {
        var api = await server.LoginAsync();
        var tag = ServerFixture.Tag();
        // The role starts with no permissions and is not a worker role; the server assigns its
        // Code.
        var role = await api.CreateRoleAsync("Кладовщик " + tag, null, false, Array.Empty<string>());
        // The role is updated by Code, setting the description, the worker flag and two
        // permissions.
        await api.UpdateRoleAsync(role!.Code, role.Name, "Склад", true, new List<string> { "stock.view", "stock.edit" });
        var stored = (await api.GetRolesAsync()).Single(r => r.Code == role.Code);
        // Employees counts the accounts holding the role, which is still zero here.
        Assert.Equal(("Склад", true, 0), (stored.Description, stored.IsWorker, stored.Employees));
        await api.CreateEmployeeAsync(new EmployeeCreate { Name = "Кладовщик", Department = "management", Username = "store" + tag, Password = "pw", Role = role.Code });
        var keeper = await server.LoginAsync("store" + tag, "pw");
        // An employee of the role signs in and gets exactly its two permissions, in the order they
        // were given.
        Assert.Equal(new[] { "stock.view", "stock.edit" }, (await keeper.GetMyPermissionsAsync())!.Permissions);
        Assert.Equal(1, (await api.GetRolesAsync()).Single(r => r.Code == role.Code).Employees);

        var spare = await api.CreateRoleAsync("Временная " + tag, null, false, new[] { "orders.view" });
        // This role has no employees, and deleting it removes it from the list.
        await api.DeleteRoleAsync(spare!.Code);
        Assert.DoesNotContain(await api.GetRolesAsync(), r => r.Code == spare.Code);
    }

    [Fact]
    public async Task Departments_are_added_reordered_switched_off_and_deleted()
    {
        var api = await server.LoginAsync();
        var tag = ServerFixture.Tag();
        var d = await api.CreateDepartmentAsync("Столярный " + tag, "Столярка", "🪚");
        // The department is updated by Code to sort order 3 and switched off.
        await api.UpdateDepartmentAsync(d!.Code, d.Name, "Столярка", "🪚", 3, false);
        // The default list hides inactive departments; includeInactive: true shows them with their
        // stored fields.
        Assert.DoesNotContain(await api.GetDepartmentsAsync(), x => x.Code == d.Code);
        var all = await api.GetDepartmentsAsync(includeInactive: true);
        Assert.Equal((3, false), (all.Single(x => x.Code == d.Code).SortOrder, all.Single(x => x.Code == d.Code).IsActive));
        await api.DeleteDepartmentAsync(d.Code);
        Assert.DoesNotContain(await api.GetDepartmentsAsync(includeInactive: true), x => x.Code == d.Code);
    }

    [Fact]
    public async Task Company_info_and_logo()
    {
        var api = await server.LoginAsync();
        var info = await api.GetCompanyAsync();
        // The company record is shared by all tests; only these two fields are changed.
        info!.CompanyName = "Мастерская Уют";
        info.Inn = "7701234567";
        var saved = await api.SaveCompanyAsync(info);
        Assert.Equal(("Мастерская Уют", "7701234567"), (saved!.CompanyName, saved.Inn));
        // An unsigned ApiService reads the public company endpoint and sees the saved name.
        Assert.Equal("Мастерская Уют", (await new ApiService(server.Url).GetPublicCompanyAsync())!.CompanyName);

        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        Assert.True((await api.UploadCompanyLogoAsync(png))!.HasLogo);
        // The logo bytes come back exactly as uploaded; after deletion the logo is null and
        // HasLogo is false.
        Assert.Equal(png, await api.GetCompanyLogoAsync());
        await api.DeleteCompanyLogoAsync();
        Assert.Null(await api.GetCompanyLogoAsync());
        Assert.False((await api.GetCompanyAsync())!.HasLogo);
    }

    [Fact]
    public async Task Audit_log_is_filtered_by_date_and_employee()
    {
        // The order is created as the manager, so its "create" entry carries the manager's id.
        var api = await server.LoginAsync("manager");
        var order = await ServerFixture.NewOrderAsync(api, "Журнал " + ServerFixture.Tag());
        var admin = await server.LoginAsync();
        var manager = (await admin.GetEmployeesAsync(isActive: true)).Single(e => e.Username == "manager");
        // The audit log is filtered to today and to the manager; every returned entry must be
        // under that employee's name.
        var entries = await admin.GetAllAuditAsync(limit: 200, fromDate: DateTime.Today, toDate: DateTime.Today, employeeId: manager.Id);
        Assert.All(entries, e => Assert.Equal(manager.Name, e.EmployeeName));
        Assert.Contains(entries, e => e.Action == "create" && e.EntityType == "order" && e.EntityId == order.Id);
        // From tomorrow with no upper bound the log is empty, since no entry is dated in the
        // future.
        Assert.Empty(await admin.GetAllAuditAsync(limit: 200, fromDate: DateTime.Today.AddDays(1), toDate: null, employeeId: null));
    }

    [Fact]
    public async Task Backups_are_skipped_while_off_and_fill_a_newly_chosen_folder_at_once()
    {
        var api = await server.LoginAsync();
        var order = await ServerFixture.NewOrderAsync(api, "Копия " + ServerFixture.Tag());
        var service = new LocalBackupService(api);
        // Set writes the backup folder and the on/off flag into saved settings, and the next
        // RunAsync acts on them.
        void Set(string folder, bool enabled)
        {
            var settings = SettingsService.Load();
            (settings.Backup.Folder, settings.Backup.Enabled) = (folder, enabled);
            SettingsService.Save(settings, false);
        }
        var first = Directory.CreateTempSubdirectory("crm-backups-").FullName;
        var second = Directory.CreateTempSubdirectory("crm-backups-").FullName;

        Set(first, false);
        // While backups are off, a run is skipped.
        Assert.True((await service.RunAsync(false)).Skipped);
        Set(first, true);
        // Once enabled, a run writes exactly one file to the folder.
        Assert.False((await service.RunAsync(false)).Skipped);
        // The backup is JSON whose "Orders" array keeps server field names such as "client_name",
        // and it holds this test's order.
        using (var backup = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(Assert.Single(Directory.GetFiles(first)))))
            Assert.Contains(backup.RootElement.GetProperty("Orders").EnumerateArray(), o => o.GetProperty("client_name").GetString() == order.ClientName);
        // A run straight after a successful one into the same folder is skipped.
        Assert.True((await service.RunAsync(false)).Skipped);
        Set(second, true);
        // Switching to a newly chosen folder makes the next run go ahead at once, and Inspect
        // finds one backup there.
        Assert.False((await service.RunAsync(false)).Skipped);
        Assert.Equal(1, LocalBackupService.Inspect(second).Count);
        Directory.Delete(first, true);
        Directory.Delete(second, true);
    }

    [Fact]
    public async Task Update_is_found_and_downloaded()
    {
        // The server serves updates from this folder; the version is read from the installer's
        // file name, here 1.10.2, and the file holds 100000 bytes.
        File.WriteAllBytes(Path.Combine(server.UpdatesFolder, "FurnitureCrmSetup-1.10.2.exe"), Enumerable.Repeat((byte)7, 100_000).ToArray());
        // A text file with the installer's base name supplies the changelog.
        File.WriteAllText(Path.Combine(server.UpdatesFolder, "FurnitureCrmSetup-1.10.2.txt"), "Что нового: отчёты склада");
        // The running version is 1.5. Version compares numerically by component, so 1.10.2 is
        // newer because 10 > 5, whereas text order would put "1.10" before "1.5".
        var updates = new UpdateService(new ApiService(server.Url), new Version(1, 5));
        var info = await updates.CheckForUpdateAsync();
        Assert.Equal(("1.10.2", "Что нового: отчёты склада"), (info!.Version, info.Changelog));

        var path = await updates.DownloadUpdateAsync(info, new Progress<double>());
        // The downloaded file keeps all 100000 bytes; the test deletes it afterwards.
        Assert.Equal(100_000, new FileInfo(path).Length);
        File.Delete(path);
        // When the running version equals the offered one, no update is reported.
        Assert.Null(await new UpdateService(new ApiService(server.Url), new Version(1, 10, 2)).CheckForUpdateAsync());
    }
}
