/*
 * A modal settings form edits one printer target. The kind selector decides which fields are
 * enabled, and any edit marks the draft label as unsaved. Saving validates the draft, awaits an
 * optional persist callback, and only then exposes Target and closes with OK. While a save runs,
 * inputs are disabled and closing is refused. A failed save keeps the inputs, records SaveError
 * and leaves the dialog open.
 */
namespace ObviNix.PrintProbe;

// 독립 로컬 설정 창.
internal sealed class TargetDialog : Form
{
    /// <summary>
    /// Set only after validation and any persist callback succeed; reset to null when a save fails.
    /// </summary>
    public PrinterTarget? Target { get; private set; }
    /// <summary>
    /// Holds the exception from the last failed save and is cleared at the start of each attempt,
    /// so callers that pass reportError false can still inspect the failure.
    /// </summary>
    internal Exception? SaveError { get; private set; }
    internal string DraftState => draft.Text;
    /// <summary>
    /// Built fresh on each read from the current controls with trimmed text; selector index 0 maps
    /// to Shared, 1 to Tcp and 2 to Lpr, the inverse of the mapping applied to previous in the
    /// constructor.
    /// </summary>
    internal PrinterTarget DraftTarget => new(kind.SelectedIndex == 0 ? "Shared" : kind.SelectedIndex == 1 ? "Tcp" : "Lpr", share.Text.Trim(), address.Text.Trim(), (int)port.Value, driver.Text.Trim(), name.Text.Trim(), auto.Checked, lprQueue.Text.Trim(), byteCounting.Checked);
    readonly ComboBox kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    readonly TextBox share = new TextBox { Text = @"\\카운터PC\프린터공유이름", Dock = DockStyle.Fill };
    readonly TextBox address = new TextBox { Dock = DockStyle.Fill };
    readonly NumericUpDown port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 9100, Dock = DockStyle.Fill };
    readonly TextBox lprQueue = new TextBox { Dock = DockStyle.Fill };
    readonly CheckBox byteCounting = new CheckBox { Text = "LPR 바이트 수 계산", AutoSize = true };
    readonly TextBox driver = new TextBox { Dock = DockStyle.Fill };
    readonly TextBox name = new TextBox { Text = "ObviNix 시험 프린터", Dock = DockStyle.Fill };
    readonly CheckBox auto = new CheckBox { Text = "다음 실행부터 저장한 대상 자동 확인·없을 때만 연결", Checked = true, AutoSize = true };
    readonly Label draft = new Label { Text = "편집 초안 · 저장 전", Dock = DockStyle.Bottom, Height = 24 };
    readonly Button save = new Button { AutoSize = true, Anchor = AnchorStyles.Right, Height = 34 };
    /// <summary>
    /// When null, saving only validates the draft and leaves storing the result to the caller.
    /// </summary>
    readonly Func<PrinterTarget, Task>? persist;
    /// <summary>
    /// Guards against overlapping saves and blocks closing while a save is in flight.
    /// </summary>
    bool saving;

    public TargetDialog(PrinterTarget? previous, Func<PrinterTarget, Task>? persist = null, string? settingsPath = null, bool connectAfterSave = true)
    {
        this.persist = persist;
        Text = "대상 프린터 설정"; Font = new Font("맑은 고딕", 10); ClientSize = new Size(800, 750); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 11, Padding = new Padding(16) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows 0 to 7 hold the label and input pairs; rows 8 to 10 are sized later for the auto
        // checkbox, the note and the save button.
        for (int i = 0; i < 8; i++) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        kind.Items.AddRange(new object[] { "공유 프린터", "TCP/IP RAW 프린터", "TCP/IP LPR 프린터" }); kind.SelectedIndex = 0;
        Control[] controls = { kind, share, address, port, lprQueue, byteCounting, driver, name };
        string[] labels = { "연결 방식", "공유 경로", "TCP/IP 주소", "RAW/LPR 포트", "LPR 큐 이름", "LPR 전송 옵션", "설치된 드라이버 이름", "없을 때 만들 큐 이름" };
        for (int i = 0; i < 8; i++) { panel.Controls.Add(new Label { Text = labels[i], AutoSize = true, Padding = new Padding(0, 5, 0, 0) }, 0, i); panel.Controls.Add(controls[i], 1, i); }
        panel.Controls.Add(auto, 0, 8); panel.SetColumnSpan(auto, 2);
        Label note = new Label { Text = "기존 공유 경로 또는 IP·프로토콜·설정이 일치하면 기존 연결을 사용합니다.\r\n이름만 같거나 조회에 실패하면 새로 설치하지 않습니다. 기본 프린터는 변경하지 않습니다.\r\nTCP 신규 연결에는 설치된 드라이버가 필요합니다. LPR 큐 이름은 장비 설정에서 확인하세요.", Dock = DockStyle.Fill };
        panel.Controls.Add(note, 0, 9); panel.SetColumnSpan(note, 2);
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 31)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 78)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The draft status label is docked inside the note label rather than given its own table
        // row.
        note.Controls.Add(draft);
        // Handlers are attached before previous values are loaded, so loading them also fires
        // these handlers.
        foreach (Control c in controls) c.TextChanged += (_, _) => draft.Text = "미저장 변경 · 저장 후 확인·연결을 누르세요.";
        auto.CheckedChanged += (_, _) => draft.Text = "미저장 변경 · 자동 확인 옵션";
        byteCounting.CheckedChanged += (_, _) => draft.Text = "미저장 변경 · LPR 전송 옵션";
        save.Text = connectAfterSave ? "설정 저장 후 확인·연결" : "로컬 설정 저장";
        panel.Controls.Add(save, 1, 10);
        save.Click += async (_, _) => await SaveDraftAsync();
        kind.SelectedIndexChanged += (_, _) => EnableFields();
        if (previous is not null)
        {
            // Any kind other than Shared or Lpr selects the RAW entry.
            kind.SelectedIndex = previous.Kind == "Shared" ? 0 : previous.Kind == "Lpr" ? 2 : 1;
            // The clamp keeps the NumericUpDown from rejecting a stored port outside 1 to 65535;
            // for example, 0 becomes 1.
            share.Text = previous.SharePath; address.Text = previous.Address; port.Value = Math.Clamp(previous.Port, 1, 65535);
            driver.Text = previous.Driver; name.Text = previous.QueueName; auto.Checked = previous.AutoConnect;
            lprQueue.Text = previous.LprQueue; byteCounting.Checked = previous.LprByteCounting;
        }
        PrinterSettings local = PrinterSettings.Local();
        TextBox pathText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, Dock = DockStyle.Bottom, Height = 64, TabStop = true, Text = "읽기/쓰기: " + (settingsPath ?? local.SettingsPath) + Environment.NewLine + "로그: " + local.LogsPath + Environment.NewLine + "EXE 기준 · 기존 위치 유지 · 저장 실패 시 경로 변경 없음" };
        Panel root = new Panel { Dock = DockStyle.Fill }; root.Controls.Add(panel); root.Controls.Add(pathText);
        EnableFields(); Controls.Add(root);
        SettingsTheme.Dialog(this, root, "01 연결 설정", connectAfterSave ? "독립 로컬 설정 | 저장 후 연결 결과는 별도 확인" : "독립 설정 콘솔 | 로컬 저장만 · 프린터 연결/제어 없음");
        // Filling in the previous values fired the change handlers, so the status is reset here to
        // show an untouched draft.
        draft.Text = "편집 초안 · 저장 전"; AcceptButton = save; SettingsTheme.Hint(port, "RAW에서만 포트 편집 가능. LPR은 515 고정입니다.");
    }

    internal async Task<bool> SaveDraftAsync(bool reportError = true)
    {
        // A second click or call while a save is running returns false without changing any state.
        if (saving) return false;
        saving = true; save.Enabled = false; SaveError = null;
        // Every input, including the auto checkbox, is frozen during the await so the draft cannot
        // change mid-save.
        Control[] inputs = { kind, share, address, port, lprQueue, byteCounting, driver, name, auto };
        foreach (Control c in inputs) c.Enabled = false;
        try
        {
            PrinterTarget next = DraftTarget; next.Validate();
            // 저장이 실제로 성공한 값만 이후 행동의 대상으로 채택한다.
            if (persist is not null) await persist(next);
            Target = next;
            draft.Text = persist is null ? "입력 확인 · 저장은 호출자에서 확인" : "로컬 설정 저장 확인";
            // saving is cleared before DialogResult is set, because setting it closes the form and
            // OnFormClosing would otherwise cancel that close.
            saving = false;
            DialogResult = DialogResult.OK;
            return true;
        }
        catch (Exception ex)
        {
            // DialogResult None keeps the form open so the user can correct the draft and save
            // again.
            SaveError = ex; Target = null; DialogResult = DialogResult.None;
            draft.Text = "저장 실패 · 입력 초안 유지 · 권한/대상 파일을 확인 후 다시 저장하세요.";
            if (reportError) UserResult.ShowError(this, ex, "설정 저장");
            return false;
        }
        finally
        {
            // Re-enabling every input would unlock fields the selected kind should disable, so
            // EnableFields is reapplied afterwards.
            saving = false;
            foreach (Control c in inputs) c.Enabled = true;
            EnableFields(); save.Enabled = true;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e) { if (saving) e.Cancel = true; base.OnFormClosing(e); }

    /// <summary>
    /// Shared enables only the share path. RAW enables address, driver, queue name and port. LPR
    /// enables address, driver, queue name, LPR queue and byte counting, with the port locked.
    /// </summary>
    void EnableFields()
    {
        share.Enabled = kind.SelectedIndex == 0;
        foreach (Control c in new Control[] { address, driver, name }) c.Enabled = kind.SelectedIndex != 0;
        port.Enabled = kind.SelectedIndex == 1;
        lprQueue.Enabled = byteCounting.Enabled = kind.SelectedIndex == 2;
        // LPR forces port 515. Switching back to RAW replaces 515 with 9100 but keeps any other
        // port; for example, 8000 stays 8000.
        if (kind.SelectedIndex == 2) port.Value = 515;
        else if (kind.SelectedIndex == 1 && port.Value == 515) port.Value = 9100;
    }
}
