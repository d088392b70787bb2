/*
 * Decides whether a printer connection already exists on this machine, and adds one only when that
 * is safe. PrinterTarget describes a shared-queue, raw TCP or LPR target and checks it.
 * ConnectionManager reads the installed printers through its backend and matches them against the
 * target. It then either reuses the single match or asks the backend to create a queue. Every
 * ambiguous case throws instead of adding a duplicate, and outcomes, creation intents and failures
 * go to the audit sink.
 */
using Microsoft.Win32;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

/// <summary>
/// Must run before any form is created, because the text-rendering default and DPI mode cannot
/// change once a window exists.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}

namespace ObviNix.PrintProbe
{
public record PrinterTarget(string Kind, string SharePath, string Address, int Port, string Driver, string QueueName, bool AutoConnect = true, string LprQueue = "", bool LprByteCounting = false)
{
    public static string NormalizeShare(string path)
    {
        var p = (path ?? "").Trim().TrimEnd('\\');
        // Trailing backslashes are trimmed first, so "\\pc\lab\" becomes "\\pc\lab". The pattern
        // then needs exactly one host, with no slash or whitespace, and one share name, so
        // "\\pc\lab\x" is rejected.
        if (!Regex.IsMatch(p, @"^\\\\[^\\/\s]+\\[^\\/]+$") || p.Any(char.IsControl)) throw new ArgumentException("공유 경로는 \\\\카운터PC\\프린터공유이름 형식이어야 합니다.");
        return p;
    }
    public void Validate()
    {
        if (Kind == "Shared") { NormalizeShare(SharePath); return; }
        if (Kind is not ("Tcp" or "Lpr")) throw new ArgumentException("지원 연결 방식은 Shared, Tcp 또는 Lpr입니다.");
        if (!IPAddress.TryParse(Address?.Trim(), out _)) throw new ArgumentException("TCP/IP 주소는 프린터의 IPv4 또는 IPv6 주소로 입력하세요.");
        // LPR targets must use port 515 and a queue name without whitespace or control characters;
        // the general range check below still applies to TCP.
        if (Kind == "Lpr") { if (Port != 515 || string.IsNullOrWhiteSpace(LprQueue) || LprQueue.Any(char.IsWhiteSpace) || LprQueue.Any(char.IsControl)) throw new ArgumentException("LPR 포트는 515이며, 공백 없는 실제 LPR 큐 이름을 입력해야 합니다."); }
        if (Port is < 1 or > 65535) throw new ArgumentException("포트는 1~65535여야 합니다.");
    }
    /// <summary>
    /// Creating a queue also needs a driver and a queue name, which reuse does not.
    /// </summary>
    public void ValidateCreation() { Validate(); if (Kind is "Tcp" or "Lpr" && (string.IsNullOrWhiteSpace(Driver) || string.IsNullOrWhiteSpace(QueueName))) throw new ArgumentException("새 TCP 프린터 연결에는 설치된 드라이버 이름과 새 큐 이름이 필요합니다."); }
}
public record InstalledPrinter(string Name, string Driver, string PortName, string SharePath, string Address, int Port, int Protocol, bool PortKnown, string LprQueue = "", bool LprByteCounting = false);
public record ConnectionResult(string QueueName, string Action, string Health, bool Created = false);

public sealed class ConnectionManager
{
    private IConnectionBackend backend; private IAudit audit;
    public ConnectionManager(IConnectionBackend backend, IAudit audit) { this.backend = backend; this.audit = audit; }
    /// <summary>
    /// Shared targets match on the trimmed share path, ignoring case. TCP rows need protocol 1 and
    /// the same port; LPR rows need protocol 2, the same queue (case-sensitive) and the same
    /// byte-counting flag. Both TCP and LPR rows also need a known port and an equal parsed IP
    /// address.
    /// </summary>
    public static InstalledPrinter[] Matches(PrinterTarget t, IEnumerable<InstalledPrinter> rows) { t.Validate(); return rows.Where(p => t.Kind == "Shared" ? string.Equals(p.SharePath.Trim().TrimEnd('\\'), PrinterTarget.NormalizeShare(t.SharePath), StringComparison.OrdinalIgnoreCase) : p.PortKnown && (t.Kind == "Tcp" ? p.Protocol == 1 && p.Port == t.Port : p.Protocol == 2 && string.Equals(p.LprQueue, t.LprQueue, StringComparison.Ordinal) && p.LprByteCounting == t.LprByteCounting) && IPAddress.TryParse(p.Address, out var a) && a.Equals(IPAddress.Parse(t.Address.Trim()))).ToArray(); }
    private static InstalledPrinter? Find(PrinterTarget target, InstalledPrinter[] rows)
    {
        var m = Matches(target, rows); if (m.Length > 1) throw new IOException("같은 대상의 연결이 여러 개입니다. 자동 추가하지 않습니다. 기존 큐를 직접 선택하세요.");
        if (m.Length == 1) return m[0];
        // An unknown port could hide a match, so creation is refused rather than risking a
        // duplicate.
        if (target.Kind is "Tcp" or "Lpr" && rows.Any(p => !p.PortKnown)) throw new IOException("기존 포트 정보를 모두 확인하지 못했습니다. 중복 연결을 피하기 위해 자동 추가를 중단합니다.");
        if (target.Kind is "Tcp" or "Lpr" && rows.Any(p => IPAddress.TryParse(p.Address, out var a) && a.Equals(IPAddress.Parse(target.Address.Trim())))) throw new IOException("같은 IP의 기존 연결이 있지만 포트 또는 프로토콜이 다릅니다. 새로 추가하지 않고 기존 큐를 직접 선택하도록 합니다.");
        return null;
    }
    private ConnectionResult Reuse(InstalledPrinter p, string action, bool created = false)
    {
        string health;
        try { this.backend.CheckExisting(p.Name); health = "기존 큐 조회 성공. 실제 통신·출력은 시험 필요"; }
        catch (Exception e) { health = "기존 연결 조회 오류: " + e.Message + ". " + (created ? "새 연결은 추가됐으나 상태는 미확인입니다." : "새 연결을 추가하지 않았습니다."); }
        this.audit.Write("connection-result", new { p.Name, Action = action, Health = health, Created = created }); return new(p.Name, action, health, created);
    }
    public ConnectionResult Ensure(PrinterTarget target)
    {
        target.Validate(); var rows = this.backend.Inventory(); var existing = Find(target, rows); if (existing is not null) return Reuse(existing, "기존 연결 사용");
        // A queue name already used by any printer, ignoring case, stops creation so that no
        // existing printer is altered.
        target.ValidateCreation(); if (target.Kind is "Tcp" or "Lpr" && rows.Any(p => string.Equals(p.Name, target.QueueName.Trim(), StringComparison.OrdinalIgnoreCase))) throw new IOException("새 큐 이름이 다른 프린터에 사용 중입니다. 기존 프린터를 변경하지 않습니다.");
        this.audit.Write("connection-create-intent", new { target.Kind, target.SharePath, target.Address, target.Port, target.Driver, target.QueueName, LprQueue = target.LprQueue, LprByteCounting = target.LprByteCounting });
        // The inventory is read again after the intent is logged, so a connection that appeared
        // meanwhile is reused instead of duplicated.
        existing = Find(target, this.backend.Inventory()); if (existing is not null) return Reuse(existing, "기존 연결 사용 재확인");
        try { this.backend.Create(target); }
        catch (Exception e)
        {
            try { this.audit.Write("connection-create-failed", new { Error = e.Message, AutomaticReinstallAttempted = false }); }
            catch (Exception log) { throw new AggregateException("연결 추가와 실패 기록 모두 실패했습니다. Windows 목록을 확인하세요. 자동 재시도하지 않습니다.", e, log); }
            throw new IOException("연결 추가 실패. 권한·공유 접근·설치된 드라이버를 확인하세요. 자동 재시도나 기존 연결 삭제는 하지 않습니다. " + e.Message, e);
        }
        // Creation counts only once the new queue appears as a unique match; duplicates still
        // throw from Find.
        existing = Find(target, this.backend.Inventory()) ?? throw new IOException("추가 요청 후 대상 큐를 확인하지 못했습니다. Windows 프린터 목록을 확인하세요. 자동으로 다시 설치하지 않습니다.");
        return Reuse(existing, "없어서 새 연결 추가", true);
    }
}
}
