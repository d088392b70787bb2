/*
 * Reads and controls Windows print queues through winspool calls, turning native printer and job
 * records into the PrintJob and QueueState records. Every query goes through Buffer. Buffer asks
 * the API for the size it needs, allocates unmanaged memory, retries if that size grows, and frees
 * the memory once the read callback has copied the data into managed objects. Each instance method
 * opens a fresh handle to the named queue through Handle and closes it afterwards, so no native
 * state outlives a call. The static Names and SharedAt list local and connected printers, or the
 * shares on an IPv4 host.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ObviNix.PrintProbe;

public record PrintJob(uint Id, string Document, string User, uint Status, uint Pages, uint Printed,
    uint Bytes, string Submitted, string ColorMode, string Duplex, string Copies)
{
    /// <summary>
    /// Joins id, submit time, user and document with slashes, so Id 7, Submitted s, User u and
    /// Document d give 7/s/u/d.
    /// </summary>
    public string Identity => $"{Id}/{Submitted}/{User}/{Document}";
    public bool Spooling => (Status & 0x8) != 0;
    /// <summary>
    /// True when either bit of the mask 0x1080 is set in Status.
    /// </summary>
    public bool Sent => (Status & 0x1080) != 0;
}

public record QueueState(string Name, string Driver, string Port, uint Status, PrintJob[] Jobs)
{
    public bool Paused => (Status & 0x1) != 0;
}

public sealed class NativePrinter : IPrinterBackend
{
    /// <summary>
    /// The queue name is passed to OpenPrinter2 on every call; no handle is kept between calls.
    /// </summary>
    string Queue;
    public NativePrinter(string name) => Queue = name;

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool EnumPrinters(uint flags, string? name, uint level, nint buffer, uint bytes, out uint needed, out uint count);
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string name, out nint handle, ref Defaults defaults);
    [DllImport("winspool.drv", EntryPoint = "OpenPrinter2W", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter2(string name, out nint handle, ref Defaults defaults, ref Options options);
    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    static extern bool ClosePrinter(nint handle);
    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetPrinter(nint handle, uint level, nint buffer, uint bytes, out uint needed);
    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool EnumJobs(nint handle, uint first, uint count, uint level, nint buffer, uint bytes, out uint needed, out uint returned);
    [DllImport("winspool.drv", EntryPoint = "SetPrinterW", SetLastError = true)]
    static extern bool SetPrinter(nint handle, uint level, nint buffer, uint command);
    [DllImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true)]
    static extern bool SetJob(nint handle, uint id, uint level, nint buffer, uint command);

    /// <summary>
    /// These structs are read with PtrToStructure, which maps fields by position, so their order
    /// and types must match the native record layout.
    /// </summary>
    struct Defaults { public nint DataType, DevMode; public uint Access; }
    struct Options { public uint Size, Flags; }
    struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }
    struct Job2
    {
        public uint Id;
        public nint Printer, Machine, User, Document, Notify, DataType, Processor, Parameters, Driver, DevMode,
            StatusText, Security;
        public uint Status, Priority, Position, StartTime, UntilTime, TotalPages, Size;
        public SystemTime Submitted;
        public uint Time, PagesPrinted;
    }
    struct Printer2
    {
        public nint Server, Name, Share, Port, Driver, Comment, Location, DevMode, SepFile, Processor,
            DataType, Parameters, Security;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePPM;
    }
    struct Printer4 { public nint Name; public nint Server; public uint Attributes; }

    /// <summary>
    /// A null pointer becomes an empty string, and the text is copied into a managed string, so it
    /// stays valid after Buffer frees the block.
    /// </summary>
    static string Str(nint p) => Marshal.PtrToStringUni(p) ?? "";
    static void Check(bool value)
    { if (!value) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }

    delegate bool BufferCall(nint p, uint size, out uint needed);

    /// <summary>
    /// The read callback runs while the unmanaged block is still allocated and must copy out
    /// everything it needs, because the block is freed as soon as it returns.
    /// </summary>
    static T Buffer<T>(BufferCall call, Func<nint, T> read)
    {
        uint size;
        // This sizing call passes no buffer, so failure is expected; any error other than 122 is
        // thrown, and size then holds the number of bytes needed.
        if (!call(0, 0, out size) && Marshal.GetLastWin32Error() != 122)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        for (int tries = 0; tries < 4; tries++)
        {
            // A zero size means there is nothing to read, so the callback gets a null pointer; the
            // callbacks here build their results from the count that the call set.
            if (size == 0) return read(0);
            // The checked cast throws OverflowException if the needed size exceeds int.MaxValue.
            nint memory = Marshal.AllocHGlobal(checked((int)size));
            try
            {
                uint allocated = size;
                // On error 122 the call has written a new needed size into size, so the loop
                // retries with a larger block; after four rounds the list is treated as changing
                // too fast.
                bool ok = call(memory, allocated, out size);
                if (ok) return read(memory);
                if (Marshal.GetLastWin32Error() != 122)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { Marshal.FreeHGlobal(memory); }
        }
        throw new IOException("인쇄 목록이 계속 변합니다. 다시 조회하세요.");
    }

    public static string[] Names()
    {
        uint count = 0;
        // The lambda captures count, and each EnumPrinters call sets it, so the read callback sees
        // the count from the call that filled the buffer; names are read at Printer4 stride,
        // deduplicated and sorted.
        return Buffer((nint p, uint size, out uint needed)
            => EnumPrinters(0x2 | 0x4, null, 4, p, size, out needed, out count),
            (nint p) => Enumerable.Range(0, checked((int)count))
                .Select(i => Str(Marshal.PtrToStructure<Printer4>(nint.Add(p, i * Marshal.SizeOf<Printer4>())).Name))
                .Distinct().Order().ToArray());
    }

    public static NetworkPrinter[] SharedAt(string host)
    {
        // Only a literal IPv4 address passes; host names and IPv6 addresses throw
        // ArgumentException.
        if (!IPAddress.TryParse(host, out IPAddress? address) || address.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("공유 검색 호스트는 IPv4여야 합니다.");
        uint count = 0;
        return Buffer((nint p, uint size, out uint needed)
            => EnumPrinters(0x2 | 0x8, @"\\" + host, 2, p, size, out needed, out count),
            (nint p) => Enumerable.Range(0, checked((int)count))
                .Select(i => Marshal.PtrToStructure<Printer2>(nint.Add(p, i * Marshal.SizeOf<Printer2>())))
                .Where(q => (q.Attributes & 0x8) != 0 && !string.IsNullOrWhiteSpace(Str(q.Share)))
                .Select(q =>
                {
                    string name = Str(q.Name), share = Str(q.Share);
                    string server = Str(q.Server).TrimEnd('\\');
                    // When the server field is blank, the server is taken from the first segment
                    // of the name: name \\srv\lab with share lab gives \\srv, then the UNC path
                    // \\srv\lab; if that also fails, the queried host is used.
                    if (string.IsNullOrWhiteSpace(server) && name.StartsWith(@"\\"))
                        server = @"\\" + name.Split('\\', StringSplitOptions.RemoveEmptyEntries)[0];
                    if (string.IsNullOrWhiteSpace(server)) server = @"\\" + host;
                    string unc = server + @"\" + share;
                    return new NetworkPrinter("Shared", host, share, unc, Str(q.Driver), 0,
                        "공유 프린터 조회 확인. 연결·출력은 별도 시험 필요");
                }).ToArray());
    }

    T Handle<T>(bool admin, Func<nint, T> action)
    {
        // Setting admin widens the access mask from 0x8 to 0xC; the command methods ask for it,
        // but Read does not.
        Defaults defaults = new() { Access = admin ? (uint)0xC : 0x8 };
        Options options = new() { Size = (uint)Marshal.SizeOf<Options>(), Flags = 0x1 };
        Check(OpenPrinter2(Queue, out nint h, ref defaults, ref options));
        // The handle is closed even when action throws.
        try { return action(h); } finally { ClosePrinter(h); }
    }

    public QueueState Read() => Handle(false, h =>
    {
        var info = Buffer(
            (nint p, uint size, out uint needed) => GetPrinter(h, 2, p, size, out needed),
            (nint p) => { var q = Marshal.PtrToStructure<Printer2>(p); return (Str(q.Name), Str(q.Driver), Str(q.Port), q.Status); });
        uint jobsCount = 0;
        // First index 0 with count 0xFFFFFFFF requests every job on the queue.
        var jobs = Buffer(
            (nint p, uint size, out uint needed) => EnumJobs(h, 0, 0xFFFFFFFF, 2, p, size, out needed, out jobsCount),
            (nint p) => Enumerable.Range(0, checked((int)jobsCount)).Select(i =>
            {
                int structSize = Marshal.SizeOf<Job2>();
                Job2 j = Marshal.PtrToStructure<Job2>(nint.Add(p, i * structSize));
                nint dm = j.DevMode;
                // A job without a DevMode gets fields and dmSize of zero, so every lookup below
                // falls back to 미확인.
                int fields = dm == 0 ? 0 : Marshal.ReadInt32(dm, 72);
                int dmSize = dm == 0 ? 0 : (ushort)Marshal.ReadInt16(dm, 68);
                SystemTime t = j.Submitted;
                // Returns 미확인 unless the DevMode is long enough to hold the two bytes at offset
                // and its flag is set in fields; for example, offset 92 needs a dmSize of at least
                // 94.
                string Read(int flag, int offset, Func<short, string> describe) =>
                    dmSize >= offset + 2 && (fields & flag) != 0
                        ? describe(Marshal.ReadInt16(dm, offset)) : "미확인";
                return new PrintJob(j.Id, Str(j.Document), Str(j.User), j.Status, j.TotalPages, j.PagesPrinted, j.Size,
                    $"{t.Year:D4}-{t.Month:D2}-{t.Day:D2}T{t.Hour:D2}:{t.Minute:D2}:{t.Second:D2}.{t.Milliseconds:D3}Z",
                    Read(0x800, 92, v => v switch { 2 => "컬러", 1 => "흑백", _ => "미확인" }),
                    Read(0x1000, 94, v => v switch { 3 => "양면 짧은변", 2 => "양면 긴변", 1 => "단면", _ => "미확인" }),
                    Read(0x100, 86, v => v.ToString()));
            }).ToArray());
        return new QueueState(info.Item1, info.Item2, info.Item3, info.Item4, jobs);
    });

    /// <summary>
    /// Each command opens its own admin handle, and a false return from SetPrinter or SetJob
    /// becomes a Win32Exception carrying the last error; the lambda returns 0 only to fit Handle's
    /// result type.
    /// </summary>
    void QueueCommand(uint command) => Handle(true, h => { Check(SetPrinter(h, 0, 0, command)); return 0; });
    void JobCommand(uint id, uint command) => Handle(true, h => { Check(SetJob(h, id, 0, 0, command)); return 0; });

    /// <summary>
    /// These numeric command codes are passed unchanged to SetPrinter and SetJob.
    /// </summary>
    public void PauseQueue() => QueueCommand(1);
    public void ResumeQueue() => QueueCommand(2);
    public void ResumeJob(uint id) => JobCommand(id, 2);
    public void DeleteJob(uint id) => JobCommand(id, 5);
}
