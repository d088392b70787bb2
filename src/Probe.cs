/*
 * Runs a controlled print test on one queue through an IPrinterBackend and writes an audit event
 * around every state change. Start pauses a queue that is unpaused and empty. Delete,
 * ReleaseSingle and RestoreEmpty then require that held state, and RestoreEmpty resumes the queue
 * and ends the session. Uncertain is set before each pause or resume and cleared only after a
 * re-read confirms the result. A throw in between therefore leaves it true, and Start refuses to
 * run again.
 */
using System.Diagnostics;

namespace ObviNix.PrintProbe;

public sealed class Probe
{
    IPrinterBackend printer; IAudit audit;
    public bool Started { get; private set; }
    public bool Uncertain { get; private set; }
    public string? ApprovedIdentity { get; private set; }

    public Probe(IPrinterBackend printer, IAudit audit)
    {
        this.printer = printer; this.audit = audit;
    }

    public void Start()
    {
        if (Started || Uncertain) throw new InvalidOperationException("이미 시험 중이거나 복구 확인이 필요한 상태입니다.");
        QueueState before = printer.Read();
        if (before.Paused || before.Jobs.Length != 0)
            throw new InvalidOperationException("원래 정상 상태이고 작업이 0건인 큐에서만 시험을 시작할 수 있습니다.");
        audit.Write("hold-intent", new { before.Name, before.Driver, before.Port, before.Paused });
        Uncertain = true;
        printer.PauseQueue();
        if (!printer.Read().Paused) throw new IOException("큐 보류 확인 실패. Windows 인쇄 대기열 상태를 확인하세요.");
        Started = true; Uncertain = false; audit.Write("hold-confirmed", new { before.Name });
    }

    public QueueState Read() => printer.Read();

    public void EnsureHeld()
    {
        if (!Started) throw new InvalidOperationException("시험 큐를 먼저 보류하세요.");
        audit.Write("hold-again-intent", new { });
        Uncertain = true;
        printer.PauseQueue();
        if (!printer.Read().Paused) throw new IOException("큐 보류 실패");
        Uncertain = false;
        audit.Write("hold-again-confirmed", new { });
    }

    void RequireHeld()
    {
        if (!Started) throw new InvalidOperationException("시험 시작 후에만 사용할 수 있습니다.");
        if (!printer.Read().Paused) throw new InvalidOperationException("큐가 보류 상태가 아닙니다. 다시 보류한 뒤 확인하세요.");
    }

    public void Delete(PrintJob expected)
    {
        RequireHeld();
        PrintJob? found = printer.Read().Jobs.SingleOrDefault(j => j.Id == expected.Id);
        // Matching Id alone is not enough; Identity must match too. A job that has vanished yields
        // null, which differs from any non-null expected identity, so the call is rejected.
        if (found?.Identity != expected.Identity) throw new InvalidOperationException("선택한 작업이 바뀌었습니다. 다시 조회하세요.");
        audit.Write("delete-intent", new { found.Id, found.Submitted });
        printer.DeleteJob(found.Id);
        audit.Write("delete-requested", new { found.Id });
    }

    public void ReleaseSingle(PrintJob expected, bool isolated, TimeSpan? timeout = null)
    {
        // isolated is the caller's confirmation that the queue is isolated, and it is checked
        // before the printer is queried at all.
        if (!isolated) throw new InvalidOperationException("시험 큐 격리와 신규 제출 중단을 확인해야 합니다.");
        RequireHeld();
        QueueState current = printer.Read();
        if (current.Jobs.Length != 1 || current.Jobs[0].Identity != expected.Identity)
            throw new InvalidOperationException("선택한 작업이 유일한 1건인 경우에만 출력 시험이 가능합니다.");
        PrintJob job = current.Jobs[0];
        if (job.Spooling) throw new InvalidOperationException("문서 수신 중입니다. 수신 완료 후 다시 시도하세요.");
        // ApprovedIdentity is recorded before anything is resumed and is never cleared in this
        // class, so the same job cannot be released twice even after a failure.
        if (ApprovedIdentity == job.Identity) throw new InvalidOperationException("이미 출력 시험을 요청한 작업입니다. 자동 재시도하지 않습니다.");
        audit.Write("single-release-intent", new {
            job.Id, job.Submitted, job.Pages, job.ColorMode, job.Duplex, job.Copies,
            note = "큐 전체 재개. 격리 시험 전용. 원자적 작업별 통제 아님."
        });
        ApprovedIdentity = job.Identity;
        try
        {
            // The job is resumed first, and the queue is re-read while still paused. The whole
            // queue is resumed only once it still holds exactly this one job.
            printer.ResumeJob(job.Id);
            current = printer.Read();
            if (!current.Paused || current.Jobs.Length != 1 || current.Jobs[0].Identity != job.Identity)
                throw new InvalidOperationException("출력 직전 큐가 변했습니다. 시험을 중단합니다.");
            printer.ResumeQueue();
            audit.Write("queue-resumed-experimental", new { job.Id });
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Polls every 200 ms until the timeout, 20 s by default, giving roughly 100 reads. A
            // foreign job throws, while a vanished or Sent job returns early. On timeout the
            // method logs and falls through to the finally block.
            while (stopwatch.Elapsed < (timeout ?? TimeSpan.FromSeconds(20)))
            {
                QueueState observed = printer.Read();
                if (observed.Jobs.Any(candidate => candidate.Identity != job.Identity))
                    throw new IOException("새 작업 유입 감지. 큐를 다시 보류합니다. 실물 출력 여부를 확인하세요.");
                PrintJob? direct = observed.Jobs.SingleOrDefault();
                if (direct is null || direct.Sent)
                {
                    audit.Write("spooler-observation", new
                    {
                        job.Id,
                        result = direct is null ? "큐에서 사라짐" : "전송 완료 표시",
                        paperResult = "미확인"
                    });
                    return;
                }
                Thread.Sleep(200);
            }
            audit.Write("release-timeout", new { job.Id, paperResult = "미확인", recovered = false });
        }
        finally
        {
            // Runs on success, timeout or exception alike. It makes up to three pause attempts,
            // waiting 100 ms after each failure. If all three fail, Uncertain stays true and the
            // thrown IOException replaces any exception from the try block.
            Exception? failure = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try { printer.PauseQueue(); if (!printer.Read().Paused) throw new IOException("큐가 보류되지 않았습니다."); failure = null; break; }
                catch (Exception ex) { failure = ex; Thread.Sleep(100); }
            }
            Uncertain = failure is not null;
            if (failure is not null) throw new IOException("큐 재보류 실패. Windows 대기열에서 즉시 일시정지하고 실물 출력 여부를 확인하세요.", failure);
            audit.Write("queue-held-after-experiment", new { job.Id });
        }
    }

    public void RestoreEmpty()
    {
        RequireHeld();
        if (printer.Read().Jobs.Length != 0) throw new InvalidOperationException("작업이 남아 있습니다. 큐를 재개하지 않습니다. 시험 작업을 먼저 개별 취소하세요.");
        audit.Write("restore-intent", new { queueEmpty = true });
        // The second emptiness check catches a job that arrived while the intent was being
        // written.
        if (printer.Read().Jobs.Length != 0) throw new InvalidOperationException("새 작업이 들어왔습니다. 복구를 중단합니다.");
        Uncertain = true;
        printer.ResumeQueue();
        if (printer.Read().Paused) throw new IOException("원상 복구 확인 실패");
        // Clearing Started allows a new Start on this instance.
        Started = false; Uncertain = false;
        audit.Write("restored", new { });
    }
}
