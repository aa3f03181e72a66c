/*
 * Runs the setup in one of two modes chosen by the arguments, and sends each status both to a
 * progress window and to the console. The update mode checks that the installer file exists,
 * starts it without waiting for it, and reports success or the start error. The install mode loads
 * the settings beside the program, discovers printers and scanners, and lists each physical device
 * once. Both modes then block until the window is closed, and the window is disposed only after
 * that.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using RemotePrintScan.Agent.Core;

/// <summary>
/// Without arguments: the install run. With "--update &lt;version&gt; &lt;installer&gt;": starts
/// the new version's installer.
/// </summary>
internal static class Program
{
    internal static void Main(string[] args)
    {
        SetupConsole.Initialize("Установка RemotePrintScan Agent");
        // The list pattern matches exactly three arguments with "--update" first; any other
        // argument list, including an empty one, runs the install.
        var updateMode = args is ["--update", _, _];
        using var window = SetupProgressWindow.Start(updateMode);
        if (updateMode)
        {
            window.SetVersion(args[1]);
            Show(window.Report, "Запуск установщика...");
            if (!File.Exists(args[2]))
            {
                Show(window.Fail, "Файл установщика не найден: " + args[2]);
            }
            else
            {
                try
                {
                    // The returned handle, which may be null, is disposed at once, so the
                    // installer is never waited for. Only a Win32Exception, such as one for a file
                    // the system cannot run, becomes a failure message.
                    Process.Start(new ProcessStartInfo(args[2]) { UseShellExecute = false })?.Dispose();
                    Show(window.Complete, "Установщик запущен. Окно можно закрыть.");
                }
                catch (Win32Exception ex)
                {
                    Show(window.Fail, "Не удалось запустить установщик " + args[2] + ": " + ex.Message);
                }
            }
        }
        else
        {
            Show(window.Report, "Поиск принтеров и сканеров...");
            var config = AgentConfig.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agentsettings.json"));
            var discovery = new WindowsDeviceDiscovery(config);
            var equipment = SummarizeEquipment(discovery.ListPrinters(), discovery.ListScanners());
            SetupConsole.WriteLine("Найдено: " + string.Join(", ", equipment.Select(item => item.Name + " — " + item.Description)));
            // Whether a token is set tells the window if the computer is already connected to the
            // panel.
            window.CompleteInstallation(Environment.MachineName, equipment, config.PanelUrl, !string.IsNullOrWhiteSpace(config.AgentToken));
        }
        window.WaitForClose();
    }

    /// <summary>
    /// Every status the window shows also goes to the console.
    /// </summary>
    private static void Show(Action<string> show, string message)
    {
        show(message);
        SetupConsole.WriteLine(message);
    }

    /// <summary>
    /// One entry per physical device: a printer and a scanner whose names normalise alike are one
    /// multifunction device. Virtual printers are not equipment.
    /// </summary>
    private static IReadOnlyList<InstalledEquipmentSummary> SummarizeEquipment(
        IReadOnlyList<LocalDevice> printers, IReadOnlyList<LocalDevice> scanners)
    {
        // Printers come first in the concatenation, so a mixed group takes its printer's name. For
        // example, the printer "Canon MF643C Series" and the scanner "Canon MF643C" become one
        // entry, "принтер и сканер". Scanners are never filtered.
        return printers.Where(IsSelectable).Concat(scanners)
            .GroupBy(device => ScannerCompatibility.NormalizeName(device.Name))
            .Select(group =>
            {
                var hasPrinter = group.Any(device => device.Type == "printer");
                var hasScanner = group.Any(device => device.Type == "scanner");
                var description = hasPrinter && hasScanner ? "принтер и сканер" : hasPrinter ? "принтер" : "сканер";
                return new InstalledEquipmentSummary(group.First().Name, description, hasPrinter, hasScanner);
            })
            .ToList();
    }

    private static bool IsSelectable(LocalDevice printer)
    {
        using var capabilities = JsonDocument.Parse(printer.CapabilitiesJson);
        // A printer whose capabilities lack "isSelectable" counts as selectable.
        return !capabilities.RootElement.TryGetProperty("isSelectable", out var selectable) || selectable.GetBoolean();
    }
}
