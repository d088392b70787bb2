/*
 * Finds printer candidates on a LAN range. NetworkDiscovery.Scan walks every host from
 * LanRange.Hosts and asks the injected INetworkProbe which of ports 445, 9100, 631 and 515 accept
 * a TCP connection, recording each open printing port as a candidate. Hosts with 445 open also get
 * a share lookup, which WindowsNetworkProbe runs in a separate run of the current executable and
 * reads back from a JSON file. Failures for a host become diagnostic notes instead of aborting the
 * scan, and caller cancellation yields a partial report.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ObviNix.PrintProbe;

public sealed class WindowsNetworkProbe : INetworkProbe
{
    /// <summary>
    /// Binds the socket to the adapter's address with an ephemeral port so the connection leaves
    /// through that adapter. A socket error or the 650 ms timeout returns false, while cancellation
    /// of the caller's own token propagates.
    /// </summary>
    public async Task<bool> PortOpen(string local, string host, int port, CancellationToken token)
    {
        using var client = new TcpClient(new IPEndPoint(IPAddress.Parse(local), 0));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(650);
        try { await client.ConnectAsync(IPAddress.Parse(host), port, timeout.Token); return true; }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
        catch (SocketException) { return false; }
    }

    public async Task<ShareReport> Shares(string host, CancellationToken token)
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "logs", "discovery"); Directory.CreateDirectory(dir);
        // A GUID in the name keeps parallel lookups for the same host from sharing a result file.
        var result = Path.Combine(dir, $"share-{host}-{Guid.NewGuid():N}.json");
        var arguments = new[] { "--discover-shares", host, result };
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("공유 조회 프로세스 시작 실패");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(6_000);
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree and then waits so it has exited before disposal. A
            // caller cancel is rethrown, while a plain timeout becomes an empty report with a
            // note.
            if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(); }
            token.ThrowIfCancellationRequested();
            return new ShareReport([], "공유 조회 제한시간 초과. 프린터 없음으로 판정하지 않음");
        }
        return File.Exists(result)
            ? JsonSerializer.Deserialize<ShareReport>(File.ReadAllText(result)) ?? new ShareReport([], "응답 형식 오류")
            : new ShareReport([], "공유 조회 결과 없음");
    }
}
public sealed class NetworkDiscovery(INetworkProbe probe)
{
    INetworkProbe probe = probe;
    public async Task<DiscoveryReport> Scan(LanAdapter adapter, string start, string end, IProgress<string>? progress, CancellationToken token)
    {
        var hosts = LanRange.Hosts(adapter, start, end);
        var found = new System.Collections.Concurrent.ConcurrentBag<NetworkPrinter>(); var notes = new System.Collections.Concurrent.ConcurrentBag<string>();
        var checkedHosts = 0; using var shareLimit = new SemaphoreSlim(4);
        try
        {
            await Parallel.ForEachAsync(hosts, new ParallelOptions { MaxDegreeOfParallelism = 24, CancellationToken = token }, async (host, ct) =>
            {
                try
                {
                    // Results follow the array order, so ports[0] is 445, ports[1] is 9100,
                    // ports[2] is 631 and ports[3] is 515.
                    var ports = await Task.WhenAll(new[] { 445, 9100, 631, 515 }.Select(port => probe.PortOpen(adapter.Address, host, port, ct)));
                    if (ports[1]) found.Add(new("Tcp", host, "RAW 프린터 후보", "", "", 9100, "9100 포트 응답. 프린터 모델·출력 가능 여부 미확인"));
                    if (ports[2]) found.Add(new("Ipp", host, "IPP 서비스 후보", "", "", 631, "631 포트 응답. 현 시험본 자동 연결 미지원"));
                    if (ports[3]) found.Add(new("Lpr", host, "LPR 서비스 후보", "", "", 515, "515 포트 응답. 선택 후 실제 LPR 큐 이름·드라이버 입력 필요"));
                    if (ports[0])
                    {
                        // At most four share lookups run at once, even though up to 24 hosts are
                        // probed in parallel.
                        await shareLimit.WaitAsync(ct);
                        try { var shares = await probe.Shares(host, ct); foreach (var printer in shares.Printers) found.Add(printer); if (shares.Error is not null) notes.Add($"{host}: {shares.Error}"); }
                        finally { shareLimit.Release(); }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { notes.Add($"{host}: {e.Message}"); }
                // A cancelled host rethrows above, so only finished hosts are counted.
                var current = Interlocked.Increment(ref checkedHosts); progress?.Report($"{current}/{hosts.Length} 주소 확인 · 발견 {found.Count}건 · 공유 조회 오류 {notes.Count}건");
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        // The share path is uppercased in the key so entries differing only in case collapse.
        // Sorting by numeric address puts .9 before .10.
        var unique = found.DistinctBy(p => $"{p.Kind}/{p.Address}/{p.SharePath.ToUpperInvariant()}/{p.Port}").OrderBy(p => LanRange.Number(p.Address)).ThenBy(p => p.Kind).ToArray();
        return new DiscoveryReport(adapter.Address, start, end, checkedHosts, token.IsCancellationRequested, unique, notes.Order().ToArray());
    }
}
