using System.Diagnostics;
using System.Text;

namespace WelriRia.Tests
{
    /// <summary>
    /// The phone of stubs/Device, run as its console program in a process of its own, so that each test
    /// gets a fresh app and its own storage (the app keeps its state in statics), and a restart is a real one.
    /// Its settings.txt points the app at the servers test.sh starts, as start.sh does.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        private static readonly string Root = FindRoot();

        private Process process;

        public string Dir { get; }

        public string Screen { get; private set; }

        public Phone(params string[] settings)
        {
            // A folder of its own for each phone, so tests never share storage.
            Dir = Path.Combine(Path.GetTempPath(), "welriria-tests", Guid.NewGuid().ToString("N"));
            var downloads = Path.Combine(Dir, "sdcard", "Download");
            Directory.CreateDirectory(downloads);
            // The settings given to the constructor come after the server lines.
            File.WriteAllLines(Path.Combine(downloads, "settings.txt"), new[]
            {
                "PARSE_SERVER http://127.0.0.1:1337/1/",
                "GUIDES_SERVER http://127.0.0.1:5080/",
                "API_SERVER http://127.0.0.1:5080/",
                "LOCAL_SERVER WelriRiaOnSite localhost:5080",
            }.Concat(settings));
            Start();
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The tests must run below the folder holding WelriRia.sln; the walk stops at the
            // first folder that has it.
            while (!File.Exists(Path.Combine(dir.FullName, "WelriRia.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        private void Start()
        {
            // The test output is bin/<configuration>/<framework>/, e.g. ".../bin/Debug/net10.0/"
            // gives "Debug", so the device of the same build is run.
            var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
            var device = Path.Combine(Root, "stubs", "Device", "bin", configuration, "net10.0", "WelriRia.Device.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{device}\" \"{Dir}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false,
            });
            // The device prints a screen when it starts; reading it keeps the first Run's echo in
            // step.
            Screen = ReadScreen();
        }

        /// <summary>Types one device command and returns the screen after it.</summary>
        public string Run(string command)
        {
            process.StandardInput.WriteLine(command);
            var echo = process.StandardOutput.ReadLine();
            // The device echoes "> " and the trimmed command; anything else means the output is
            // out of step.
            if (echo != "> " + command.Trim())
            {
                throw new InvalidOperationException($"device: expected the echo of '{command}', got '{echo}'");
            }
            return Screen = ReadScreen();
        }

        /// <summary>Lets time pass until the screen shows what is looked for.</summary>
        public string WaitFor(string text, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // The screen at hand is checked first, so nothing waits when the text already shows.
            while (!Screen.Contains(text))
            {
                if (DateTime.Now > until)
                {
                    throw new TimeoutException($"'{text}' did not show; the screen:\n{Screen}");
                }
                Run("wait 250");
            }
            return Screen;
        }

        /// <summary>The number of the first list or grid row on the screen that shows the text.</summary>
        public int RowOf(string text)
        {
            // First throws when no row shows the text.
            var row = Screen.Split('\n').First(l => l.TrimStart().StartsWith("row ") && l.Contains(text)).Trim();
            // "row 12: ..." gives Substring(4, 2), so 12.
            return int.Parse(row.Substring(4, row.IndexOf(':') - 4));
        }

        /// <summary>
        /// Downloads a catalogue guide as a user does (Find, its tile, Download, the free download or the
        /// free sample) and waits in My Guides until it is there with its files.
        /// </summary>
        public string DownloadGuide(string title)
        {
            Run("tap btnFind");
            WaitFor(title);
            Run($"item gridviewId {RowOf(title)}");
            Run("tap DownloadButton");
            Run("tap btnFreeTrial");
            // Only the unpaid guide offers the sample dialogs; a free guide downloads straight
            // away.
            if (Screen.Contains("[Download Sample]"))
            {
                Run("dialog Download Sample");
                Run("dialog OK");
            }
            var until = DateTime.Now.AddSeconds(30);
            // The size on a guide's tile is hidden once its download is done.
            while (!Screen.Contains($"\"{title}\" | downloadSize TextView \"\" hidden"))
            {
                if (DateTime.Now > until)
                {
                    throw new TimeoutException($"'{title}' did not download; the screen:\n{Screen}");
                }
                Run("wait 250");
            }
            return Screen;
        }

        /// <summary>Opens a downloaded guide from My Guides, through the startup wizard, on its map.</summary>
        public string OpenGuide(string title)
        {
            Run($"item gridview1 {RowOf(title)}");
            Run("tap startButton");
            return Run("tap tv_start_tour");
        }

        /// <summary>Writes guide 1's trial counter file as the stories played so far left it.</summary>
        public void SetTrialCounter(int counter)
        {
            var appSupport = Directory.CreateDirectory(Path.Combine(Dir, "home", "Library", "Application Support"));
            // The file is named after the guide's id.
            File.WriteAllText(Path.Combine(appSupport.FullName, "1"), "1," + counter);
        }

        /// <summary>Closes the dialogs on the screen (the notices of a first fix: Preview, Offline Maps).</summary>
        public void CloseDialogs()
        {
            // At most three dialogs, so one that keeps coming back cannot hold the test forever.
            for (var i = 0; i < 3 && Screen.Contains("\ndialog "); i++)
            {
                var dialog = Screen.Split('\n').Last(l => l.StartsWith("dialog "));
                Run(dialog.Contains("[OK]") ? "dialog OK" : "dialog Cancel");
            }
        }

        /// <summary>Switches the phone off and on again: the app starts anew on the same storage.</summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        private string ReadScreen()
        {
            var screen = new StringBuilder();
            string line;
            // A screen ends at an empty line; a null line means the process has ended.
            while ((line = process.StandardOutput.ReadLine()) != null && line.Length > 0)
            {
                screen.AppendLine(line);
            }
            if (line == null)
            {
                throw new InvalidOperationException("device ended:\n" + screen);
            }
            return screen.ToString();
        }

        private void Stop()
        {
            if (!process.HasExited)
            {
                process.StandardInput.WriteLine("quit");
                // The device gets ten seconds to quit; after that it is killed along with any
                // child processes.
                if (!process.WaitForExit(10000))
                {
                    process.Kill(true);
                }
            }
            process.Dispose();
        }

        public void Dispose()
        {
            Stop();
            // The folder goes only after the process has stopped, as the device works in it.
            Directory.Delete(Dir, true);
        }
    }
}
