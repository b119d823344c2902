/*
 * Provides the window's async helpers for the clipboard, the system launcher, saving files and
 * moving between books, with user-facing results reported through Notify. The image copy reads
 * page bytes on the thread pool under the `_closing` token, then resumes on the captured context
 * to place them on the clipboard, and keeps the backing stream in `_clipboardImageStream`. Forward
 * navigation first drains `_queue` and advances `_batchDone`, then falls back to the neighbours of
 * `_currentBookPath` in its folder. Saving an AI result depends on `_upscaleComparison` already
 * having a selected result.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SkiaSharp;
using Velopack;
using XView.App.Controls;
using XView.App.Data;
using XView.App.Diagnostics;
using XView.App.Infrastructure;
using XView.App.Menu;
using XView.App.Overlays;
using XView.Controllers;
using XView.Core.Annotations;
using XView.Core.Library;
using XView.Core.Network;
using XView.Core.Pipeline;
using XView.Native.Interop;
using XView.Render;
using Point = Windows.Foundation.Point;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using Size = Windows.Foundation.Size;
using VirtualKey = Windows.System.VirtualKey;
using XView.App.Cloud;
using System.Text.Json;
using XView.Core.Contracts;
using XView.App.Presentation;
using XView.App.Report;
using XView.App.Report.Manage;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Input;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;
using XView.App.Display;
using XView.App.Gestures;
using XView.App.Styling;
using XView.App.Upscale;
using XView.Model.Shell;
using XView.Model.Store;
using ZalnoRel.Report.Client;

namespace XView.App;

public sealed partial class MainWindow : Window, IViewerCommands, IShellCommands, IFilingSlotCommands, IFolderListCommands
{
    /// <summary>
    /// Integer pair of X and Y coordinates.
    /// </summary>
    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Decodes the file into a premultiplied BGRA8 bitmap and wraps it in a source, paired with the
    /// decoder's pixel size; any file or decode exception reaches the caller.
    /// </summary>
    private async Task<ComparisonBitmap> LoadComparisonBitmapAsync(string path)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        using IRandomAccessStreamWithContentType source = await file.OpenReadAsync();
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(source);
        using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied);
        var source2 = new SoftwareBitmapSource();
        // Awaited before the method returns, because the `using` declaration disposes the
        // SoftwareBitmap at that point.
        await source2.SetBitmapAsync(bitmap);
        return new ComparisonBitmap(source2, decoder.PixelWidth, decoder.PixelHeight);
    }

    /// <summary>
    /// Reports the outcome as a flag plus a short detail, e.g. "unsupported:NotSupported",
    /// "launch-false" or "com-error:0x80004005".
    /// </summary>
    private async Task<(bool Opened, string Detail)> TryOpenWirelessDisplaySettingsAsync(WirelessDisplaySurface surface)
    {
        var uri = WirelessDisplayRoute.UriFor(surface);
        try
        {
            LaunchQuerySupportStatus support = await Launcher.QueryUriSupportAsync(
                uri,
                LaunchQuerySupportType.Uri);
            // Querying first lets an unavailable URI be reported without attempting a launch.
            if (support != LaunchQuerySupportStatus.Available)
            {
                return (false, $"unsupported:{support}");
            }

            bool opened = await Launcher.LaunchUriAsync(uri);
            return (opened, opened ? "opened" : "launch-false");
        }
        catch (COMException exception)
        {
            return (false, $"com-error:0x{exception.HResult:X8}");
        }
    }

    /// <summary>
    /// Bytes are read on the thread pool; `ConfigureAwait(true)` brings execution back to the
    /// captured context before the clipboard calls run.
    /// </summary>
    private async Task CopyCurrentImageToClipboardAsync(PageProvider provider, int pageIndex)
    {
        try
        {
            byte[]? bytes = await Task.Run(
                () => provider.TryReadArchiveBytes(pageIndex),
                _closing.Token)
                .ConfigureAwait(true);
            // Null means the page's bytes are not available yet, so nothing is copied.
            if (bytes is null)
            {
                Notify("현재 이미지가 아직 준비되지 않아 복사하지 못했습니다.");
                return;
            }

            // Not disposed here, because the clipboard content refers to it; it is kept in
            // `_clipboardImageStream` until the next copy replaces it.
            var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaching keeps the writer's disposal from closing the stream that the clipboard
                // will read.
                writer.DetachStream();
            }

            // Writing left the position at the end; rewinding lets readers start from the first
            // byte.
            stream.Seek(0);
            var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
            package.SetBitmap(RandomAccessStreamReference.CreateFromStream(stream));
            Clipboard.SetContent(package);
            // The previous stream is disposed only after the new package has replaced it on the
            // clipboard.
            _clipboardImageStream?.Dispose();
            _clipboardImageStream = stream;
            // Flush keeps the content available to other apps even after this process exits.
            Clipboard.Flush();
            Notify("현재 이미지를 클립보드에 복사했습니다.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (
            exception is COMException or InvalidOperationException)
        {
            Notify($"현재 이미지를 복사하지 못했습니다: {exception.Message}");
        }
    }

    /// <summary>
    /// Puts the file itself on the clipboard as a bitmap reference rather than reading its bytes
    /// first.
    /// </summary>
    private async Task CopyPathToClipboardAsync(string path)
    {
        try
        {
            StorageFile file = await StorageFile.GetFileFromPathAsync(path);
            var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
            package.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
            Clipboard.SetContent(package);
            Clipboard.Flush();
            Notify("현재 이미지를 클립보드에 복사했습니다.");
        }
        catch (Exception exception)
            when (exception is COMException or InvalidOperationException
                or UnauthorizedAccessException or IOException)
        {
            Notify($"현재 이미지를 복사하지 못했습니다: {exception.Message}");
        }
    }

    /// <summary>
    /// A false launch result and a malformed URL are reported separately; `new Uri` throws
    /// `UriFormatException` for the latter.
    /// </summary>
    private async Task OpenPageMapAsync(string url)
    {
        try
        {
            bool opened = await Launcher.LaunchUriAsync(new Uri(url));
            if (!opened)
            {
                Notify($"지도를 열지 못했습니다: {url}");
            }
        }
        catch (UriFormatException exception)
        {
            Notify($"지도 주소를 만들지 못했습니다: {exception.Message}");
        }
    }

    /// <summary>
    /// For example, original "book.zip" with model "x4" and result "out.png" suggests
    /// "book-upscaled-x4", offered only as ".png".
    /// </summary>
    private async Task SaveCurrentAiResultAsync()
    {
        UpscaleComparison? comparison = _upscaleComparison;
        if (comparison?.SelectedResult is not { } selected)
        {
            Notify("먼저 저장할 AI 결과를 표시해 주세요.");
            return;
        }

        var picker = new FileSavePicker
        {
            SuggestedFileName =
                $"{Path.GetFileNameWithoutExtension(comparison.OriginalPath)}" +
                $"-upscaled-{selected.ModelId}"
        };
        string extension = Path.GetExtension(selected.Path);
        picker.FileTypeChoices.Add("업스케일 결과", new List<string> { extension });
        // A desktop WinUI picker must be tied to the window handle before it can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));

        StorageFile? destination = await picker.PickSaveFileAsync();
        // Null when the user cancels the picker.
        if (destination is null)
        {
            return;
        }

        // `overwrite: true` lets the copy replace an existing file that the user chose in the
        // picker.
        await Task.Run(() => File.Copy(selected.Path, destination.Path, overwrite: true), _closing.Token)
            .ConfigureAwait(true);
        Notify($"AI 결과를 새 파일로 저장했습니다: {destination.Path}");
    }

    /// <summary>
    /// When moving forward with a non-empty batch queue, the queue head is opened and counted as
    /// done; otherwise the open book's folder neighbours are used.
    /// </summary>
    private async Task MoveNeighborAsync(bool forward)
    {
        if (forward && _queue.Count > 0)
        {
            string target = _queue[0];
            _queue.RemoveAt(0);
            _batchDone++;
            UpdateBatchBar();
            BeginOpen(target, OpenOrigin.Internal, isDirty: true);
            return;
        }

        // A local copy is taken so the path checked for null is the one used after the await.
        string? currentBookPath = _currentBookPath;
        if (currentBookPath is null)
        {
            Notify("먼저 책을 하나 열어야 이웃 파일로 넘어갈 수 있습니다.");
            return;
        }

        try
        {
            // Null means the folder listing could not be read.
            var neighborhood = await FolderListAsync(currentBookPath).ConfigureAwait(true);
            if (neighborhood is null)
            {
                Notify("같은 폴더의 책 목록을 읽지 못했습니다.");
                return;
            }
            // Both a false result and a null target are shown as the edge of the folder ("end of
            // files" / "start of files").
            if (!(forward ? neighborhood.TryGetNext(out string? target) : neighborhood.TryGetPrevious(out target)) ||
                target is null)
            {
                ShowEdgeNotice(forward ? "파일 끝" : "파일 처음");
                return;
            }
            BeginOpen(target, OpenOrigin.Internal, isDirty: true);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
