/*
 * Exercises the desktop helper services: period presets, CSV export, input parsing, role-based
 * access control and the department catalog. AccessControl and DepartmentCatalog are process-wide
 * singletons, so each test re-applies the state it checks instead of assuming a fresh instance.
 * The access tests also log in to the shared test server, which is why they sit in the server
 * collection and do not run in parallel with its other tests.
 */
using System.Text;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.ViewModels;
using FurnitureCrm.Tests.Api;
using Xunit;

namespace FurnitureCrm.Tests;

public class PeriodPresetsTests
{
    /// <summary>
    /// Presets return dates as yyyy-MM-dd strings, and this helper turns them back into DateTime
    /// values for comparison.
    /// </summary>
    private static DateTime D(string text) => DateTime.ParseExact(text, "yyyy-MM-dd", null);

    [Fact]
    public void RangesEndTodayAndStartAtThePeriod()
    {
        var today = DateTime.Today;
        var month = new DateTime(today.Year, today.Month, 1);
        // A current-period preset runs from the first day of the period up to and including today.
        Assert.Equal((month, today), Parse(PeriodPresets.Range("Этот месяц")));
        // The previous month ends on the day before the first of the current month.
        Assert.Equal((month.AddMonths(-1), month.AddDays(-1)), Parse(PeriodPresets.Range("Прошлый месяц")));
        // Subtracting 29 days gives 30 days once today is counted.
        Assert.Equal((today.AddDays(-29), today), Parse(PeriodPresets.Range("Последние 30 дней")));
        // Integer division finds the quarter's first month: in August, (8 - 1) / 3 * 3 + 1 = 7, so
        // the quarter starts in July.
        Assert.Equal((new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1), today),
            Parse(PeriodPresets.Range("Этот квартал")));
        Assert.Equal((new DateTime(today.Year, 1, 1), today), Parse(PeriodPresets.Range("Этот год")));
        // "All time" has no bounds, so both ends come back null.
        Assert.Equal((null, null), ((string?, string?))PeriodPresets.Range("Всё время"));
    }

    [Fact]
    public void PreviousRangesStayInsideThePreviousPeriod()
    {
        var today = DateTime.Today;
        var month = new DateTime(today.Year, today.Month, 1);

        // PreviousRange yields a nullable triple, and only its from and to dates are checked here.
        var (from, to, _) = PeriodPresets.PreviousRange("Этот месяц")!.Value;
        Assert.Equal(month.AddMonths(-1), D(from));
        // The previous month is cut at today's day number, clamped to that month's length: on day
        // 31, after a 30-day month, it ends on day 30.
        Assert.Equal(Math.Min(today.Day, DateTime.DaysInMonth(D(from).Year, D(from).Month)), D(to).Day);
        Assert.Equal(D(from).Month, D(to).Month);

        (from, to, _) = PeriodPresets.PreviousRange("Прошлый месяц")!.Value;
        // For "last month", the previous range is the whole month before it.
        Assert.Equal((month.AddMonths(-2), month.AddMonths(-1).AddDays(-1)), (D(from), D(to)));

        var quarter = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
        (from, to, _) = PeriodPresets.PreviousRange("Этот квартал")!.Value;
        Assert.Equal(quarter.AddMonths(-3), D(from));
        // Only bounds are checked: the end must fall inside the previous quarter.
        Assert.InRange(D(to), D(from), quarter.AddDays(-1));

        (from, to, _) = PeriodPresets.PreviousRange("Этот год")!.Value;
        Assert.Equal(new DateTime(today.Year - 1, 1, 1), D(from));
        // The year-to-date comparison must stay inside the previous calendar year.
        Assert.Equal(today.Year - 1, D(to).Year);

        // Rolling and unbounded presets have no previous range.
        Assert.Null(PeriodPresets.PreviousRange("Последние 30 дней"));
        Assert.Null(PeriodPresets.PreviousRange("Всё время"));
    }

    private static (DateTime, DateTime) Parse((string From, string To) range) => (D(range.From), D(range.To));
}

public class CsvExporterTests
{
    [Fact]
    public void WritesExcelFriendlyCsv()
    {
        // The finally block deletes the temp file even when an assertion fails.
        var path = Path.GetTempFileName();
        try
        {
            CsvExporter.Write(path, new[] { "Имя", "Сумма" }, new[]
            {
                new object?[] { "=SUM(A1)", 1234.5m },
                new object?[] { "-123", -12.25 },
                new object?[] { "+плюс", null },
                new object?[] { "a;b \"c\"", new DateTime(2026, 3, 5) },
                new object?[] { "@x", true },
            });
            var bytes = File.ReadAllBytes(path);
            // The file must start with the UTF-8 byte order mark, so Excel reads the Cyrillic text
            // correctly.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            // The split is on Environment.NewLine, so the newline after the last row leaves a
            // final empty entry.
            var lines = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3).Split(Environment.NewLine);
            // The expected output uses semicolons and decimal commas. Cells starting with =, + or
            // @ get a leading apostrophe, while "-123" is left alone. Fields containing a
            // semicolon or a quote are quoted, with inner quotes doubled. Null becomes an empty
            // cell, dates print as dd.MM.yyyy and true prints as "да".
            Assert.Equal(new[]
            {
                "Имя;Сумма",
                "'=SUM(A1);1234,5",
                "-123;-12,25",
                "'+плюс;",
                "\"a;b \"\"c\"\"\";05.03.2026",
                "'@x;да",
                "",
            }, lines);
        }
        finally
        {
            File.Delete(path);
        }
    }
}

public class InputParsingTests
{
    [Fact]
    public void DecimalTakesCommaOrDot()
    {
        // The input is trimmed, and either a comma or a dot is accepted as the decimal separator.
        Assert.True(InputParsing.TryParseDecimal(" 12,5 ", out var a));
        Assert.Equal(12.5m, a);
        Assert.True(InputParsing.TryParseDecimal("-3.25", out var b));
        Assert.Equal(-3.25m, b);
        // Text that mixes a thousands separator with a decimal separator is rejected rather than
        // guessed.
        Assert.False(InputParsing.TryParseDecimal("1,500.5", out _));
        Assert.False(InputParsing.TryParseDecimal("abc", out _));
        Assert.False(InputParsing.TryParseDecimal(null, out _));
    }

    [Fact]
    public void OptionalIntTellsBlankFromWrong()
    {
        // A blank value counts as success with a null result, which lets an empty field mean "not
        // set".
        Assert.True(InputParsing.TryParseOptionalInt("  ", out var blank));
        Assert.Null(blank);
        Assert.True(InputParsing.TryParseOptionalInt(" 42 ", out var number));
        Assert.Equal(42, number);
        // Malformed text fails and also leaves the out value null.
        Assert.False(InputParsing.TryParseOptionalInt("4.2", out var wrong));
        Assert.Null(wrong);
    }

    [Fact]
    public void NullIfBlankTrims()
    {
        Assert.Null(InputParsing.NullIfBlank(" \t"));
        Assert.Null(InputParsing.NullIfBlank(null));
        Assert.Equal("дуб", InputParsing.NullIfBlank(" дуб "));
    }
}

/// <summary>In the server's collection: the rights are one instance for the whole process.</summary>
[Collection("server")]
public class AccessControlTests(ServerFixture server)
{
    /// <summary>
    /// This is the shared singleton, so each test sets up its own rights before asserting.
    /// </summary>
    private readonly AccessControl _access = AccessControl.Instance;

    [Fact]
    public async Task LoginLoadsTheRightsOfTheUsersRole()
    {
        var admin = await server.LoginAsync();
        // The tag suffix keeps this test's role name and username apart from records other tests
        // create on the same server.
        var tag = ServerFixture.Tag();
        var role = await admin.CreateRoleAsync("Кладовщик " + tag, null, false, new[] { "stock.view" });
        await admin.CreateEmployeeAsync(new EmployeeCreate { Name = "Кладовщик", Department = "management", Username = "keeper" + tag, Password = "pw", Role = role!.Code });
        var api = new ApiService(server.Url);
        var auth = await api.LoginAsync("keeper" + tag, "pw");

        // Loading with the role code from the login reply fetches exactly that role's permission
        // keys.
        await _access.LoadAsync(api, auth!.Role);
        Assert.True(_access.Can("stock.view"));
        Assert.False(_access.Can("orders.view"));
    }

    [Fact]
    public void CanChecksKeysAndLetsAdminThrough()
    {
        // Apply takes a role code, its permission keys and an optional list of roles.
        _access.Apply("manager", new[] { "orders.view" }, null);
        Assert.True(_access.Can("orders.view"));
        Assert.False(_access.Can("orders.edit"));
        Assert.True(_access.CanViewOrders);

        _access.Apply("manager", new[] { "orders.edit" }, null);
        // Each Apply replaces the key set, and holding orders.edit alone does not grant
        // orders.view.
        Assert.False(_access.Can("orders.view"));

        _access.Apply("admin", Array.Empty<string>(), null);
        // The admin role passes every check, even with no keys at all.
        Assert.True(_access.Can("anything.at.all"));
    }

    [Fact]
    public void RoleNamesComeFromTheListWhichAnEmptyReplyKeeps()
    {
        var roles = new[]
        {
            new RoleInfo { Code = "cutter", Name = "Раскройщик", IsWorker = true },
            new RoleInfo { Code = "master", Name = "Старший мастер", IsWorker = false },
        };
        _access.Apply("cutter", Array.Empty<string>(), roles);
        // An empty role list leaves the list from the previous call in place, so names still
        // resolve.
        _access.Apply("cutter", Array.Empty<string>(), Array.Empty<RoleInfo>());
        Assert.Equal("Раскройщик", _access.RoleName("cutter"));
        // An empty code maps to an empty name, and an unknown code is returned as it is.
        Assert.Equal("", _access.RoleName(""));
        Assert.Equal("unknown", _access.RoleName("unknown"));
        Assert.True(_access.IsWorkerRole("cutter"));
        Assert.False(_access.IsWorkerRole("master"));
        // "universal" counts as a worker role even though it is not in the list, while "manager"
        // does not.
        Assert.True(_access.IsWorkerRole("universal"));
        Assert.False(_access.IsWorkerRole("manager"));
        Assert.Equal(new[] { "cutter", "master" }, _access.RoleCodes());
    }

    [Fact]
    public async Task FailedLoadFallsBackToLegacyPresets()
    {
        // Without a login the server refuses the permissions request.
        var api = new ApiService(server.Url);

        // The unauthenticated request fails, so the manager's rights come from the built-in
        // presets.
        await _access.LoadAsync(api, "manager");
        Assert.True(_access.Can("orders.view"));
        Assert.True(_access.Can("backup.view"));
        Assert.False(_access.Can("employees.manage"));
        Assert.Equal("Менеджер", _access.RoleName("manager"));
        // The built-in presets cover only these four role codes.
        Assert.Equal(new[] { "admin", "manager", "master", "universal" }, _access.RoleCodes());

        await _access.LoadAsync(api, "master");
        Assert.True(_access.Can("tasks.execute"));
        Assert.False(_access.Can("orders.view"));

        await _access.LoadAsync(api, "cutter");
        // "cutter" has no built-in preset, so it gets no rights at all.
        Assert.False(_access.Can("tasks.execute"));
    }
}

public class DepartmentCatalogTests
{
    private readonly DepartmentCatalog _catalog = DepartmentCatalog.Instance;

    [Fact]
    public void ApplySortsAndEmptyFallsBackToDefaults()
    {
        // Each Apply raises Changed once, and this counter checks that.
        var changes = 0;
        _catalog.Changed += (_, _) => changes++;
        _catalog.Apply(new[]
        {
            new Department { Code = "paint", Name = "Покрасочный цех", SortOrder = 2 },
            new Department { Code = "carpentry", Name = "Столярный цех", ShortName = "Столярка", SortOrder = 2 },
            new Department { Code = "sewing", Name = "Швейный цех", SortOrder = 1, IsActive = false },
        });
        // Items are ordered by SortOrder, and ties do not keep the input order: carpentry comes
        // before paint.
        Assert.Equal(new[] { "sewing", "carpentry", "paint" }, _catalog.Items.Select(d => d.Code));
        // Active leaves out departments flagged inactive.
        Assert.Equal(new[] { "carpentry", "paint" }, _catalog.Active.Select(d => d.Code));

        // NameOf prefers ShortName and falls back to Name, and the pseudo-codes for management and
        // "all" have fixed names.
        Assert.Equal("Столярка", _catalog.NameOf("carpentry"));
        Assert.Equal("Покрасочный цех", _catalog.NameOf("paint"));
        Assert.Equal("Управление", _catalog.NameOf(DepartmentCatalog.Management));
        Assert.Equal("Все", _catalog.NameOf(DepartmentCatalog.All));
        Assert.Equal("gone", _catalog.NameOf("gone"));
        Assert.Equal("", _catalog.NameOf(""));

        Assert.Equal(new[] { "carpentry", "paint" }, _catalog.WorkshopCodes());
        // The keep argument puts one inactive code back in its sorted place, for example a record
        // already assigned to it.
        Assert.Equal(new[] { "sewing", "carpentry", "paint" }, _catalog.WorkshopCodes(keep: "sewing"));
        // The filter list starts with "all" and still includes the inactive sewing department.
        Assert.Equal(new[] { "all", "sewing", "carpentry", "paint" }, _catalog.FilterCodes(withManagement: false));
        Assert.Equal("management", _catalog.FilterCodes(withManagement: true).Last());

        _catalog.Apply(Array.Empty<Department>());
        // An empty reply falls back to the two default workshops.
        Assert.Equal(new[] { "upholstery", "sewing" }, _catalog.WorkshopCodes());
        // Two Apply calls mean two events, the empty one included.
        Assert.Equal(2, changes);
    }
}
