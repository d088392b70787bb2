/*
 * Runs a printer hold-and-release test: the operator picks an installed printer, starts a session
 * that holds the whole queue, releases one selected job, cancels jobs, re-holds the queue and
 * restores an empty queue. Every printer, settings and audit call goes through Work, which sets
 * the shared busy flag, disables every registered button and the printer list, and runs the call
 * on a pool thread, so only one operation runs at a time. A Probe created by Start and bound to a
 * FileAudit session holds the test state. Its Started and Uncertain flags block printer and target
 * changes and make closing ask for confirmation. On first show the audit session is created before
 * printers are loaded, and a saved target is connected only if both steps succeeded.
 */
namespace ObviNix.PrintProbe;

using System.Text.Json;

internal sealed class MainForm : Form
{
    readonly ComboBox printers = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 400 };
    readonly ListView jobs = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill, HideSelection = false };
    readonly Label status = new() { AutoSize = false, Dock = DockStyle.Fill, Text = "프린터를 선택하고 조회하세요.", Padding = new Padding(8) };
    readonly TextBox notes = new() { Multiline = true, Dock = DockStyle.Fill, MaxLength = 4000, ScrollBars = ScrollBars.Vertical, PlaceholderText = "서비스명·선택 옵션·실물 출력 결과를 기록하세요. 문서 내용과 개인정보는 적지 마세요." };
    readonly CheckBox isolated = new() { AutoSize = true, Text = "시험 큐를 격리했고 다른 프로그램·자리의 새 인쇄 제출을 중단했습니다." };
    readonly CheckBox noOutput = new() { AutoSize = true, Text = "승인 전 종이가 나오지 않음을 직접 확인" };
    readonly CheckBox physical = new() { AutoSize = true, Text = "승인 후 실제 출력과 옵션을 직접 확인" };
    /// <summary>
    /// Holds every button created by AddButton. Work disables and re-enables them as a group, and a
    /// startup failure disables them all for good.
    /// </summary>
    readonly List<Button> actions = [];
    /// <summary>
    /// Fires every 1200 ms. The Tick handler refreshes only when no operation is running and a
    /// printer is active.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 1200 };
    /// <summary>
    /// When true, button clicks do nothing, and the Shown handler adds one sample entry and returns
    /// before any audit session or printer query exists.
    /// </summary>
    readonly bool demo;
    /// <summary>
    /// lastAction is the latest result reported by the audit callback and is appended to each
    /// status refresh. displayed and connectionDisplayed are what the two "details" links open.
    /// </summary>
    UserResult? lastAction, displayed, connectionDisplayed;
    string connectionDetail = "", technicalDetail = "";
    FileAudit? audit;
    Probe? probe;
    /// <summary>
    /// The printer under test. Once set, RefreshState reads this name instead of the combo
    /// selection. LoadPrinters clears it, and Restore clears it after its final refresh.
    /// </summary>
    string? activeName;
    /// <summary>
    /// Set and cleared only inside Work.
    /// </summary>
    bool busy;
    readonly Label logPath = new() { AutoSize = false, Dock = DockStyle.Fill };
    readonly Label connectionStatus = new() { AutoSize = false, Dock = DockStyle.Fill, Text = "기존 프린터는 목록에서 사용합니다. 자동 연결을 시험하려면 대상 프린터를 설정하세요." };
    PrinterTarget? target;
    readonly PrinterSettings settings = PrinterSettings.Local();

    void ShowConnection(UserResult result, string detail = "")
    {
        // The default empty detail replaces any earlier connection detail, so the link never shows
        // text from a previous attempt.
        connectionDisplayed = result;
        connectionDetail = UserResult.SafeDetail(detail);
        connectionStatus.Text = result.Display;
    }

    void ShowStatus(UserResult result, string? detail = null)
    {
        displayed = result;
        status.Text = result.Display;
        // A null detail keeps the previous technicalDetail. RefreshState relies on this and
        // overwrites technicalDetail itself after calling this method.
        if (detail is not null) technicalDetail = UserResult.SafeDetail(detail);
    }

    void AttachAudit(FileAudit value)
    {
        audit = value;
        // The callback posts its work with BeginInvoke, so it may run on the pool thread used by
        // Work. It is dropped if the form has no handle yet or is already disposed.
        value.ResultWritten = (result, detail) =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                // Checked again because the form can be disposed between posting and running.
                if (IsDisposed) return;
                lastAction = result;
                // Stored as received, without SafeDetail, unlike the other detail paths.
                technicalDetail = detail;
                ShowStatus(result);
            }));
        };
    }

    void Details()
    {
        // Shows the current status result first, then the last audited result, then a placeholder
        // if neither exists yet.
        UserResult.ShowDetails(this, displayed ?? lastAction ?? UserResult.Now("확인대기",
            "기록을 자세히 확인하세요.", "조회 시각"), technicalDetail);
    }

    public MainForm(bool demo = false)
    {
        this.demo = demo;
        Text = "ObviNix 인쇄 통제 시험 도구 · 개발빌드 5";
        ClientSize = new Size(1180, 780);
        MinimumSize = new Size(1000, 720);
        Font = new("맑은 고딕", 10);
        StartPosition = FormStartPosition.CenterScreen;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 10, Padding = new Padding(16) };
        // Gives ten fixed heights for the ten rows. Row 6, the job list, is then switched to 100
        // percent so it absorbs any resizing.
        foreach (var h in new[] { 48f, 69f, 42f, 55f, 69f, 42f, 210f, 39f, 120f, 45f })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        layout.RowStyles[6] = new RowStyle(SizeType.Percent, 100);
        var header = new Label { Text = "ObviNix · 시험 전용 / 큐 전체 재개 · 실제 출력은 직접 확인", Font = new(Font.FontFamily, 17, FontStyle.Bold), Dock = DockStyle.Fill };
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = Color.Maroon, Text = "시험 전용입니다. 큐 재개는 전체 큐에 적용되며 운영용 작업별 결제 통제가 아닙니다.\r\n출력 중인 작업·다른 큐·IP 직접 전송은 차단하지 못합니다. 새 제출이나 강제 종료 시 출력 위험이 남습니다." }, 0, 1);
        var selectRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        selectRow.Controls.Add(new Label { Text = "프린터", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        selectRow.Controls.Add(printers);
        AddButton(selectRow, "목록 다시 읽기", async () => { await LoadPrinters(); });
        AddButton(selectRow, "상태 조회", () => RefreshState());
        AddButton(selectRow, "대상 설정·없을 때 연결", ConfigureTarget);
        AddButton(selectRow, "같은 네트워크 검색", DiscoverTarget);
        layout.Controls.Add(selectRow, 0, 2);
        layout.Controls.Add(connectionStatus, 0, 3);
        layout.Controls.Add(status, 0, 4);
        var commands = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        AddButton(commands, "1 빈 큐 보류 시작", Start);
        AddButton(commands, "2 단일 작업 출력 시험", Release);
        AddButton(commands, "선택 작업 취소", Delete);
        // NeedSession throws before Work starts if no session exists. Otherwise the queue is held
        // again and the list is refreshed.
        AddButton(commands, "큐 다시 보류", async () => { NeedSession(); await Work(() => probe!.EnsureHeld()); await RefreshState(); });
        AddButton(commands, "빈 큐 원상 복구", Restore);
        layout.Controls.Add(commands, 0, 5);
        // These nine columns must stay in the same order as the nine strings built for each job in
        // RefreshState.
        foreach (var column in new[] { ("작업 ID", 70), ("문서 이름 화면 표시", 250), ("사용자", 100), ("총 페이지", 90), ("흑백/컬러", 95), ("단면/양면", 115), ("부수", 65), ("크기", 85), ("상태 값", 90) })
            jobs.Columns.Add(column.Item1, column.Item2);
        layout.Controls.Add(jobs, 0, 6);
        var confirm = new FlowLayoutPanel { Dock = DockStyle.Fill };
        confirm.Controls.Add(isolated);
        layout.Controls.Add(confirm, 0, 7);
        var observations = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        observations.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        observations.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        observations.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        observations.Controls.Add(noOutput, 0, 0);
        observations.Controls.Add(physical, 0, 1);
        observations.Controls.Add(notes, 0, 2);
        layout.Controls.Add(observations, 0, 8);
        var saveRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        saveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        saveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        saveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        saveRow.Controls.Add(logPath, 0, 0);
        AddButton(saveRow, "관찰 결과 저장", SaveObservation);
        AddButton(saveRow, "로그 폴더 열기", OpenLogs);
        layout.Controls.Add(saveRow, 0, 9);
        Controls.Add(layout);
        SettingsTheme.MainLayout(this, layout);
        var moreStatus = new LinkLabel { Text = "자세히 보기", Dock = DockStyle.Right, Width = 95 };
        status.Controls.Add(moreStatus);
        moreStatus.Click += (_, _) => Details();
        // A double-click and the link both open the connection details. Only the placeholder text
        // differs when nothing has been recorded yet.
        connectionStatus.DoubleClick += (_, _) => UserResult.ShowDetails(this,
            connectionDisplayed ?? UserResult.Now("확인대기", "연결 상세 기록을 확인하세요.", "조회 시각"), connectionDetail);
        var moreConnection = new LinkLabel { Text = "자세히 보기", Dock = DockStyle.Right, Width = 95 };
        connectionStatus.Controls.Add(moreConnection);
        moreConnection.Click += (_, _) => UserResult.ShowDetails(this,
            connectionDisplayed ?? UserResult.Now("확인대기", "연결 기록이 없습니다.", "조회 시각"), connectionDetail);
        // Passes false, so a failed periodic refresh updates the status label instead of throwing
        // out of the Tick handler.
        timer.Tick += async (_, _) => { if (!busy && activeName is not null) await RefreshState(false); };
        Shown += async (_, _) =>
        {
            if (demo)
            {
                printers.Items.Add("시험 프린터 예시 - 실제 프린터 변경 없음");
                printers.SelectedIndex = 0;
                status.Text = "화면 확인 모드\r\n실물 시험은 빈 큐 보류 → 문서에서 인쇄 → 승인 전 무출력 확인 → 단일 작업 출력 시험 순서입니다.";
                logPath.Text = "실행본 옆 logs 폴더에 세션별 JSONL 기록";
                return;
            }
            try
            {
                // If creating the audit session or loading printers throws, the catch below
                // disables everything, and no target connection is tried.
                AttachAudit(new());
                logPath.Text = "진단 기록: 실행 폴더 logs · 자세히 보기에서 경로 확인";
                technicalDetail = "로그: " + audit!.Path;
                await LoadPrinters();
                timer.Start();
            }
            catch (Exception failure)
            {
                UserResult.ShowError(this, failure, "로그 생성 실패 · 프린터 제어 시작 안 함");
                // If log creation or the first printer load fails, every button stays disabled and
                // the saved target is not connected. No printer control runs without an audit session.
                foreach (var item in actions) item.Enabled = false;
                return;
            }
            // The connection step needs the settings file on disk. Without it, the target stays
            // null.
            if (audit is null || !File.Exists(ConfigPath)) return;
            try
            {
                // An empty settings read is treated as a failure and reported on the connection
                // label.
                target = settings.Read() ?? throw new IOException("대상 설정이 비어 있습니다.");
                if (target.AutoConnect) await ConnectTarget();
                else ShowConnection(UserResult.Now("확인대기",
                    "자동 연결이 꺼져 있습니다. 대상 설정에서 확인·연결을 요청하세요.", "조회 시각"));
            }
            catch (Exception failure)
            {
                ShowConnection(UserResult.Now("실패",
                    "자동 연결을 확인하지 못했습니다. 저장 대상·권한을 확인하세요.", "오류 감지 시각"), failure.ToString());
            }
        };
        FormClosing += OnProbeClosing;
    }

    /// <summary>
    /// Registers the button in actions so Work can lock it. The click is ignored while busy or in
    /// demo mode. Exceptions from the action are shown as an error box, which is how the actions
    /// refuse invalid requests.
    /// </summary>
    void AddButton(Control parent, string text, Func<Task> action)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 32, Padding = new Padding(4, 0, 4, 0) };
        actions.Add(button);
        parent.Controls.Add(button);
        SettingsTheme.Hint(button, demo
            ? "화면 확인 모드에서는 프린터 작업을 실행하지 않습니다."
            : "시험 세션과 선택 작업을 확인한 뒤 실행합니다. 처리 중에는 다른 작업을 기다리세요.");
        button.Click += async (_, _) =>
        {
            if (busy || demo) return;
            try { await action(); }
            catch (Exception failure) { UserResult.ShowError(this, failure, "인쇄 시험"); }
        };
    }

    /// <summary>
    /// Throws if another operation is running instead of queueing. The button and list state is
    /// restored in finally, even when the action fails.
    /// </summary>
    async Task<T> Work<T>(Func<T> action)
    {
        if (busy) throw new InvalidOperationException("이전 작업이 진행 중입니다.");
        busy = true;
        foreach (var item in actions) item.Enabled = false;
        printers.Enabled = false;
        // Task.Run keeps blocking printer calls off the UI thread. The await resumes on the UI
        // thread, so the finally block can update controls.
        try { return await Task.Run(action); }
        finally
        {
            busy = false;
            foreach (var item in actions) item.Enabled = true;
            // The printer list stays locked while a session is started or uncertain. Changing
            // printers mid-test would detach activeName from the held queue.
            printers.Enabled = probe?.Started != true && probe?.Uncertain != true;
        }
    }

    /// <summary>
    /// Wraps an Action so it can use the generic path, returning a dummy 0.
    /// </summary>
    async Task Work(Action action) => await Work<int>(() => { action(); return 0; });

    /// <summary>
    /// Refuses during a session. On success it drops probe and activeName, so an idle session, such
    /// as one already restored, has to be started again before NeedSession passes.
    /// </summary>
    async Task LoadPrinters()
    {
        if (probe?.Started == true || probe?.Uncertain == true) throw new InvalidOperationException("시험 중에는 프린터를 변경할 수 없습니다.");
        var names = await Work<string[]>(NativePrinter.Names);
        printers.Items.Clear();
        printers.Items.AddRange(names);
        // Selects the first printer. With zero printers nothing is selected, and SelectedName will
        // throw.
        if (names.Length > 0) printers.SelectedIndex = 0;
        ShowStatus(UserResult.Now("장치확인", names.Length == 0
            ? "설치된 프린터가 없습니다. 시험 프린터를 먼저 설치하세요."
            : $"프린터 목록 {names.Length}개를 조회했습니다. 선택 후 상태를 조회하세요. 실제 출력은 미확인입니다.", "조회 시각"));
        activeName = null;
        probe = null;
    }

    string ConfigPath => settings.SettingsPath;
    async Task ConfigureTarget()
    {
        if (probe?.Started == true || probe?.Uncertain == true)
            throw new InvalidOperationException("인쇄 보류 시험 중에는 연결 대상을 바꿀 수 없습니다. 빈 큐 원상 복구 후 설정하세요.");
        // The dialog receives SaveTarget, so saving the settings file runs through Work and its
        // busy lock.
        using var dialog = new TargetDialog(target, SaveTarget, ConfigPath, true);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Target is null) return;
        await AfterTargetSaved(dialog.Target);
    }

    async Task DiscoverTarget()
    {
        if (probe?.Started == true || probe?.Uncertain == true)
            throw new InvalidOperationException("인쇄 시험 중에는 대상을 변경하지 않습니다. 빈 큐 원상 복구 후 검색하세요.");
        using var discovery = new DiscoveryDialog(false);
        if (discovery.ShowDialog(this) != DialogResult.OK || discovery.Target is null) return;
        using var setup = new TargetDialog(discovery.Target, SaveTarget, ConfigPath, true);
        if (setup.ShowDialog(this) != DialogResult.OK || setup.Target is null) return;
        await AfterTargetSaved(setup.Target);
    }

    /// <summary>
    /// Updates the in-memory target first. Connecting runs only after the save has been audited. If
    /// the audit write fails, the target stays saved but unconnected.
    /// </summary>
    async Task AfterTargetSaved(PrinterTarget next)
    {
        target = next;
        try { audit?.Write("target-settings-saved", new { path = ConfigPath }); }
        catch (Exception failure) { ShowStatus(UserResult.Now("확인대기", "대상 설정은 로컬 파일에 저장했습니다. 감사 기록에 실패하여 연결은 실행하지 않았습니다.", "조회 시각"), failure.ToString()); return; }
        try { await ConnectTarget(); }
        catch (Exception failure)
        {
            ShowStatus(UserResult.Now("확인대기", "대상 설정은 로컬 파일에 저장했습니다. 후속 연결 확인은 실패했습니다. 설정을 다시 저장하지 말고 연결 상태를 확인하세요.", "조회 시각"), failure.ToString());
        }
    }

    Task SaveTarget(PrinterTarget next) => Work(() => settings.Save(next));

    /// <summary>
    /// Requires both a target and an audit session. Ensure runs on a pool thread through Work.
    /// LoadPrinters then rebuilds the list and resets any session before the resulting queue is
    /// selected by exact name.
    /// </summary>
    async Task ConnectTarget()
    {
        if (target is null || audit is null) throw new InvalidOperationException("대상과 로그 세션이 필요합니다.");
        ShowConnection(UserResult.Now("진행", "기존 연결을 조회합니다. 대상 부재가 확인된 경우에만 추가합니다.", "조회 시각"));
        try
        {
            var result = await Work(() => new ConnectionManager(new WindowsConnection(), audit).Ensure(target));
            await LoadPrinters();
            var index = printers.FindStringExact(result.QueueName);
            // A missing queue name is reported rather than retried, so a failed lookup never
            // triggers a second automatic add.
            if (index < 0) throw new IOException("결과 큐를 목록에서 찾지 못했습니다. 자동 추가를 재시도하지 않습니다.");
            printers.SelectedIndex = index;
            ShowConnection(UserResult.FromAudit(DateTimeOffset.UtcNow, "connection-result",
                new { health = result.Health, created = result.Created }),
                JsonSerializer.Serialize(result));
            await RefreshState(false);
        }
        catch (Exception failure)
        {
            ShowConnection(UserResult.Now("실패",
                "연결 확인 작업에 오류가 발생했습니다. 권한·설치 드라이버·Windows 목록을 확인하세요. 실제 연결·출력은 미확인입니다.",
                "오류 감지 시각"), failure.ToString());
            // Rethrown after updating the label so the caller can also report the failure.
            // AfterTargetSaved and the Shown handler both catch it.
            throw;
        }
    }

    string SelectedName() => printers.SelectedItem as string ?? throw new InvalidOperationException("프린터를 선택하세요.");

    /// <summary>
    /// Returns silently while another operation runs, so a timer tick during Work is skipped rather
    /// than rejected.
    /// </summary>
    async Task RefreshState(bool reportError = true)
    {
        if (busy) return;
        try
        {
            var name = activeName ?? SelectedName();
            var state = await Work(() => new NativePrinter(name).Read());
            var result = UserResult.Now(
                "장치확인",
                $"{(state.Paused ? "큐 보류 상태" : "큐 보류 해제 상태")} · 대기 {state.Jobs.Length}건; 실제 출력 완료는 미확인입니다.",
                "조회 시각");
            ShowStatus(result);
            // Appends the last audited action, timed against this refresh, under the queue
            // summary.
            status.Text += lastAction is null ? "" :
                Environment.NewLine + lastAction.Line(result.At);
            technicalDetail = UserResult.SafeDetail(JsonSerializer.Serialize(new
            {
                checkedAt = result.DetailTime, state.Name, state.Driver, state.Port,
                state.Status, lastAction
            }));
            // The selection is remembered by Identity because the list items are rebuilt. The job
            // with the same Identity is selected again after the rebuild.
            var selected = jobs.SelectedItems.Count == 1 ? jobs.SelectedItems[0].Tag as PrintJob : null;
            string? selectedId = selected?.Identity;
            jobs.BeginUpdate();
            jobs.Items.Clear();
            foreach (var job in state.Jobs)
            {
                // A page count of 0 is shown as unconfirmed rather than as zero.
                var item = new ListViewItem(new[] { job.Id.ToString(), job.Document, job.User, job.Pages == 0 ? "미확인" : job.Pages.ToString(), job.ColorMode, job.Duplex, job.Copies, job.Bytes.ToString(), job.Status.ToString() }) { Tag = job };
                jobs.Items.Add(item);
                if (job.Identity == selectedId) item.Selected = true;
            }
            jobs.EndUpdate();
        }
        catch (Exception failure)
        {
            technicalDetail = UserResult.SafeDetail(failure.ToString());
            ShowStatus(UserResult.Now("실패",
                "프린터 상태 조회에 실패했습니다. 권한·Windows 대기열을 확인하세요. 실제 출력 완료는 미확인입니다.", "조회 시각"));
            // With reportError false, the failure is only shown in the status label.
            if (reportError) throw;
        }
    }

    bool Confirm(string text)
    {
        // Button2 (No) is the default, so pressing Enter declines.
        var confirmed = MessageBox.Show(UserResult.Now("요청", text, "확인 요청 시각").Display, "시험 대상 확인",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        if (!confirmed)
        {
            // A declined confirmation is audited when a session exists and also replaces the
            // status text.
            audit?.Write("user-cancelled", new { action = "confirmation" });
            ShowStatus(UserResult.FromAudit(DateTimeOffset.UtcNow, "user-cancelled", new { }));
        }
        return confirmed;
    }

    void NeedSession() { if (probe is null || audit is null) throw new InvalidOperationException("빈 큐 보류 시험을 먼저 시작하세요."); }
    /// <summary>
    /// Exactly one selected row whose Tag is a PrintJob is required. Zero rows, several rows or a
    /// missing tag all throw the same message.
    /// </summary>
    PrintJob SelectedJob() => jobs.SelectedItems.Count == 1 ? jobs.SelectedItems[0].Tag as PrintJob ?? throw new InvalidOperationException("인쇄 작업 한 건을 선택하세요.") : throw new InvalidOperationException("인쇄 작업 한 건을 선택하세요.");

    async Task Start()
    {
        // Checks run in this order: no active or uncertain session, then the isolation checkbox,
        // then a selected printer, then the operator's confirmation.
        if (probe?.Started == true || probe?.Uncertain == true) throw new InvalidOperationException("이미 시험 중이거나 복구 확인이 필요합니다. 기존 상태를 유지합니다.");
        if (!isolated.Checked) throw new InvalidOperationException("시험 큐 격리와 새 인쇄 제출 중단을 먼저 확인하세요.");
        var name = SelectedName();
        if (!Confirm($"대상: {name}\r\n이 프린터 큐 전체를 보류합니다. 빈 시험 큐에서만 시작하세요. 다른 큐와 IP 직접 출력은 통제되지 않습니다.\r\n계속하시겠습니까?")) return;
        // Normally the audit session already exists from startup. Otherwise a new one is attached
        // here before the Probe is bound to it.
        if (audit is null) AttachAudit(new());
        // probe and activeName are set before Start runs. If Start throws, the probe's own Started
        // and Uncertain flags decide whether the printer list stays locked.
        probe = new(new NativePrinter(name), audit!);
        activeName = name;
        await Work(() => probe!.Start());
        await RefreshState();
    }

    async Task Release()
    {
        NeedSession(); var job = SelectedJob();
        if (!isolated.Checked) throw new InvalidOperationException("시험 격리와 새 제출 중단 체크를 먼저 확인하세요.");
        if (!Confirm($"대상: {activeName}\r\n작업 ID: {job.Id}\r\n이 작업 1건만 있는지 재확인 후 큐 전체를 최대 20초 재개합니다. 새 작업이 들어오면 함께 출력될 위험이 있습니다.\r\n전송 관찰 후 다시 보류하지만, 이미 전송된 문서는 멈추지 못합니다. 실물 시험을 진행합니까?")) return;
        // The checkbox is read on the UI thread before Work moves ReleaseSingle to a pool thread.
        var isolatedChecked = isolated.Checked;
        await Work(() => probe!.ReleaseSingle(job, isolatedChecked));
        await RefreshState();
    }

    async Task Delete()
    {
        NeedSession(); var job = SelectedJob();
        if (!Confirm($"{activeName}의 작업 ID {job.Id}를 삭제합니다. 이미 전송한 문서는 취소되지 않을 수 있습니다. 시험 작업이 맞습니까?")) return;
        // Unlike Release and Restore, deleting does not require the isolation checkbox.
        await Work(() => probe!.Delete(job));
        await RefreshState();
    }

    async Task Restore()
    {
        NeedSession();
        if (!isolated.Checked) throw new InvalidOperationException("원상 복구 중에도 새 제출이 없어야 합니다. 격리 확인 체크를 선택하세요.");
        if (!Confirm($"{activeName}\r\n작업이 0건인 경우에만 큐를 정상 출력 상태로 되돌립니다. 다른 프로그램의 인쇄 제출을 중단했습니까?")) return;
        await Work(() => probe!.RestoreEmpty());
        await RefreshState();
        // Cleared only after the refresh, so the refresh still reads the restored queue. The probe
        // itself is kept.
        activeName = null;
    }

    async Task SaveObservation()
    {
        NeedSession();
        QueueState? state = null;
        string? queryError = null;
        // A failed state read does not stop the save. Its message is stored in the record, with
        // available set to false.
        try { state = await Work(() => probe!.Read()); }
        catch (Exception failure) { queryError = failure.Message; }
        // Notes and checkbox values are read on the UI thread before the audit write runs in Work.
        var text = notes.Text; var before = noOutput.Checked; var after = physical.Checked;
        await Work(() => audit!.Write("operator-observation", new
        {
            name = state?.Name ?? activeName, state?.Driver, state?.Port,
            status = state?.Status, jobs = state?.Jobs.Length, available = state is not null,
            error = queryError, noOutputReported = before, physicalOutputReported = after, notes = text
        }));
        ShowStatus(UserResult.FromAudit(DateTimeOffset.UtcNow, "operator-observation", new { }));
    }

    Task OpenLogs()
    {
        if (audit is null) throw new InvalidOperationException("로그 세션이 없습니다.");
        // Opens the folder that contains the audit file, quoted so paths with spaces stay one
        // argument.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{Path.GetDirectoryName(audit.Path)}\"") { UseShellExecute = true });
        return Task.CompletedTask;
    }

    void OnProbeClosing(object? sender, FormClosingEventArgs e)
    {
        // Closing is refused while an operation runs, because Work would otherwise finish against
        // a closed form.
        if (busy)
        {
            e.Cancel = true;
            MessageBox.Show(UserResult.Now("진행", "프린터 작업 처리 중입니다. 완료 확인 후 종료하세요.", "조회 시각").Display);
            return;
        }
        // With a started or uncertain session, the form closes only after confirmation. Declining
        // cancels the close and writes a user-cancelled audit entry.
        if (!demo && (probe?.Started == true || probe?.Uncertain == true) &&
            !Confirm("시험 큐 상태를 유지한 채 종료합니다. 자동 원상 복구나 대기 작업 출력은 하지 않습니다.\r\n다음 실행에서 원래 보류된 큐는 시험을 시작할 수 없습니다. 필요하면 Windows 인쇄 대기열에서 시험 작업을 확인·취소한 뒤 직접 일시정지를 해제하세요. 종료합니까?"))
        {
            e.Cancel = true;
            return;
        }
        // The timer is stopped and disposed only once closing goes ahead.
        timer.Stop(); timer.Dispose();
    }
}
