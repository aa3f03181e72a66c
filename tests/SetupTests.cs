/*
 * Drives the setup program end to end. Each run calls Program.Main on its own thread, finds its
 * form, reads every control's text on the form's thread and presses the close button so that Main
 * can return. Printers come from a temp JSON file named by the WMI_INSTANCES_FILE variable.
 * Scanners come from the NAPS2 console tool whose path is in the settings beside the program.
 * Other tests check discovery directly, the icon colors for each kind of device, and console
 * output through a failing writer.
 */
using System.Drawing;
using System.Windows.Forms;
using RemotePrintScan.Agent.Core;
using RemotePrintScan.Agent.Setup;
using Xunit;

// One class: these tests share the WMI stand-in's variable, the settings beside the program and
// the window thread.
public class SetupTests
{
    /// <summary>
    /// The path leads four levels up from the test output directory; a path to no file yields no
    /// NAPS2 scanners.
    /// </summary>
    private static readonly string Naps2 = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/naps2/NAPS2.Console"));

    private static void UseWmiPrinters(string printersJson)
    {
        // Each call writes a new temp file and points the variable at it, replacing the printers
        // seen by later discovery.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "{\"Win32_Printer\":" + printersJson + "}");
        Environment.SetEnvironmentVariable("WMI_INSTANCES_FILE", file);
    }

    /// <summary>
    /// Runs the setup as its start does, waits for the close button, reads the window's texts and
    /// whether its list scrolls, then clicks the button, which must end the run.
    /// </summary>
    private static (List<string> Texts, bool ListScrolls) RunSetup(params string[] args)
    {
        var main = new Thread(() => Program.Main(args));
        main.Start();
        // Polls up to 300 times with 100 ms sleeps, about thirty seconds, before giving up.
        for (var waited = 0; waited < 300; waited++, Thread.Sleep(100))
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
            // Invoke runs the lookup on the form's own thread, which owns the controls.
            var seen = (Tuple<List<string>, bool>?)form?.Invoke(new Func<Tuple<List<string>, bool>?>(() =>
            {
                var controls = All(form).ToList();
                var button = controls.OfType<Button>().Single();
                // A hidden button means the setup is still working, so polling goes on.
                if (!button.Visible) return null;
                var texts = controls.Select(control => control.Text).ToList();
                var listScrolls = controls.OfType<FlowLayoutPanel>().Any(list => list.AutoScroll);
                // The click ends the window's wait so that Main returns, which the Join below
                // allows ten seconds for.
                button.PerformClick();
                return Tuple.Create(texts, listScrolls);
            }));
            if (seen == null) continue;
            Assert.True(main.Join(TimeSpan.FromSeconds(10)));
            return (seen.Item1, seen.Item2);
        }
        throw new TimeoutException("the setup window showed no close button");
    }

    private static IEnumerable<Control> All(Control control) =>
        new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All));

    [Fact]
    public void Install_run_shows_each_physical_device_once_and_the_connect_hint()
    {
        // Microsoft Print to PDF is expected to be left out, and the Canon printer to join the
        // NAPS2 Canon scanner as one device.
        UseWmiPrinters("[{\"Name\":\"Canon MF643C Series\",\"PortName\":\"USB001\"},{\"Name\":\"Microsoft Print to PDF\",\"PortName\":\"PORTPROMPT:\"}]");
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agentsettings.json"),
            "{\"naps2ConsolePath\":\"" + Naps2 + "\",\"panelUrl\":\"\",\"agentToken\":\"\"}");

        var (texts, listScrolls) = RunSetup();

        Assert.Contains("RemotePrintScan установлен", texts);
        Assert.Contains("Компьютер: " + Environment.MachineName, texts);
        Assert.Equal(new[] { "Canon MF643C Series — принтер и сканер", "Epson Perfection V39 — сканер" }, texts.Where(text => text.Contains(" — ")));
        // The settings hold no token, so the window asks for the computer to be connected.
        Assert.Contains("Откройте веб-панель, чтобы подключить компьютер.", texts);
        Assert.True(listScrolls);
    }

    [Fact]
    public void Update_run_starts_the_installer_or_says_why_it_could_not()
    {
        var installer = Path.GetTempFileName();
        File.WriteAllText(installer, "#!/bin/sh\n");
        // The installer is an executable shell script, so starting it without the shell succeeds
        // here.
        System.Diagnostics.Process.Start("chmod", "+x " + installer)!.WaitForExit();

        Assert.Contains("Обновление запущено", RunSetup("--update", "2.4.0", installer).Texts);
        var failed = RunSetup("--update", "2.4.0", installer + ".missing").Texts;
        Assert.Contains("Не удалось запустить обновление", failed);
        Assert.Contains("Файл установщика не найден: " + installer + ".missing", failed);
    }

    [Fact]
    public void Printer_discovery_reads_wmi_and_marks_virtual_printers_not_selectable()
    {
        UseWmiPrinters("[{\"Name\":\"Canon MF643C Series\",\"Default\":true,\"PortName\":\"USB001\",\"PNPDeviceID\":\"usbprint\\\\canon\"},{\"Name\":\"Fax\",\"WorkOffline\":true,\"PortName\":\"SHRFAX:\"}]");

        var printers = new WindowsDeviceDiscovery(new AgentConfig()).ListPrinters();

        Assert.Equal(new[] { "Canon MF643C Series", "Fax" }, printers.Select(printer => printer.Name));
        Assert.True(printers[0].IsDefault && printers[0].IsOnline);
        Assert.Contains("\"isSelectable\":true", printers[0].CapabilitiesJson);
        // The PnP id becomes an upper-cased hardware identity.
        Assert.Contains("\"Kind\":\"hardware\",\"Value\":\"USBPRINT\\\\CANON\"", printers[0].CapabilitiesJson);
        // WorkOffline true makes the fax offline, and it is expected to be not selectable as well.
        Assert.False(printers[1].IsOnline);
        Assert.Contains("\"isSelectable\":false", printers[1].CapabilitiesJson);
    }

    [Fact]
    public void Scanner_discovery_lists_naps2_profiles_only_from_an_enabled_existing_tool()
    {
        IReadOnlyList<LocalDevice> Scanners(bool enabled, string path) =>
            new WindowsDeviceDiscovery(new AgentConfig { EnableNaps2Scanning = enabled, Naps2ConsolePath = path }).ListScanners();

        Assert.Equal(new[] { "naps2:Canon MF643C", "naps2:Epson Perfection V39" }, Scanners(true, Naps2).Select(scanner => scanner.SystemName));
        // Disabled scanning or a missing tool file gives no NAPS2 scanners.
        Assert.Empty(Scanners(false, Naps2));
        Assert.Empty(Scanners(true, Naps2 + ".missing"));
    }

    [Fact]
    public void Icons_are_cropped_by_kind_with_the_backdrop_cleared()
    {
        // Samples pixel (16, 16) of the icon for the given printer and scanner flags.
        Color Center(bool printer, bool scanner) =>
            ((Bitmap)EquipmentIconLoader.Get(new InstalledEquipmentSummary("x", "", printer, scanner))!).GetPixel(16, 16);

        var corner = ((Bitmap)EquipmentIconLoader.Get(new InstalledEquipmentSummary("x", "", true, true))!).GetPixel(0, 0);

        // A fully transparent corner shows the backdrop was cleared.
        Assert.Equal(0, corner.A);
        Assert.Equal(Color.FromArgb(128, 64, 160).ToArgb(), Center(true, true).ToArgb());
        Assert.Equal(Color.FromArgb(40, 106, 245).ToArgb(), Center(true, false).ToArgb());
        Assert.Equal(Color.FromArgb(32, 160, 96).ToArgb(), Center(false, false).ToArgb());
    }

    [Fact]
    public void Console_output_survives_a_console_that_fails()
    {
        var console = Console.Out;
        Console.SetOut(new BrokenWriter());
        // The test passes only if WriteLine absorbs the writer's IOException; the original writer
        // is restored either way.
        try { SetupConsole.WriteLine("Поиск принтеров и сканеров..."); }
        finally { Console.SetOut(console); }
    }

    private sealed class BrokenWriter : StringWriter
    {
        /// <summary>
        /// Both overloads throw, so whichever one WriteLine reaches fails.
        /// </summary>
        public override void Write(char value) => throw new IOException("no console");
        public override void Write(string? value) => throw new IOException("no console");
    }
}
