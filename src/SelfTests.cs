/*
 * Runs a fixed list of self-checks against Probe and ConnectionManager, using in-memory backends
 * in place of a real spooler and printer inventory. Each case runs through one shared delegate
 * that records a pass, or a failure with its message, in a single results list and bumps a failure
 * counter. DiscoveryTests.Run gets the same delegate, so its cases land in the same list and
 * count. A JSON summary is then written to the output path. The exit code is 0 only when no case
 * failed.
 */
using System.Text.Json;

namespace ObviNix.PrintProbe;

internal static class SelfTests
{
    public static int Run(string output)
    {
        var results = new List<object>(); var failed = 0;
        // The lambda captures results and failed by closure, so cases are recorded in run order.
        // Any exception a case throws, including one from Assert, becomes a failure entry and
        // never stops later cases.
        Action<string, Action> test = (name, action) => { try { action(); results.Add(new { name, passed = true }); } catch (Exception ex) { failed++; results.Add(new { name, passed = false, error = ex.Message }); } };
        // Start on an empty, unpaused queue is expected to pause it and set Started.
        test("빈 큐 시작과 보류 확인", () => { var p = new Fake(); var w = new Probe(p, new Audit()); w.Start(); Assert(w.Started && p.Paused); });
        // These three cases check that Start refuses when the queue already has a job, is already
        // paused, or the audit write fails. Pauses == 0 proves the refusal happened before the
        // queue was touched.
        test("기존 작업이 있는 큐 거부", () => { var p = new Fake { Jobs = new[] { Job() } }; Throws(() => new Probe(p, new Audit()).Start()); Assert(p.Pauses == 0); });
        test("원래 보류된 큐 변경 거부", () => { var p = new Fake { Paused = true }; Throws(() => new Probe(p, new Audit()).Start()); Assert(p.Pauses == 0); });
        test("로그 실패 시 변경 전 차단", () => { var p = new Fake(); Throws(() => new Probe(p, new Audit { Fail = true }).Start()); Assert(p.Pauses == 0); });
        // The ReleaseSingle refusals share one check: Resumes == 0 shows the queue was never
        // resumed. The cases are an unconfirmed flag (false), two jobs, a job whose submitted
        // value differs from the approved one, and a job with a nonzero status.
        test("격리 미확인 승인 거부", () => { var p = new Fake(); var w = new Probe(p, new Audit()); w.Start(); p.Jobs = new[] { Job(1,0) }; Throws(() => w.ReleaseSingle(Job(1,0),false)); Assert(p.Resumes == 0); });
        test("다중 작업 큐 승인 거부", () => { var p = new Fake(); var w = new Probe(p, new Audit()); w.Start(); p.Jobs = new[] { Job(1,0), Job(2,0) }; Throws(() => w.ReleaseSingle(Job(1,0),true)); Assert(p.Resumes == 0); });
        test("동일 ID 다른 작업 거부", () => { var p = new Fake(); var w = new Probe(p, new Audit()); w.Start(); p.Jobs = new[] { Job(1,0,"new") }; Throws(() => w.ReleaseSingle(Job(1,0),true)); Assert(p.Resumes == 0); });
        test("수신 중 작업 승인 거부", () => { var p = new Fake(); var w = new Probe(p, new Audit()); w.Start(); p.Jobs = new[] { Job(1,8) }; Throws(() => w.ReleaseSingle(p.Jobs[0],true)); Assert(p.Resumes == 0); });
        // The normal path resumes exactly once and leaves the queue paused again, because the
        // fake's Read clears the jobs once a resume has happened.
        test("단일 작업 전송 후 재보류", () => { var p = new Fake(); var w = new Probe(p, new Audit()); w.Start(); p.Jobs = new[] { Job(1,0) }; w.ReleaseSingle(Job(1,0),true); Assert(p.Paused && p.Resumes == 1); });
        // FailResume makes ResumeQueue throw after counting the call, so Paused never clears. The
        // second ReleaseSingle must also throw without another resume, so Resumes stays at 1.
        test("전송 실패 이후 중복 승인 거부", () => { var p = new Fake { FailResume = true }; var w = new Probe(p, new Audit()); w.Start(); p.Jobs = new[] { Job(1,0) }; Throws(() => w.ReleaseSingle(Job(1,0),true)); Throws(() => w.ReleaseSingle(Job(1,0),true)); Assert(p.Resumes == 1 && p.Paused); });
        // NewArrival appends a second job on resume, and Read then never empties the queue. The
        // release must abort and leave both jobs in place with the queue paused.
        test("새 작업 감지 시 중단 및 재보류", () => { var p = new Fake { NewArrival = true }; var w = new Probe(p, new Audit()); w.Start(); p.Jobs = new[] { Job(1,0) }; Throws(() => w.ReleaseSingle(Job(1,0),true)); Assert(p.Paused && p.Jobs.Length == 2); });
        // SpoolComplete = false keeps the job in the queue, and a zero timeout expires at once.
        // ReleaseSingle is expected to return without throwing, re-pause the queue and write a
        // "release-timeout" audit event.
        test("시간 초과 시 재보류 및 재시도 없음", () => { var p = new Fake { SpoolComplete = false }; var log = new Audit(); var w = new Probe(p, log); w.Start(); p.Jobs = new[] { Job(1,0) }; w.ReleaseSingle(Job(1,0),true,TimeSpan.Zero); Assert(p.Paused && log.Events.Contains("release-timeout")); });
        test("대기 작업 있으면 복구 거부", () => { var p = new Fake(); var w = new Probe(p, new Audit()); w.Start(); p.Jobs = new[] { Job(1,0) }; Throws(w.RestoreEmpty); Assert(p.Resumes == 0); });
        test("빈 큐 정상 복구", () => { var p = new Fake(); var w = new Probe(p, new Audit()); w.Start(); w.RestoreEmpty(); Assert(!w.Started && !p.Paused); });
        test("선택 작업만 취소", () => { var p = new Fake(); var w = new Probe(p, new Audit()); w.Start(); p.Jobs = new[] { Job(1,0), Job(2,0) }; w.Delete(Job(1,0)); Assert(p.Jobs.Length == 1 && p.Jobs[0].Id == 2); });
        // FailPause is set only after Start so the initial pause succeeds. The re-pause after
        // release then fails, which must leave Uncertain set.
        test("재보류 실패 불명확 상태 기록", () => { var p = new Fake(); var w = new Probe(p, new Audit()); w.Start(); p.Jobs = new[] { Job(1,0) }; p.FailPause = true; Throws(() => w.ReleaseSingle(Job(1,0),true)); Assert(w.Uncertain); });
        // Connection cases: an existing shared row is matched by path, not by name. The path check
        // ignores case and a trailing separator. An offline row is still reused, with the fault
        // reported through Health. A missing or different path creates exactly one row.
        test("기존 공유 연결 이름이 달라도 경로로 재사용", () => { var p = new Connections(); p.Rows = new[]{ Shared() }; var result = new ConnectionManager(p,new Audit()).Ensure(SharedTarget()); Assert(p.Creates == 0 && result.QueueName == "existing friendly name"); });
        test("공유 경로 대소문자와 끝 구분자 정규화", () => { var p = new Connections(); p.Rows = new[]{ Shared(@"\\counter\print\") }; new ConnectionManager(p,new Audit()).Ensure(SharedTarget()); Assert(p.Creates == 0); });
        test("기존 공유 연결 오프라인이어도 추가 안함", () => { var p = new Connections(){Offline=true}; p.Rows = new[]{ Shared() }; var result = new ConnectionManager(p,new Audit()).Ensure(SharedTarget()); Assert(p.Creates == 0 && result.Health.Contains("오류")); });
        test("공유 연결 없을 때 한 번만 추가", () => { var p = new Connections(); new ConnectionManager(p,new Audit()).Ensure(SharedTarget()); Assert(p.Creates == 1); });
        test("다른 공유 경로는 동일 대상으로 오인하지 않음", () => { var p = new Connections(); p.Rows = new[]{Shared(@"\\OTHER\Print")}; new ConnectionManager(p,new Audit()).Ensure(SharedTarget()); Assert(p.Creates == 1); });
        // A failed inventory read must throw rather than count as "no printers", so Create is
        // never reached.
        test("목록 조회 실패시 부재로 간주하지 않음", () => { var p = new Connections{InventoryFails=true}; Throws(() => new ConnectionManager(p,new Audit()).Ensure(SharedTarget())); Assert(p.Creates==0); });
        test("같은 대상 복수 연결은 자동 추가 안함", () => { var p=new Connections(); p.Rows=new[]{Shared(),Shared()}; Throws(()=>new ConnectionManager(p,new Audit()).Ensure(SharedTarget())); Assert(p.Creates==0); });
        // ConcurrentArrival makes the second Inventory call return a matching row. Creates == 0
        // therefore shows Ensure reads the inventory again just before creating and reuses what
        // appeared.
        test("추가 직전 나타난 공유 연결 재사용", () => { var p=new Connections{ConcurrentArrival=true}; new ConnectionManager(p,new Audit()).Ensure(SharedTarget()); Assert(p.Creates==0); });
        // Creates == 1 with CreateFails shows a failed create is attempted once and not retried.
        test("연결 추가 실패 자동 재시도 안함", () => { var p=new Connections{CreateFails=true}; Throws(()=>new ConnectionManager(p,new Audit()).Ensure(SharedTarget())); Assert(p.Creates==1); });
        // The `with` copies clear Driver and QueueName, so reuse can rest only on address, port
        // and protocol.
        test("기존 TCP IP와 RAW 포트 일치시 재사용", () => { var p=new Connections(); p.Rows=new[]{Tcp()}; new ConnectionManager(p,new Audit()).Ensure(TcpTarget() with{Driver="",QueueName=""}); Assert(p.Creates==0); });
        test("같은 이름 다른 IP는 덮어쓰지 않음", () => { var p=new Connections(); p.Rows=new[]{Tcp("new queue","192.0.2.99")}; Throws(()=>new ConnectionManager(p,new Audit()).Ensure(TcpTarget())); Assert(p.Creates==0); });
        test("기존 포트 미확인시 TCP 추가 차단", () => { var p=new Connections(); p.Rows=new[]{Tcp() with{Address="",PortKnown=false}}; Throws(()=>new ConnectionManager(p,new Audit()).Ensure(TcpTarget())); Assert(p.Creates==0); });
        test("TCP 부재시 설치 드라이버 정보로 추가", () => { var p=new Connections(); new ConnectionManager(p,new Audit()).Ensure(TcpTarget()); Assert(p.Creates==1); });
        // Matches is static. A different port (9200) or protocol value 2 must give no match for a
        // RAW target on port 9100.
        test("RAW 포트가 다르면 다른 연결로 판단", () => Assert(ConnectionManager.Matches(TcpTarget(),new[]{Tcp("existing tcp","192.0.2.20",9200,1)}).Length==0));
        test("LPR을 RAW 연결로 오인하지 않음", () => Assert(ConnectionManager.Matches(TcpTarget(),new[]{Tcp("existing tcp","192.0.2.20",9100,2)}).Length==0));
        test("같은 IP 다른 포트의 기존 큐도 중복 추가 방지", () => { var p=new Connections(); p.Rows=new[]{Tcp("existing tcp","192.0.2.20",9200,1)}; Throws(()=>new ConnectionManager(p,new Audit()).Ensure(TcpTarget())); Assert(p.Creates==0); });
        test("연결 로그 실패시 생성 안함", () => { var p=new Connections(); Throws(()=>new ConnectionManager(p,new Audit{Fail=true}).Ensure(SharedTarget())); Assert(p.Creates==0); });
        // Reads == 0 shows the share path is validated before any inventory read.
        test("잘못된 공유 경로 변경 전 거부", () => { var p=new Connections(); Throws(()=>new ConnectionManager(p,new Audit()).Ensure(SharedTarget() with{SharePath="printer"})); Assert(p.Creates==0 && p.Reads==0); });
        // The script-like text in the path is treated as plain data: validation passes and one row
        // is created.
        test("대상 데이터의 스크립트 문자도 코드로 평가하지 않음", () => { var p=new Connections(); new ConnectionManager(p,new Audit()).Ensure(SharedTarget() with{SharePath=@"\\COUNTER\$(test)"}); Assert(p.Creates==1); });
        test("LPR existing reuse", () => { var p=new Connections(); p.Rows=new[]{Lpr()}; new ConnectionManager(p,new Audit()).Ensure(LprTarget() with{Driver="",QueueName=""}); Assert(p.Creates==0); });
        // The created LPR row must keep the target's queue name, as copied by Connections.Create.
        test("LPR missing creates once", () => { var p=new Connections(); new ConnectionManager(p,new Audit()).Ensure(LprTarget()); Assert(p.Creates==1 && p.Rows.Single().LprQueue=="print"); });
        test("LPR empty queue rejected before inventory", () => { var p=new Connections(); Throws(()=>new ConnectionManager(p,new Audit()).Ensure(LprTarget() with{LprQueue=""})); Assert(p.Creates==0&&p.Reads==0); });
        test("LPR queue whitespace rejected", () => Throws(()=>(LprTarget() with{LprQueue="two names"}).Validate()));
        test("LPR nonstandard port rejected", () => Throws(()=>(LprTarget() with{Port=9100}).Validate()));
        test("LPR other queue blocks creation", () => { var p=new Connections(); p.Rows=new[]{Lpr() with{LprQueue="other"}}; Throws(()=>new ConnectionManager(p,new Audit()).Ensure(LprTarget())); Assert(p.Creates==0); });
        // "PRINT" does not match "print", so the LPR queue name comparison is case-sensitive.
        test("LPR queue case preserved", () => Assert(ConnectionManager.Matches(LprTarget(),new[]{Lpr() with{LprQueue="PRINT"}}).Length==0));
        test("LPR byte counting conflict blocks creation", () => { var p=new Connections(); p.Rows=new[]{Lpr() with{LprByteCounting=true}}; Throws(()=>new ConnectionManager(p,new Audit()).Ensure(LprTarget())); Assert(p.Creates==0); });
        test("RAW existing not replaced by LPR", () => { var p=new Connections(); p.Rows=new[]{Tcp()}; Throws(()=>new ConnectionManager(p,new Audit()).Ensure(LprTarget())); Assert(p.Creates==0); });
        test("LPR offline not replaced", () => { var p=new Connections{Offline=true}; p.Rows=new[]{Lpr()}; var r=new ConnectionManager(p,new Audit()).Ensure(LprTarget()); Assert(p.Creates==0&&r.Health.Contains("오류")); });
        // ToTarget on a discovered LPR candidate must leave LprQueue empty instead of filling in a
        // default.
        test("LPR candidate does not guess queue", () => { var t=new NetworkPrinter("Lpr","192.0.2.20","candidate","","",515,"test").ToTarget(); Assert(t.Kind=="Lpr"&&t.Port==515&&t.LprQueue==""); });
        DiscoveryTests.Run(test);
        // The summary holds the total, passed and failed counts, a boundary note and every
        // per-case entry, in indented form.
        File.WriteAllText(output,JsonSerializer.Serialize(new{total=results.Count,passed=results.Count-failed,failed,boundary="fake backend only",results},new JsonSerializerOptions{WriteIndented=true}));
        return failed==0?0:1;
    }
    /// <summary>
    /// Only id, status and submitted vary between cases. Job equality checks in the release cases
    /// rely on the other fields staying the same.
    /// </summary>
    private static PrintJob Job(uint id=1,uint status=0,string submitted="2026-10-06T00:00:00Z")=>new(id,"test","user",status,1,0,123,submitted,"흑백","단면","1");
    private static PrinterTarget SharedTarget()=>new("Shared",@"\\COUNTER\Print","",9100,"","",true,"", false);
    private static PrinterTarget TcpTarget()=>new("Tcp","","192.0.2.20",9100,"driver","new queue",true,"", false);
    private static InstalledPrinter Shared(string path=@"\\COUNTER\Print")=>new("existing friendly name","driver","share-port",path,"",0,0,true,"", false);
    private static InstalledPrinter Tcp(string name="existing tcp",string address="192.0.2.20",int port=9100,int protocol=1)=>new(name,"driver","port","",address,port,protocol,true,"", false);
    internal static PrinterTarget LprTarget()=>new("Lpr","","192.0.2.20",515,"driver","new queue",true,"print", false);
    /// <summary>
    /// LPR rows reuse the TCP helper with port 515 and protocol value 2, the same pairing
    /// Connections.Create produces.
    /// </summary>
    internal static InstalledPrinter Lpr()=>Tcp("existing tcp","192.0.2.20",515,2) with{LprQueue="print"};
    private static void Assert(bool b){if(!b)throw new Exception("assertion failed");}
    /// <summary>
    /// The bare catch accepts any exception, including one thrown by Assert inside the action. It
    /// fails only when the action completes normally.
    /// </summary>
    private static void Throws(Action a)
    {
        try
        {
            a();
        }
        catch
        {
            return;
        }
        throw new Exception("expected rejection");
    }
    /// <summary>
    /// With Fail set, Write throws before recording, so nothing reaches Events.
    /// </summary>
    private sealed class Audit : IAudit {
        public List<string> Events = new(); public bool Fail;
        public void Write(string kind, object data)
        {
            if (Fail) throw new IOException("audit failed"); Events.Add(kind);
        }
    }
    private sealed class Fake:IPrinterBackend {
        public bool Paused,FailPause,FailResume,SpoolComplete=true,NewArrival;public int Pauses,Resumes,Deletes;public PrintJob[] Jobs=Array.Empty<PrintJob>();
        /// <summary>
        /// Read clears the jobs only when the queue is unpaused, at least one resume has happened,
        /// spooling is complete and no new job arrived. This stands in for a released job
        /// finishing. The paused state is reported as 1 or 0.
        /// </summary>
        public QueueState Read(){if(!Paused&&Resumes>0&&SpoolComplete&&!NewArrival)Jobs=Array.Empty<PrintJob>();return new("test","fake","port",(uint)(Paused?1:0),Jobs);}
        /// <summary>
        /// The counter goes up before the failure check, so failed pauses still count. Paused is
        /// set only on success.
        /// </summary>
        public void PauseQueue(){Pauses++;if(FailPause)throw new IOException("pause failed");Paused=true;}
        public void ResumeQueue(){Resumes++;if(FailResume)throw new IOException("resume ambiguous");Paused=false;if(NewArrival)Jobs=[.. Jobs, Job(2)];}
        /// <summary>
        /// ResumeJob does nothing. DeleteJob removes only jobs with the given id.
        /// </summary>
        public void ResumeJob(uint id){} public void DeleteJob(uint id){Deletes++;Jobs=Jobs.Where(j=>j.Id!=id).ToArray();}
    }
    private sealed class Connections:IConnectionBackend {
        public bool Offline,InventoryFails,CreateFails,ConcurrentArrival;public int Creates,Reads;public InstalledPrinter[] Rows=Array.Empty<InstalledPrinter>();
        /// <summary>
        /// Reads counts every call, including failed ones. ConcurrentArrival swaps in a shared row
        /// on exactly the second read.
        /// </summary>
        public InstalledPrinter[] Inventory(){Reads++;if(InventoryFails)throw new IOException("inventory failed");if(ConcurrentArrival&&Reads==2)Rows=new[]{Shared()};return Rows;}
        /// <summary>
        /// Create appends a row shaped like the target. LPR targets always get port 515 and
        /// protocol value 2 with the target's queue and byte-counting flag. Other non-shared
        /// targets get protocol value 1 on the target's port.
        /// </summary>
        public void Create(PrinterTarget t){Creates++;if(CreateFails)throw new IOException("create failed");Rows=[.. Rows, t.Kind=="Shared"?Shared(t.SharePath):t.Kind=="Lpr"?Tcp(t.QueueName,t.Address,515,2)with{LprQueue=t.LprQueue,LprByteCounting=t.LprByteCounting}:Tcp(t.QueueName,t.Address,t.Port,1)];}
        /// <summary>
        /// Offline makes every existence check throw. The offline cases expect Ensure to report
        /// this through Health rather than fail.
        /// </summary>
        public void CheckExisting(string name)
        {
            if (Offline) throw new IOException("offline");
        }
    }
}
