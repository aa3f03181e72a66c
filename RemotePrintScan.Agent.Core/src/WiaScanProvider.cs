/*
 * Runs one flatbed scan through the WIA COM automation layer and writes the result as a PDF, JPEG
 * or PNG at the requested path. ScanAsync starts Scan on a dedicated STA thread and waits for it
 * with a timeout and cancellation. Scan finds the device by ID, applies settings parsed from the
 * job's settingsJson through the property helpers, transfers a BMP beside the output file,
 * converts it, and deletes it. Failures reach the caller as AgentException with a code.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Serilog;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RemotePrintScan.Agent.Core;

public sealed class WiaScanProvider : IScanProvider
{
    public Task<string> ScanAsync(JsonElement job, LocalDevice device, string outputPath, CancellationToken cancellationToken)
        => ScanAsync(job, device, outputPath, cancellationToken, null);

    public async Task<string> ScanAsync(JsonElement job, LocalDevice device, string outputPath,
                                        CancellationToken cancellationToken, Action? transferStarted)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from resuming on the STA scan
        // thread when the result is set.
        var completion = new TaskCompletionSource<string>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.TrySetResult(Scan(job, device, outputPath, transferStarted)); }
            catch (Exception ex) { completion.TrySetException(ex); }
        })
        { IsBackground = true, Name = "RemotePrintScan WIA" };
        // WIA automation objects are created and used on this thread, so it must be STA before
        // Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // Timeout and cancellation end only the wait; the scan thread keeps running until Scan
        // returns. A timeout becomes SCAN_TIMEOUT, while cancellation surfaces as
        // OperationCanceledException.
        try { return await completion.Task.WaitAsync(ScannerTimeoutPolicy.ActiveScanTimeout, cancellationToken); }
        catch (TimeoutException) { throw new AgentException("SCAN_TIMEOUT", $"WIA-сканирование не завершилось за {ScannerTimeoutPolicy.ActiveScanTimeout.TotalMinutes:0} минут"); }
    }

    private static string Scan(JsonElement job, LocalDevice scanner, string outputPath, Action? transferStarted)
    {
        dynamic? manager = null;
        dynamic? device = null;
        dynamic? item = null;
        dynamic? image = null;
        string? sourcePath = null;

        try
        {
            Log.Information("WIA: начало задания для {Scanner}", scanner.SystemName);
            // Either a missing ProgID or a null instance gives the same DRIVER_NOT_AVAILABLE
            // error.
            manager = Activator.CreateInstance(Type.GetTypeFromProgID("WIA.DeviceManager")
                ?? throw new AgentException("DRIVER_NOT_AVAILABLE", "WIA недоступен"))
                ?? throw new AgentException("DRIVER_NOT_AVAILABLE", "WIA недоступен");

            dynamic? deviceInfo = null;
            foreach (var candidate in manager.DeviceInfos)
            {
                // The match is exact and ordinal on the device ID stored in SystemName; the first
                // match wins.
                if ((string)candidate.DeviceID == scanner.SystemName)
                {
                    deviceInfo = candidate;
                    break;
                }
            }
            if (deviceInfo is null) throw new AgentException("SCANNER_NOT_FOUND", "WIA-сканер не найден");
            Log.Information("WIA: устройство найдено, подключение");
            device = deviceInfo.Connect();
            Log.Information("WIA: подключение выполнено");
            // Takes the item at index 1 of the device's Items collection, the only item this code
            // scans from.
            item = device!.Items[1];

            // A missing settingsJson property throws KeyNotFoundException, which the catch clauses
            // below do not convert. A null string parses as an empty object, giving 300 dpi,
            // colour and single-page defaults.
            using var document = JsonDocument.Parse(job.GetProperty("settingsJson").GetString() ?? "{}");
            var settings = document.RootElement;
            int dpi = settings.TryGetProperty("dpi", out var dpiElement) ? dpiElement.GetInt32() : 300;
            string? colorMode = settings.TryGetProperty("colorMode", out var colorElement) ? colorElement.GetString() : "color";
            string? pageMode = settings.TryGetProperty("pageMode", out var pageElement) ? pageElement.GetString() : "single";
            if (pageMode != "single")
                throw new AgentException("SCAN_FAILED", "WIA-планшет поддерживает только одностраничное сканирование");

            dynamic properties = item!.Properties;
            // Any colorMode other than the two named ones, including null, gets the (1, 3, 24)
            // tuple.
            var (wiaFormat, wiaChannels, wiaDepth) = colorMode switch
            {
                "grayscale" => (2, 2, 8), "black-white" => (4, 0, 1), _ => (1, 3, 24)
            };
            TrySetWiaProperty(properties, 6146, wiaFormat);
            TrySetWiaProperty(properties, 4103, wiaChannels);
            TrySetWiaProperty(properties, 4104, wiaDepth);
            TrySetWiaProperty(properties, 6147, dpi);
            TrySetWiaProperty(properties, 6148, dpi);
            TrySetWiaProperty(properties, 6149, 0);
            TrySetWiaProperty(properties, 6150, 0);
            // The maximum is read before the set, so a missing property here fails the scan even
            // though TrySetWiaProperty would skip it.
            TrySetWiaProperty(properties, 6151, GetWiaMaximum(properties, 6151));
            TrySetWiaProperty(properties, 6152, GetWiaMaximum(properties, 6152));
            Log.Information("WIA: параметры применены, DPI={Dpi}, режим={ColorMode}", dpi, colorMode);

            string extension = Path.GetExtension(outputPath).ToLowerInvariant();
            bool pdf = extension == ".pdf";
            // The extension is checked before Transfer, so an unsupported output type fails
            // without using the scanner.
            if (extension is not ".pdf" and not ".jpg" and not ".jpeg" and not ".png") throw new AgentException("UNSUPPORTED_FILE_TYPE", $"Формат {extension} не поддерживается");

            // The intermediate BMP sits beside the output under a fixed name, so two scans into
            // one directory share it.
            sourcePath = Path.Combine(Path.GetDirectoryName(outputPath)!, "wia-source.bmp");
            Log.Information("WIA: запуск Transfer");
            // The callback runs on the scan thread just before the transfer begins.
            transferStarted?.Invoke();
            image = item.Transfer("{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}");
            Log.Information("WIA: Transfer завершён");
            // A leftover BMP from an earlier run is removed before SaveFile writes the new one.
            if (File.Exists(sourcePath)) File.Delete(sourcePath);
            image!.SaveFile(sourcePath);
            Log.Information("WIA: исходное изображение сохранено, размер={Size}", new FileInfo(sourcePath).Length);

            if (pdf)
            {
                using var pdfDocument = new PdfDocument();
                var page = pdfDocument.AddPage();
                using var source = XImage.FromFile(sourcePath);
                // The page takes the image's size in points, for example 612 by 792 for an 8.5 by
                // 11 inch image, and the image fills it from the origin.
                page.Width = XUnit.FromPoint(source.PointWidth);
                page.Height = XUnit.FromPoint(source.PointHeight);
                using var graphics = XGraphics.FromPdfPage(page);
                graphics.DrawImage(source, 0, 0, page.Width.Point, page.Height.Point);
                pdfDocument.Save(outputPath);
            }
            else
            {
                using var source = System.Drawing.Image.FromFile(sourcePath);
                // Both ".jpg" and ".jpeg" end up as JPEG.
                source.Save(outputPath, extension == ".png" ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            // Clearing sourcePath stops the finally block from deleting it a second time.
            File.Delete(sourcePath); sourcePath = null;
            return outputPath;
        }
        catch (AgentException) { throw; }
        catch (COMException ex) when (WiaErrorClassifier.IsRecoverable(ex.HResult)) { throw new AgentException("WIA_UNAVAILABLE", $"WIA не может связаться со сканером: {ex.Message}"); }
        catch (COMException ex) { throw new AgentException("SCAN_FAILED", ex.Message); }
        finally
        {
            // On failure the intermediate BMP is removed, and any delete error is ignored so it
            // cannot hide the original exception.
            if (sourcePath is not null && sourcePath != outputPath && File.Exists(sourcePath))
            { try { File.Delete(sourcePath); } catch { } }
            // COM objects are released in reverse order of acquisition, skipping any that were
            // never created.
            foreach (var comObject in new object?[] { image, item, device, manager })
                if (comObject is not null && Marshal.IsComObject(comObject)) Marshal.FinalReleaseComObject(comObject);
        }
    }

    /// <summary>
    /// Linear search of the WIA property collection by PropertyID; returns null when no property
    /// has that ID.
    /// </summary>
    private static object? FindWiaProperty(object properties, int propertyId)
    {
        dynamic collection = properties;
        foreach (object item in collection)
        {
            dynamic candidate = item;
            if ((int)candidate.PropertyID == propertyId) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Unlike TrySetWiaProperty, an absent property is an error here, because the value is needed
    /// as an argument.
    /// </summary>
    private static int GetWiaMaximum(object properties, int propertyId)
    {
        var property = FindWiaProperty(properties, propertyId)
            ?? throw new AgentException("SCAN_FAILED", $"WIA не сообщает максимальную область {propertyId}");
        return Convert.ToInt32(((dynamic)property).SubTypeMax);
    }

    /// <summary>
    /// Properties the device does not expose are skipped silently, while a rejected value fails the
    /// scan with its ID and value in the message.
    /// </summary>
    private static void TrySetWiaProperty(object properties, int propertyId, int value)
    {
        var property = FindWiaProperty(properties, propertyId);
        if (property is null) return;
        try { ((dynamic?)property).Value = value; }
        catch (COMException ex)
        {
            throw new AgentException("SCAN_FAILED", $"WIA отклонил параметр {propertyId}={value}: {ex.Message}");
        }
    }
}

/// <summary>
/// Code carries a machine-readable error key such as SCAN_TIMEOUT beside the human-readable
/// message.
/// </summary>
public sealed class AgentException : Exception
{
    public AgentException(string code, string message) : base(message) { Code = code; }
    public string Code { get; }
}
