using System.Reflection;
using System.Runtime.InteropServices;

// Members that the code calls and that net48 lacks, and the two Polyfill members that are wrong
// under Mono (their Polyfill files are removed in PrintProbe.csproj).
public enum HighDpiMode { SystemAware }

static class Net48Extensions
{
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    extension(Application)
    {
        /// <summary>
        /// Only Windows has a process DPI mode; elsewhere nothing is set and false is returned.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }

    extension(TextBox box)
    {
        /// <summary>
        /// A disabled (grey) label in the box's corner shows the text while the box is empty.
        /// </summary>
        public string PlaceholderText
        {
            set
            {
                var cue = new Label { Text = value, AutoSize = true, Enabled = false, Location = new Point(2, 2) };
                box.TextChanged += (_, _) => cue.Visible = box.TextLength == 0;
                box.Controls.Add(cue);
            }
        }
    }

    extension(nint)
    {
        public static nint Add(nint pointer, int offset) => pointer + offset;
    }

    extension(Environment)
    {
        /// <summary>
        /// The program's own executable. Under Mono the process is mono itself, and Mono starts a
        /// managed .exe that is handed to Process.Start.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(File)
    {
        /// <summary>
        /// Like Windows, refuses to replace a destination that another handle holds open.
        /// </summary>
        public static void Move(string source, string destination, bool overwrite)
        {
            if (overwrite && File.Exists(destination))
            {
                using (new FileStream(destination, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                File.Replace(source, destination, null);
            }
            else File.Move(source, destination);
        }
    }
}
