/*
 * Entry point that picks a mode from the command-line arguments. The modes are the settings
 * dialog, test and inspection modes that write results to a path given as the last argument, a UI
 * capture mode, and the main window when there are no arguments. The settings dialog and the main
 * window share one session-local mutex name, so only one of them runs per session. Any exception
 * escaping a mode is shown through UserResult.ShowError and yields exit code 1.
 */
using System.Text.Json;

namespace ObviNix.PrintProbe;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            if (args.Length == 1 && args[0] == "--settings")
            {
                using Mutex settingsLock = new(
                    true, @"Local\ObviNix.PrintProbe", out bool createdLock);
                // With initiallyOwned true, ownership is granted only when this call created the
                // mutex, so ReleaseMutex below runs only for the creator.
                if (!createdLock)
                {
                    MessageBox.Show(UserResult.Now("거절", "이 세션에서 ObviNix가 실행 중입니다. 기존 창에서 설정을 여세요.", "조회 시각").Display);
                    return 1;
                }
                try
                {
                    // Read returns null when no settings file exists and throws on malformed
                    // content, which reaches the outer catch. The dialog saves through Task.Run,
                    // so the save runs off the UI thread.
                    PrinterSettings settings = PrinterSettings.Local();
                    using TargetDialog dialog = new(settings.Read(), next => Task.Run(() => settings.Save(next)), settings.SettingsPath, false);
                    // The exit code is 0 only when the dialog closes with OK.
                    return dialog.ShowDialog() == DialogResult.OK ? 0 : 1;
                }
                finally { settingsLock.ReleaseMutex(); }
            }
            if (args.Length == 2 && args[0] == "--settings-test")
                return SettingsTests.Run(args[1]);
            if (args.Length == 2 && args[0] == "--revision-test")
                return RevisionTests.Run(args[1]);
            if (args.Length == 3 && args[0] == "--discover-shares")
            {
                ShareReport report;
                // A discovery failure is captured in the report as an empty list plus its message,
                // so the output file is still written and the exit code signals the failure.
                try { report = new(NativePrinter.SharedAt(args[1]), null); }
                catch (Exception ex) { report = new([], ex.Message); }
                File.WriteAllText(args[2], JsonSerializer.Serialize(report));
                return report.Error is null ? 0 : 1;
            }
            if (args.Length == 5 && args[0] == "--network-scan")
            {
                // Single throws unless exactly one adapter has the given address, and that error
                // reaches the outer catch.
                LanAdapter adapter = LanRange.Adapters().Single(a => a.Address == args[1]);
                DiscoveryReport report = new NetworkDiscovery(new WindowsNetworkProbe())
                    .Scan(adapter, args[2], args[3], null, CancellationToken.None).GetAwaiter().GetResult();
                File.WriteAllText(args[4], JsonSerializer.Serialize(
                    report, new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            if (args.Length == 2 && args[0] == "--self-test") return SelfTests.Run(args[1]);
            if (args.Length == 2 && args[0] == "--display-test") return DisplayTests.Run(args[1]);
            if (args.Length == 2 && args[0] == "--inspect")
            {
                // Errors are caught per printer and written as entries, so one unreadable queue
                // does not stop the inspection of the others.
                object[] reports = NativePrinter.Names().Select<string, object>(name =>
                {
                    try
                    {
                        QueueState state = new NativePrinter(name).Read();
                        return new
                        {
                            name = state.Name, driver = state.Driver, port = state.Port,
                            status = state.Status, paused = state.Paused, jobs = state.Jobs.Length
                        };
                    }
                    catch (Exception ex) { return new { name, error = ex.Message }; }
                }).ToArray();
                File.WriteAllText(args[1], JsonSerializer.Serialize(reports, new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            if (args.Length == 2 && args[0] == "--connections-inspect")
            {
                File.WriteAllText(args[1], JsonSerializer.Serialize(
                    new WindowsConnection().Inventory(),
                    new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            // Renders three windows, the main form, a sample target dialog and a demo discovery
            // dialog, and saves images of each. Other names come from ChangeExtension; for
            // example, shot.png yields shot.target-review.png and shot.target.png.
            if (args.Length == 2 && args[0] == "--ui-smoke")
            {
                using MainForm form = new(demo: true);
                form.Show();
                // DoEvents lets the newly shown window process pending layout and paint messages
                // before it is captured.
                Application.DoEvents();
                UiReview.Capture(form, args[1]);
                using var bitmap = new Bitmap(form.Width, form.Height);
                form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                bitmap.Save(args[1]);
                form.Close();

                using TargetDialog target = new(new PrinterTarget(
                    "Lpr", "", "203.0.113.10", 515, "", "ObviNix LPR", true, "", false));
                target.Show();
                Application.DoEvents();
                UiReview.Capture(target, Path.ChangeExtension(args[1], ".target-review.png"));
                using var targetBitmap = new Bitmap(target.Width, target.Height);
                target.DrawToBitmap(targetBitmap, new Rectangle(0, 0, targetBitmap.Width, targetBitmap.Height));
                targetBitmap.Save(Path.ChangeExtension(args[1], ".target.png"));
                target.Close();
                using DiscoveryDialog review = new(demo: true);
                review.Show();
                Application.DoEvents();
                UiReview.Capture(review, Path.ChangeExtension(args[1], ".network-review.png"));
                using var reviewBitmap = new Bitmap(review.Width, review.Height);
                review.DrawToBitmap(reviewBitmap, new Rectangle(0, 0, reviewBitmap.Width, reviewBitmap.Height));
                reviewBitmap.Save(Path.ChangeExtension(args[1], ".network.png"));
                review.Close();
                return 0;
            }
            // Any argument combination not matched above throws here, and the outer catch shows it
            // and returns 1.
            if (args.Length != 0)
                throw new ArgumentException("지원 인수: --settings / --self-test 결과.json / --inspect 결과.json / --ui-smoke 화면.png");
            using Mutex instance = new(true, @"Local\ObviNix.PrintProbe", out bool created);
            if (!created)
            {
                MessageBox.Show("이 PC에서 시험 프로그램이 이미 실행 중입니다.");
                return 1;
            }
            // ReleaseMutex in finally is reached only after created was true, so this process owns
            // the mutex.
            try { Application.Run(new MainForm()); return 0; }
            finally { instance.ReleaseMutex(); }
        }
        catch (Exception ex)
        {
            UserResult.ShowError(null, ex, "프로그램 실행");
            return 1;
        }
    }
}
