/*
 * Runs a modal dialog where the user picks an IPv4 adapter and a host range, scans it for shared
 * and port-responding printers, and returns the chosen result through Target. Search checks the
 * range with LanRange.Hosts before locking any control. It then awaits NetworkDiscovery with a
 * WindowsNetworkProbe, lists the report's printers and writes the report as a JSON log. The
 * running flag and the cancel source tie Search, the stop button, FormClosing and the selection
 * handler together. Two test classes follow: DiscoveryTests drives LanRange and NetworkDiscovery
 * with a fake probe, and DisplayTests checks UserResult formatting and FileAudit output.
 */
using System.Drawing;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace ObviNix.PrintProbe;

sealed class DiscoveryDialog : Form
{
    private readonly ComboBox adapters = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 470 };
    private readonly TextBox start = new() { Width = 135 }, end = new() { Width = 135 };
    private readonly Label progress = new() { Dock = DockStyle.Fill, Text = "같은 네트워크의 주소를 조회합니다. 검색만으로 설치·출력하지 않습니다." };
    private readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly TextBox errors = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button search = new() { Text = "네트워크 검색", AutoSize = true };
    private readonly Button stop = new() { Text = "중지", AutoSize = true, Enabled = false };
    private readonly Button choose = new() { Text = "선택한 프린터 사용", AutoSize = true, Enabled = false };
    /// <summary>
    /// Last result shown in the progress label, so the details button can show it; before any
    /// search the button builds a placeholder instead.
    /// </summary>
    private UserResult? displayedSearch;
    /// <summary>
    /// Exists only while a search runs: Search creates it and its finally disposes and nulls it, so
    /// the ?. calls in the stop and closing handlers do nothing between searches.
    /// </summary>
    private CancellationTokenSource? cancel;
    /// <summary>
    /// True from the moment Search locks the inputs until its finally block; it blocks a second
    /// search, vetoes closing and keeps the choose button disabled.
    /// </summary>
    private bool running;
    private readonly bool demo;
    /// <summary>
    /// Set only by the choose button, together with DialogResult.OK; it stays null if the dialog is
    /// closed any other way.
    /// </summary>
    public PrinterTarget? Target { get; private set; }

    public DiscoveryDialog(bool demo = false)
    {
        // In demo mode no adapters are enumerated, the search button does nothing and three sample
        // rows are preloaded.
        this.demo = demo;
        Text = "같은 네트워크 프린터 검색"; Font = new Font("맑은 고딕", 10F); ClientSize = new(1120, 740); MinimumSize = new(980, 700); StartPosition = FormStartPosition.CenterParent;
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(14) };
        foreach (var height in new[] { 84F, 56F, 62F, 300F, 42F, 46F }) main.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        // Row 3 holds the result list; switching it to 100 percent lets it take all height left
        // after the fixed rows.
        main.RowStyles[3] = new RowStyle(SizeType.Percent, 100F);
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        row.Controls.Add(adapters); row.Controls.Add(start); row.Controls.Add(new Label { Text = "~", AutoSize = true }); row.Controls.Add(end); row.Controls.Add(search); row.Controls.Add(stop);
        main.Controls.Add(row, 0, 0); main.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "네트워크 선택 → 검색 → 결과 선택 순서입니다. 공유 프린터와 9100·631·515 포트 후보를 조회합니다.\r\n검색 범위는 선택한 서브넷 내 최대 254개 주소이며, 포트 응답은 프린터 확정 판정이 아닙니다." }, 0, 1); main.Controls.Add(progress, 0, 2);
        foreach (var c in new[] { ("종류", 90), ("IP", 135), ("프린터 이름", 160), ("공유 경로", 270), ("드라이버·확인 근거", 345) }) list.Columns.Add(c.Item1, c.Item2);
        main.Controls.Add(list, 0, 3);
        var details = new Button { Text = "자세히 보기 · 검색 진단", AutoSize = true, Anchor = AnchorStyles.Right }; main.Controls.Add(details, 0, 4);
        details.Click += (_, _) => UserResult.ShowDetails(this, displayedSearch ?? UserResult.Now("확인대기", "아직 검색을 실행하지 않았습니다.", "조회 시각"), errors.Text);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft }; panel.Controls.Add(choose);
        // The sixth row style is dropped because the choose panel is docked to the bottom of root
        // instead of sitting in the table.
        main.RowCount = 5; main.RowStyles.RemoveAt(5); panel.Height = 46; panel.Dock = DockStyle.Bottom;
        var root = new Panel { Dock = DockStyle.Fill }; root.Controls.Add(main); root.Controls.Add(panel);
        Controls.Add(root);
        SettingsTheme.Dialog(this, root, "01 네트워크 검색", "현재 PC 네트워크 | 읽기 전용 검색 · 선택 후 연결 설정");
        SettingsTheme.Hint(choose, "연결 가능한 검색 결과 한 개를 선택하세요. IPP 후보는 자동 연결하지 않습니다.");
        SettingsTheme.Hint(stop, "검색 중에만 중지할 수 있습니다.");
        // Every adapter change resets both range boxes to LanRange.Default; per the tests, /24
        // gives hosts 1 to 254, /16 is clamped to the local /24 block, and /25 gives hosts 1 to
        // 126.
        adapters.SelectedIndexChanged += (_, _) => { if (adapters.SelectedItem is LanAdapter a) { var (from, to) = LanRange.Default(a); start.Text = from; end.Text = to; } };
        adapters.Items.AddRange(demo ? [new LanAdapter("매장 이더넷", "192.168.0.20", 24, true)] : LanRange.Adapters().Cast<object>().ToArray());
        // Setting index 0 fires the handler above, so the range boxes start filled; with no
        // adapters they stay empty and Search refuses to run.
        if (adapters.Items.Count > 0) adapters.SelectedIndex = 0;
        search.Click += async (_, _) => { if (!demo) await Search(); };
        stop.Click += (_, _) => cancel?.Cancel();
        // Choose becomes enabled only when no search runs, exactly one row is selected, and its
        // tag is a NetworkPrinter with CanSelect true.
        list.SelectedIndexChanged += (_, _) => choose.Enabled = !running && list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is NetworkPrinter { CanSelect: true };
        // ToTarget can throw for unsupported kinds; the tests expect a port 631 IPP candidate to
        // be rejected.
        choose.Click += (_, _) => { if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is NetworkPrinter p) { Target = p.ToTarget(); DialogResult = DialogResult.OK; } };
        // While scanning, closing is vetoed and cancellation requested; the user must close again
        // once the finally block has cleared running.
        FormClosing += (_, e) => { if (running) { cancel?.Cancel(); e.Cancel = true; ShowProgress(UserResult.Now("진행", "검색 중지를 요청했습니다. 중지 확인 후 닫으세요.", "요청 시각")); } };
        if (demo)
        {
            Add(new NetworkPrinter("Shared", "192.168.0.10", "카운터 공유 프린터", @"\\COUNTER\Printer", "제조사 드라이버", 0, "공유 조회 확인"));
            Add(new NetworkPrinter("Lpr", "203.0.113.20", "LPR 서비스 후보", "", "", 515, "515 응답 · LPR 큐 이름 입력 필요"));
            Add(new NetworkPrinter("Tcp", "192.168.0.30", "RAW 프린터 후보", "", "", 9100, "9100 응답 · 기종 미확인"));
            errors.Text = "예시 화면입니다. 실제 네트워크 검색과 프린터 설치는 수행하지 않습니다.";
        }
    }

    /// <summary>
    /// The last column shows the driver when one is known and the evidence text otherwise; Tag
    /// keeps the record for the selection handlers.
    /// </summary>
    private void Add(NetworkPrinter p) => list.Items.Add(new ListViewItem([p.Kind, p.Address, p.Name, p.SharePath, string.IsNullOrWhiteSpace(p.Driver) ? p.Evidence : p.Driver]) { Tag = p });

    private void ShowProgress(UserResult result)
    {
        displayedSearch = result;
        progress.Text = result.Display;
    }

    private async Task Search()
    {
        if (running) return;
        if (adapters.SelectedItem is not LanAdapter adapter) { MessageBox.Show(UserResult.Now("거절", "활성 IPv4 네트워크가 없습니다. 네트워크 연결을 확인하세요.", "조회 시각").Display); return; }
        // The host list is discarded: this call only validates. Per the tests it throws for
        // another subnet, more than 254 hosts, or the network and broadcast addresses, and it runs
        // before the controls lock, so a rejection leaves the dialog unchanged.
        try { LanRange.Hosts(adapter, start.Text.Trim(), end.Text.Trim()); }
        catch (Exception error) { UserResult.ShowError(this, error, "검색 범위 확인"); return; }
        running = true; search.Enabled = false; adapters.Enabled = false; start.Enabled = false; end.Enabled = false; choose.Enabled = false; stop.Enabled = true; list.Items.Clear(); errors.Clear();
        cancel = new CancellationTokenSource();
        try
        {
            // Progress<T> created here on the UI thread posts each report back to that thread, so
            // the callback can touch controls; each report replaces the errors text.
            var report = await new NetworkDiscovery(new WindowsNetworkProbe()).Scan(adapter, start.Text.Trim(), end.Text.Trim(), new Progress<string>(text =>
            {
                errors.Text = UserResult.SafeDetail(text);
                ShowProgress(UserResult.Now("진행", "네트워크 주소를 조회합니다. 발견 장치의 실제 출력은 미확인입니다.", "조회 시각"));
            }), cancel.Token);
            // Printers are added only after the whole scan returns, not as each host answers.
            foreach (var printer in report.Printers) Add(printer);
            errors.Text = "자세히 보기 · 진단 조회 결과" + Environment.NewLine + UserResult.SafeDetail(string.Join(Environment.NewLine, report.Diagnostics));
            // The timestamp plus a GUID keeps two scans in the same second from overwriting each
            // other's log. A folder that cannot be written only adds a note to the details; the
            // scan's results and diagnostics stand.
            try
            {
                var directory = Path.Combine(AppContext.BaseDirectory, "logs", "discovery"); Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, $"scan-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json"), System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { errors.Text += Environment.NewLine + "검색 기록 저장 실패: " + UserResult.SafeDetail(error.Message); }
            // State precedence: cancelled wins, otherwise any diagnostic gives 일부완료, otherwise 완료;
            // for example 2 printers and 1 diagnostic without cancellation shows 일부완료 with counts
            // 2 and 1.
            ShowProgress(UserResult.Now(report.Cancelled ? "취소" : report.Diagnostics.Length > 0 ? "일부완료" : "완료", $"검색 {(report.Cancelled ? "중지 확인" : "조회 종료")} · 발견 {report.Printers.Length}건 · 조회 오류 {report.Diagnostics.Length}건; 실제 장치 출력은 미확인입니다. 오류가 있으면 네트워크·권한을 확인하세요.", "조회 시각"));
        }
        catch (Exception error) { errors.Text = "자세히 보기 · 오류" + Environment.NewLine + UserResult.SafeDetail(error.ToString()); ShowProgress(UserResult.Now("실패", "네트워크 검색에 실패했습니다. 네트워크 연결·조회 권한을 확인하세요. 발견 여부는 미확인입니다.", "오류 감지 시각")); }
        finally { running = false; search.Enabled = true; adapters.Enabled = true; start.Enabled = true; end.Enabled = true; stop.Enabled = false; cancel.Dispose(); cancel = null; }
    }
}

/// <summary>
/// The caller supplies the runner, which receives a name and a body; a body fails by throwing,
/// through Ok or Rejects.
/// </summary>
static class DiscoveryTests
{
    public static void Run(Action<string, Action> test)
    {
        var adapter = new LanAdapter("test", "192.0.2.20", 24, true);
        test("LAN 기본 검색 범위는 실제 서브넷의 호스트 주소", () => { var (from, to) = LanRange.Default(adapter); Ok(from == "192.0.2.1" && to == "192.0.2.254"); });
        test("넓은 서브넷은 로컬 주소의 24비트 구간으로 제한", () => { var (from, to) = LanRange.Default(adapter with { Prefix = 16 }); Ok(from == "192.0.2.1" && to == "192.0.2.254"); });
        test("좁은 서브넷 범위 준수", () => { var (from, to) = LanRange.Default(adapter with { Prefix = 25 }); Ok(from == "192.0.2.1" && to == "192.0.2.126"); });
        test("다른 서브넷 검색 차단", () => Rejects(() => LanRange.Hosts(adapter, "192.0.3.1", "192.0.3.10")));
        test("254개 초과 검색 차단", () => Rejects(() => LanRange.Hosts(adapter with { Prefix = 16 }, "192.0.2.1", "192.0.3.10")));
        test("네트워크와 브로드캐스트 주소 제외", () => Rejects(() => LanRange.Hosts(adapter, "192.0.2.0", "192.0.2.255")));
        // The fake opens only ports 445 and 9100 on the host ending in .2, so three hosts must
        // give one shared and one Tcp printer and twelve PortOpen calls, four per host.
        test("공유 프린터와 RAW 후보 함께 발견", () => { var fake = new Fake(); var result = new NetworkDiscovery(fake).Scan(adapter, "192.0.2.1", "192.0.2.3", null, CancellationToken.None).GetAwaiter().GetResult(); Ok(result.CheckedHosts == 3 && result.Printers.Length == 2 && fake.Probes == 12); });
        // A share lookup error must become one diagnostic while the 9100 candidate on the same
        // host is still reported.
        test("공유 접근 실패를 프린터 없음으로 판정하지 않음", () => { var result = new NetworkDiscovery(new Fake { ShareError = true }).Scan(adapter, "192.0.2.2", "192.0.2.2", null, CancellationToken.None).GetAwaiter().GetResult(); Ok(result.Diagnostics.Length == 1 && result.Printers.Single().Kind == "Tcp"); });
        // With an already cancelled token, Scan must return a report marked Cancelled rather than
        // throw, and must probe nothing.
        test("검색 취소를 부분 결과로 표시", () => { using var cancel = new CancellationTokenSource(); cancel.Cancel(); var fake = new Fake(); Ok(new NetworkDiscovery(fake).Scan(adapter, "192.0.2.1", "192.0.2.3", null, cancel.Token).GetAwaiter().GetResult().Cancelled && fake.Probes == 0); });
        test("선택한 공유 경로를 연결 대상으로 전달", () => { var printer = new NetworkPrinter("Shared", "192.0.2.2", "name", @"\\COUNTER\Print", "driver", 0, "test"); Ok(printer.ToTarget().SharePath == printer.SharePath); });
        test("지원하지 않는 IPP 후보 자동 설치 차단", () => Rejects(() => new NetworkPrinter("Ipp", "192.0.2.2", "name", "", "", 631, "test").ToTarget()));
    }
    static void Ok(bool b) { if (!b) throw new Exception("assertion failed"); }
    /// <summary>
    /// Any exception counts as a rejection; only normal completion fails.
    /// </summary>
    static void Rejects(Action action) { try { action(); } catch { return; } throw new Exception("expected rejection"); }
    sealed class Fake : INetworkProbe
    {
        public bool ShareError;
        public int Probes;
        /// <summary>
        /// Interlocked keeps the count correct if Scan runs probes concurrently; the token check
        /// makes a cancelled probe throw before counting.
        /// </summary>
        public Task<bool> PortOpen(string local, string host, int port, CancellationToken token) { token.ThrowIfCancellationRequested(); Interlocked.Increment(ref Probes); return Task.FromResult(host.EndsWith(".2") && (port == 445 || port == 9100)); }
        /// <summary>
        /// ShareError returns an empty share list with an error message instead of throwing.
        /// </summary>
        public Task<ShareReport> Shares(string host, CancellationToken token) => Task.FromResult(ShareError ? new ShareReport([], "access denied") : new ShareReport([new("Shared", host, "printer", @"\\COUNTER\Print", "driver", 0, "test")], null));
    }
}

static class DisplayTests
{
    /// <summary>
    /// Writes a JSON summary of every check to path and returns 1 if any check failed, 0 otherwise.
    /// </summary>
    public static int Run(string path)
    {
        var checks = new List<object>(); var failed = 0;
        void Check(string name, bool ok) { checks.Add(new { Name = name, Ok = ok }); if (!ok) failed++; }
        // The checks expect this UTC instant shown in Korean time (+09:00): 02:42:08 UTC becomes
        // 오전 11:42:08.
        var time = DateTimeOffset.Parse("2026-10-14T02:42:08.235Z");
        var display = new UserResult(time, "확인대기", "종이 출력 미확인", "조회 시각");
        Check("Korean date header", display.Header == "2026년 10월 14일 · 한국 시간");
        Check("AM time and state", display.Line() == "오전 11:42:08 | 확인대기 | 종이 출력 미확인");
        Check("technical offset and milliseconds", display.DetailTime == "2026-10-14 11:42:08.235 +09:00");
        Check("different day shows date", display.Line(time.AddDays(1)).StartsWith("2026년 10월 14일 "));
        // 16:00 UTC is 01:00 the next day at +09:00, so the header must show the following date.
        Check("UTC date boundary", new UserResult(DateTimeOffset.Parse("2026-10-13T16:00:00Z"), "요청", "", "").Header == "2026년 10월 14일 · 한국 시간");
        Check("PM marker", new UserResult(time.AddHours(4), "요청", "", "").Line().StartsWith("오후 3:42:08"));
        foreach (var kind in new[] { "single-release-intent", "delete-intent", "restore-intent", "connection-create-intent" }) Check(kind + " request", UserResult.FromAudit(time, kind, new { }).State == "요청");
        // Observation, timeout and held-queue events must stay 확인대기 and never count as confirmed
        // printing.
        foreach (var kind in new[] { "spooler-observation", "release-timeout", "queue-held-after-experiment", "delete-requested" }) Check(kind + " not paper complete", UserResult.FromAudit(time, kind, new { }).State == "확인대기");
        Check("reuse lookup failure not success", UserResult.FromAudit(time, "connection-result", new { health = "기존 연결 조회 오류: denied" }).State == "확인대기");
        Check("restore requires confirmed event", UserResult.FromAudit(time, "restored", new { }).State == "복구");
        Check("operator save is record only", UserResult.FromAudit(time, "operator-observation", new { }).Message.Contains("자동 출력 판정이 아닙니다"));
        Check("secrets hidden", !UserResult.SafeDetail("token=abc password:def secret=123").Contains("abc"));
        // A 13,000-character input must come back shorter than 12,100 characters.
        Check("detail length bounded", UserResult.SafeDetail(new string('a', 13_000)).Length < 12_100);
        Check("unknown not complete", UserResult.FromAudit(time, "unknown", new { }).State == "확인대기");
        var audit = new FileAudit();
        audit.Write("delete-requested", new { Id = 123, Detail = "test" });
        // Only the last line is parsed, so each audit entry is expected to be a single JSON line.
        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadLines(audit.Path).Last());
        // The audit data was written with Id but is read as id, so the checks expect camel-cased
        // property names in the file.
        Check("raw diagnostic contract retained", doc.RootElement.GetProperty("kind").GetString() == "delete-requested" && doc.RootElement.GetProperty("data").GetProperty("id").GetInt32() == 123);
        Check("human and raw state agree", doc.RootElement.GetProperty("result").GetProperty("state").GetString() == "확인대기");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new { Total = checks.Count, Passed = checks.Count - failed, Failed = failed, checks }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        return failed == 0 ? 0 : 1;
    }
}
