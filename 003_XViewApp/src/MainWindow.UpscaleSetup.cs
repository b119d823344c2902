using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Net.Http;
using XView.App.Composition;
using XView.App.Diagnostics;
using XView.App.Dialogs;
using XView.App.Display;
using XView.App.Controls;
using XView.App.Input;
using XView.App.Filing;
using XView.App.Menu;
using XView.App.Overlays;
using XView.App.Rendering;
using XView.App.Settings;
using XView.App.Translate;
using XView.App.Update;
using XView.App.Upscale;
using XView.Core.Archives;
using XView.Core.Filing;
using XView.Render.Filters;
using XView.Render.Layout;
using Microsoft.Win32;

namespace XView.App;

public sealed partial class MainWindow : Window, IViewerCommands, IShellCommands, IFilingSlotCommands, IFolderListCommands
{
    private async Task RunQueuedTranslateInAsync(
        BackgroundTranslateJob job,
        string workDirectory,
        CancellationToken cancellationToken)
    {
        var target = job.Target;
        var uploadPath = target.Path;

        if (target.Kind == TranslateSourceKind.RepackedBook)
        {
            UpscaleQueue.Update(job.Id, "ZIP 으로 다시 묶는 중…", 0);
            var packed = Path.Combine(workDirectory, "source.zip");
            // Packing runs off the dispatcher thread. A lambda cannot hand back an out parameter,
            // so the error travels out in the tuple next to the success flag.
            var (packedOk, packError) = await Task.Run(
                () => (TranslateArchivePacker.TryPack(target.Path, packed, cancellationToken, out var error), error),
                cancellationToken).ConfigureAwait(true);
            if (!packedOk)
            {
                FailTranslate(job, TranslateFailureText.Describe(TranslateError.SourceUnavailable, packError));
                return;
            }
            uploadPath = packed;
        }

        var api = new TranslateApiClient(TranslateHttp, job.Endpoint, job.ApiKey);
        var progress = new Progress<TranslateJobStatus>(status =>
            UpscaleQueue.Update(job.Id, TranslateQueueText.Describe(status), status.Percent));

        DiagnosticLog.Write(
            "translate-start",
            $"file={Path.GetFileName(target.Path)} kind={target.Kind} mode={job.Mode}");
        var result = await api.TranslateAsync(
            uploadPath,
            target.UploadName,
            Path.Combine(workDirectory, "translated"),
            target.IsBook ? ".zip" : Path.GetExtension(target.Path),
            progress,
            cancellationToken).ConfigureAwait(true);

        // A run that finished after cancellation was requested counts as cancelled too. The result
        // is not placed, so the original stays exactly as it was.
        if (result.Error == TranslateError.Canceled || (result.IsSuccess && cancellationToken.IsCancellationRequested))
        {
            UpscaleQueue.Update(job.Id, "취소됨 · 원본은 그대로입니다", 0, finished: true);
            DiagnosticLog.Write("translate-canceled", $"file={Path.GetFileName(target.Path)}");
            return;
        }
        if (!result.IsSuccess)
        {
            FailTranslate(job, TranslateFailureText.Describe(result.Error, result.Detail));
            DiagnosticLog.Write("translate-failed", $"file={Path.GetFileName(target.Path)} error={result.Error}");
            return;
        }

        UpscaleQueue.Update(job.Id, "결과 파일을 놓는 중…", 100d);
        // A book keeps the extension chosen for its original container, while a page takes
        // whatever extension the service returned.
        var extension = target.IsBook
            ? TranslateResultExtension.ForBook(target.Path)
            : Path.GetExtension(result.OutputPath);
        var placed = await PlaceTranslationAsync(job, result.OutputPath, extension).ConfigureAwait(true);
        if (!placed.IsSuccess)
        {
            FailTranslate(job, placed.Note);
            DiagnosticLog.Write("translate-place-failed", $"file={Path.GetFileName(target.Path)} detail={placed.Note}");
            return;
        }

        var done = TranslateQueueText.DescribeDone(placed);
        UpscaleQueue.Update(job.Id, done, 100d, finished: true);
        Notify(done);
        DiagnosticLog.Write("translate-done", $"file={Path.GetFileName(target.Path)} result={Path.GetFileName(placed.FinalPath)} overwrote={placed.Overwrote}");
        // A sibling page or book now exists next to the original, so the neighbour list for whatever
        // is open has to be built again.
        InvalidateNeighbors();
        // The neighbour list is only rebuilt at once when a book is open. Otherwise the
        // invalidation above is enough.
        if (_currentBookPath is { } showing)
        {
            RefreshNeighborsAsync(showing);
        }
    }

    /// <summary>Moves a finished translation into view. The file work is pushed off the dispatcher thread.
    /// When the original cannot be sent to the recycle bin, the result is placed beside it instead.</summary>
    private async Task<TranslatePlacementResult> PlaceTranslationAsync(
        BackgroundTranslateJob job,
        string resultPath,
        string extension)
    {
        var original = job.Target.Path;

        // The staging path and failure text come back through out parameters, so they are carried
        // out of Task.Run in a tuple.
        var (staged, staging, detail) = await Task.Run(() => (
            TranslatePlacement.TryStage(original, resultPath, out var locatedStaging, out var failure),
            locatedStaging,
            failure)).ConfigureAwait(true);
        // Nothing has been touched yet at this point, so failing here leaves the original and its
        // folder as they were.
        if (!staged)
        {
            return TranslatePlacementResult.Failure(detail ?? "결과를 원본 폴더에 쓰지 못했습니다.");
        }

        // Sibling mode never touches the original. An empty note means the result was placed
        // beside it by choice, not as a fallback.
        if (job.Mode == TranslateSaveMode.NewFile)
        {
            return await Task.Run(() => PlaceBesideOrDiscard(original, staging, extension, string.Empty)).ConfigureAwait(true);
        }

        // The existence probe is passed in, so the check runs against the real file system. A
        // non-null reason means overwriting is refused and the result goes beside the original.
        var blockedReason = await Task.Run(() => TranslatePlacement.OverwriteBlockedReason(original, extension, File.Exists)).ConfigureAwait(true);
        if (blockedReason is not null)
        {
            return await Task.Run(() => PlaceBesideOrDiscard(original, staging, extension, blockedReason)).ConfigureAwait(true);
        }

        // The source shown right now is closed first so its file is released before it is replaced.
        var wasOpen = IsShowing(original);
        // This must happen before the erase. An open book or page can still hold the file, and
        // then sending it to the recycle bin can fail.
        if (wasOpen)
        {
            var openBook = TakeOpenBook();
            if (openBook is not null)
            {
                await openBook.DisposeAsync().ConfigureAwait(true);
            }
            _currentBookPath = null;
            _displayedFile.Clear();
            _filter?.OpenBook(null);
        }

        // There is no cancellation here. Once the old file is being recycled, closing the window
        // does not stop the step halfway between erase and placement.
        var erased = await Task.Run(
            () => _eraser.EraseAsync(original, Core.Filing.BookDeleteAction.Recycle, null, CancellationToken.None).AsTask()).ConfigureAwait(true);

        TranslatePlacementResult placed;
        if (erased.IsDeleted)
        {
            placed = await Task.Run(() => TranslatePlacement.PlaceOver(original, staging, extension)).ConfigureAwait(true);
        }
        else
        {
            // The result is only placed over the original after the original is in the recycle
            // bin. If that fails, the result is placed beside it with this reason as the note.
            var why = "원본을 휴지통으로 보내지 못해 덮어쓰지 않았습니다: " + DeleteText.Describe(in erased);
            placed = await Task.Run(() => PlaceBesideOrDiscard(original, staging, extension, why)).ConfigureAwait(true);
        }

        DiagnosticLog.Write(
            "translate-overwrite",
            $"file={Path.GetFileName(original)} recycled={erased.IsDeleted} error={erased.Error} placed={placed.IsSuccess}");

        if (wasOpen)
        {
            // The new file is shown where the old one was. When the original was kept, it is opened again.
            var reopen = placed.IsSuccess ? placed.FinalPath : erased.IsDeleted ? null : original;
            if (reopen is not null)
            {
                BeginOpen(reopen, OpenOrigin.Internal);
            }
        }
        return placed;
    }

    private static TranslatePlacementResult PlaceBesideOrDiscard(
        string original,
        string staging,
        string extension,
        string note)
    {
        var placed = TranslatePlacement.PlaceBeside(original, staging, extension, note);
        if (!placed.IsSuccess)
        {
            // The staged file is only removed when it could not be placed anywhere, so a failed
            // placement leaves no stray file behind.
            TranslatePlacement.Discard(staging);
        }
        return placed;
    }

    /// <summary>Whether the source being replaced is the one shown right now, as the book or as the page
    /// being shown. Only then is it closed before the move.</summary>
    private bool IsShowing(string path)
    {
        // The path is made absolute and compared without regard to case, matching how Windows
        // treats paths. A relative or differently cased spelling of the open file still counts as
        // showing.
        var full = Path.GetFullPath(path);
        return string.Equals(_currentBookPath, full, StringComparison.OrdinalIgnoreCase)
            || string.Equals(_displayedFile.Path, full, StringComparison.OrdinalIgnoreCase);
    }

    private void FailTranslate(BackgroundTranslateJob job, string text)
    {
        UpscaleQueue.Update(job.Id, "실패 · " + text, 0, finished: true);
        Notify(text);
    }

    /// <summary>Reads the log left by the previous run, off to the side of startup.</summary>
    private void BeginRestoreUndoLog() => _ = RestoreUndoLogAsync();

    private void BeginUndoFiling() => _ = UndoFilingAsync();

    /// <summary>Loads the saved log into the filer unless filings were already recorded in this session.
    /// Either way the log counts as restored afterwards, so saving it is allowed.</summary>
    private async Task RestoreUndoLogAsync()
    {
        try
        {
            // Filings recorded earlier in this session take priority. Loading the saved log on top
            // of them would mix two histories.
            if (_filer.Undo.Count > 0)
            {
                return;
            }
            await FilingUndoStore.LoadIntoAsync(_filer.Undo, FilingUndoStore.DefaultFilePath, _closing.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // The window is closing.
        }
        finally
        {
            // This is set in finally, so it is also set after cancellation or a failed load. A
            // later save then writes whatever the filer holds.
            _undoLogRestored = true;
        }
    }

    /// <summary>Undoes the last filing the log holds and puts the book back where it was. No confirmation
    /// is asked.</summary>
    private async Task UndoFilingAsync()
    {
        FilingResult outcome;
        try
        {
            outcome = await _filer.UndoLastAsync(new Progress<Core.Filing.FilingProgress>(ReportFilingProgress), _closing.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Closing the window is the only thing that can end this while it waits.
            return;
        }

        Notify(FilingText.DescribeUndo(in outcome));

        // A failed or empty undo moved nothing, so the list and the saved log are left alone.
        if (!outcome.IsFiled)
        {
            return;
        }

        // The book is back where it came from, so that folder's list is refreshed and the log saved.
        RestoreToFolderList(outcome.DestinationPath);
        // This is awaited, so the log on disk matches the filer before this undo counts as done.
        await SaveUndoLogAsync().ConfigureAwait(true);
    }

    /// <summary>Persists the log after an undo has committed. Awaited rather than scheduled so a second undo
    /// cannot read the store while this is still writing it. Skipped until the saved log has been read,
    /// so the file on disk is not overwritten with a partial log.</summary>
    private async Task SaveUndoLogAsync()
    {
        if (!_undoLogRestored)
        {
            return;
        }
        try
        {
            await FilingUndoStore.SaveAsync(_filer.Undo, FilingUndoStore.DefaultFilePath, _closing.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Closing beat the file work.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The undo already worked and what is on screen is right, so failing to rewrite the log
            // is reported rather than allowed to unwind an operation that succeeded.
            Notify($"되돌리기 기록을 남기지 못했습니다: {ex.Message}");
        }
    }

    /// <summary>Refreshes the folder list around a book that an undo brought back.</summary>
    private void RestoreToFolderList(string? restoredPath)
    {
        if (string.IsNullOrEmpty(restoredPath))
        {
            return;
        }

        InvalidateNeighbors();
        RefreshNeighborsAsync(restoredPath);
    }

    /// <summary>Fetches the update feed after a delay and, when a newer build is offered, downloads it.
    /// Put to one side, so the first window is already up before the network is consulted.</summary>
    private void BeginUpdateCheck()
    {
        _ = CheckForUpdateAsync();
    }

    private async Task CheckForUpdateAsync()
    {
        var closing = _closing.Token;

        // A failure before the download starts shows nothing; the flag decides that.
        var downloading = false;
        try
        {
            await Task.Delay(UpdateCheckDelay, closing).ConfigureAwait(true);
            DiagnosticLog.Write("update-check", $"feed={UpdateFeedAddress} running={BuildStamp.Line}");
            var inquiry = new UpdateInquiry(UpdateFeedAddress);
            var pending = await inquiry.AskAsync(closing).ConfigureAwait(true);
            if (pending is null)
            {
                DiagnosticLog.Write("update-none", $"running={BuildStamp.Line}");
                return;
            }
            DiagnosticLog.Write("update-offered", $"version={pending.Version} running={BuildStamp.Line}");

            _updateNotice.ShowDownloading(0);
            downloading = true;
            // Download progress can be reported off the UI thread, so each update is queued onto
            // the dispatcher before it touches the notice.
            var progress = new UpdateDownloadProgress(percent =>
                DispatcherQueue.TryEnqueue(() => _updateNotice.ShowDownloading(percent)));
            await pending.InstallAsync(progress.Report, closing).ConfigureAwait(true);
            _updateNotice.ShowReady(pending.Version);
            DiagnosticLog.Write("update-ready", $"version={pending.Version} restartApplies=true");
        }
        catch (OperationCanceledException)
        {
            DiagnosticLog.Write("update-canceled", $"downloading={downloading}");
        }
        catch (Exception ex) when (ex is Velopack.Exceptions.NotInstalledException
                                    or Velopack.Exceptions.AcquireLockFailedException
                                    or Velopack.Exceptions.ChecksumFailedException
                                    or HttpRequestException
                                    or System.Text.Json.JsonException
                                    or IOException
                                    or UnauthorizedAccessException
                                    or InvalidOperationException
                                    or FormatException)
        {
            DiagnosticLog.Write(
                "update-failed",
                $"type={ex.GetType().Name} message={ex.Message} downloading={downloading}");
            // Without this, a notice stuck on "downloading" would stay up after a failed download.
            if (downloading)
            {
                _updateNotice.ShowFailed();
            }
        }
    }

    void IShellCommands.ShowUpscale() => BeginShowUpscale();

    void IShellCommands.RunUpscale() => BeginRunSavedUpscale();

    bool IShellCommands.HasUpscaleComparison => _upscaleComparison is not null;

    void IShellCommands.ToggleUpscaleComparison() => ToggleUpscaleComparison();

    void IShellCommands.ApplyUpscaleResult() => _ = ApplyUpscaleResultAsync();

    void IShellCommands.SaveUpscaleResultAs() => _ = SaveUpscaleResultAsAsync();

    void IShellCommands.CancelUpscaleComparison() => BeginCancelUpscaleComparison();

    /// <summary>Copies the AI result on display to a file the reader picks; the comparison stays open.</summary>
    private async Task SaveUpscaleResultAsAsync()
    {
        UpscaleComparison? comparison = _upscaleComparison;
        if (comparison?.SelectedResult is not { } selected)
        {
            Notify("먼저 저장할 AI 결과를 표시해 주세요.");
            return;
        }

        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName =
                $"{Path.GetFileNameWithoutExtension(comparison.OriginalPath)}" +
                $"-upscaled-{selected.ModelId}"
        };
        string extension = Path.GetExtension(selected.Path);
        // Only the result's own extension is offered, so the copied bytes always match the chosen
        // file type.
        picker.FileTypeChoices.Add("업스케일 결과", new List<string> { extension });
        // A desktop window must give the picker its owner handle before it is shown, or the picker
        // call fails.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));

        StorageFile? destination = await picker.PickSaveFileAsync();
        if (destination is null)
        {
            return;
        }

        // Overwrite is allowed because the picker has already asked the user about replacing an
        // existing file.
        await Task.Run(() => File.Copy(selected.Path, destination.Path, overwrite: true), _closing.Token)
            .ConfigureAwait(true);
        Notify($"AI 결과를 새 파일로 저장했습니다: {destination.Path}");
    }

    private void BeginShowUpscale() => _ = ObserveShowUpscaleAsync(ShowUpscaleAsync());

    private void BeginRunSavedUpscale() => _ = ObserveShowUpscaleAsync(RunSavedUpscaleAsync());

    /// <summary>Surfaces user-initiated background failures instead of letting them leak from an
    /// unobserved fire-and-forget task.</summary>
    private async Task ObserveShowUpscaleAsync(Task operation)
    {
        // Every exception is caught here, because callers discard this task and nothing else would
        // observe its failure.
        try { await operation.ConfigureAwait(true); }
        catch (Exception ex)
        {
            DiagnosticLog.Write("upscale-dialog-failed", $"type={ex.GetType().Name} message={ex.Message}");
            Notify("AI 업스케일 창을 열지 못했습니다: " + ex.Message);
        }
    }

    private void BeginRestorePendingUpscaleComparison() =>
        _ = ObserveRestorePendingUpscaleComparisonAsync(RestorePendingUpscaleComparisonAsync());

    private async Task ObserveRestorePendingUpscaleComparisonAsync(Task operation)
    {
        try { await operation.ConfigureAwait(true); }
        catch (Exception ex)
        {
            DiagnosticLog.Write("upscale-comparison-restore-failed", $"type={ex.GetType().Name} message={ex.Message}");
            Notify("지난 AI 업스케일 결과를 복원하지 못했습니다: " + ex.Message);
        }
    }

    private async Task RestorePendingUpscaleComparisonAsync()
    {
        var pending = _settings.Upscale.PendingComparison;
        if (pending is null)
        {
            return;
        }

        // The saved result files are checked off the UI thread, and the check stops when the
        // window closes.
        var (restore, failureText) = await Task.Run(() =>
        {
            var restored = PendingUpscaleRestore.TryCreate(pending, out var failure);
            return (restored, failure);
        }, _closing.Token).ConfigureAwait(true);
        if (restore is null)
        {
            // An unrestorable record is cleared, so the next start does not try and fail again.
            ForgetPendingUpscaleComparison();
            Notify(failureText ?? "지난 AI 업스케일 결과를 복원할 수 없어 선택 기록을 정리했습니다.");
            return;
        }

        var comparison = new UpscaleComparison(
            restore.OriginalPath,
            restore.Results,
            restore.CanReplaceOriginal,
            restore.OriginalPageIndex,
            restore.ArchiveEntryName);
        var selectedIndex = restore.SelectedResultIndex;
        comparison.SelectResult(selectedIndex);
        _upscaleComparison = comparison;
        // The split starts at 0.5, which puts original and result half and half.
        _upscaleSplitRatio = .5;
        ResetUpscaleZoom();

        PopulateUpscaleResultSelector(restore.Results);
        SyncUpscaleResultSelector(selectedIndex);
        // The record is saved again as rebuilt from the restored comparison, so the stored
        // settings match what is shown.
        RememberPendingUpscaleComparison(comparison);
        var selected = restore.Results[selectedIndex];
        UpscaleResultLabel.Text = UpscaleResultCaption.ForSelector(selected.ModelId);
        await ShowUpscaleComparisonOverlayAsync(comparison.OriginalPath, selected.Path, selected.ModelId)
            .ConfigureAwait(true);

        DiagnosticLog.Write(
            "upscale-comparison-restored",
            $"original={Path.GetFileName(comparison.OriginalPath)} results={restore.Results.Length} " +
            $"selected={selected.ModelId}");
        Notify("지난 AI 업스케일 결과가 남아 있습니다. 적용할 결과·원본 유지·취소 중 하나를 선택해 주세요.");
    }

    private void RememberPendingUpscaleComparison(UpscaleComparison comparison)
    {
        _settings = _settings with
        {
            Upscale = _settings.Upscale with
            {
                PendingComparison = new PendingUpscaleComparison
                {
                    OriginalPath = comparison.OriginalPath,
                    Results = comparison.Results.Select(result => new PendingUpscaleResult
                    {
                        ModelId = result.ModelId,
                        Path = result.Path,
                    }).ToArray(),
                    CanReplaceOriginal = comparison.CanReplaceOriginal,
                    OriginalPageIndex = comparison.OriginalPageIndex,
                    SelectedResultIndex = comparison.SelectedResultIndex,
                    ArchiveEntryName = comparison.ArchiveEntryName,
                },
            },
        };
        RequestSave();
    }

    private void ForgetPendingUpscaleComparison()
    {
        if (_settings.Upscale.PendingComparison is null)
        {
            return;
        }
        // When there is no record, the settings are not rewritten, and an unneeded save is
        // avoided.
        _settings = _settings with { Upscale = _settings.Upscale with { PendingComparison = null } };
        RequestSave();
    }
    /// <summary>Opens the configuration dialog, and when accepted starts one run. A running job is cancelled
    /// instead when either <see cref="IShellCommands.ShowUpscale"/> or <see cref="IShellCommands.RunUpscale"/>
    /// is invoked.</summary>
    private async Task ShowUpscaleAsync(UpscaleTarget? preferredTarget = null)
    {
        if (_upscaling is { } running)
        {
            await running.CancelAsync().ConfigureAwait(true);
            Notify("AI 업스케일 중지를 요청했습니다.");
            return;
        }

        // The page being shown is what gets passed, or the book when there is no page.
        var path = _displayedFile.Path ?? _currentBookPath;
        if (string.IsNullOrWhiteSpace(path) || !_lastStatus.HasContent)
        {
            Notify("먼저 이미지나 ZIP 만화책을 열어 주세요.");
            return;
        }

        var root = Content?.XamlRoot;
        if (root is null)
        {
            return;
        }

        var isBook = IsArchiveBook(_currentBookPath);
        var dialog = new UpscaleDialog(isBook, ReadUpscaleApiKey(), _settings.Upscale, preferredTarget) { XamlRoot = root };
        // Both a non-primary close and a missing choice end here without changing the settings.
        if (await ModalDialog.ShowModalAsync(dialog) != ContentDialogResult.Primary || dialog.Choice is not { } choice)
        {
            return;
        }

        // The key is stored before the settings are touched. If the secure store fails, the
        // settings stay unchanged and nothing runs.
        if (choice.Engine == UpscaleEngineKind.Remote && !UpscaleCredentialStore.Save(choice.ApiKey, out var saveError))
        {
            Notify("API 키를 안전하게 저장하지 못했습니다: " + saveError);
            return;
        }

        // The endpoint, models and options are all stored, so the next run starts from the same
        // choices. Trailing slashes are folded off so "a/" and "a" resolve to the same request address.
        _settings = _settings with
        {
            Upscale = _settings.Upscale with
            {
                Engine = choice.Engine,
                Endpoint = choice.Endpoint.ToString().TrimEnd('/'),
                ModelId = choice.ModelIds[0],
                ModelIds = choice.ModelIds,
                Scale = choice.Options.Scale,
                RestoreFace = choice.Options.RestoreFace,
                EnhanceTexture = choice.Options.EnhanceTexture,
                RunInBackground = choice.RunInBackground,
                OutputFormat = choice.Options.OutputFormat,
                Quality = choice.Options.Quality,
                ArchiveCompression = choice.Options.ArchiveCompression,
                ArchiveConcurrency = choice.Options.Concurrency,
                ApiKeyInitialized = true,
            },
        };
        RequestSave();

        // Saving an empty key clears it. The settings are kept, but there is nothing to run with.
        if (choice.Engine == UpscaleEngineKind.Remote && string.IsNullOrWhiteSpace(choice.ApiKey))
        {
            Notify("AI 업스케일 API 키를 지웠습니다.");
            return;
        }

        // Runs with the same root the dialog came from.
        if (choice.RunInBackground)
        {
            EnqueueBackgroundUpscale(path, choice);
        }
        else
        {
            await StartUpscaleAsync(path, choice, root).ConfigureAwait(true);
        }
    }

    /// <summary>Runs the most recently used configuration without showing the dialog, the keyboard and touch
    /// paths for a run. When no usable configuration exists the dialog opens instead, which is the same
    /// behaviour a first-time user gets from the menu.</summary>
    private async Task RunSavedUpscaleAsync()
    {
        if (_upscaling is { } running)
        {
            await running.CancelAsync().ConfigureAwait(true);
            Notify("AI 업스케일 중지를 요청했습니다.");
            return;
        }

        var path = _displayedFile.Path ?? _currentBookPath;
        if (string.IsNullOrWhiteSpace(path) || !_lastStatus.HasContent)
        {
            Notify("먼저 이미지나 ZIP 만화책을 열어 주세요.");
            return;
        }

        var kind = _settings.Upscale.Engine;
        var key = ReadUpscaleApiKey();
        // The return value is ignored. When the saved endpoint is missing or not absolute, uri is
        // left null.
        Uri.TryCreate(_settings.Upscale.Endpoint, UriKind.Absolute, out var uri);
        // Local runs do not use a credential, so a missing endpoint falls back to a local address. Remote
        // runs need a saved endpoint and key, and an incomplete configuration opens the dialog instead.
        if (kind == UpscaleEngineKind.Remote && (string.IsNullOrWhiteSpace(key) || uri is null))
        {
            Notify($"저장된 AI 설정이 없습니다. {KeyMap.Describe(InputCommand.ShowUpscale)}에서 서버와 API 키를 먼저 설정해 주세요.");
            await ShowUpscaleAsync().ConfigureAwait(true);
            return;
        }

        // This fallback is reached only for local runs, since a remote run with no endpoint has
        // already returned.
        uri ??= new Uri("http://localhost");

        var background = _settings.Upscale.RunInBackground;
        // An empty list falls back to the single saved model, so models[0] below always exists.
        IReadOnlyList<string> models = _settings.Upscale.ModelIds.Count > 0 ? _settings.Upscale.ModelIds : [_settings.Upscale.ModelId];
        var choice = new UpscaleDialogChoice(
            kind,
            uri,
            key,
            IsArchiveBook(_currentBookPath) ? UpscaleTarget.WholeArchive : UpscaleTarget.CurrentImage,
            models,
            new UpscaleRequestOptions
            {
                ModelId = models[0],
                Scale = _settings.Upscale.Scale,
                OutputFormat = _settings.Upscale.OutputFormat,
                Quality = _settings.Upscale.Quality,
                ArchiveCompression = _settings.Upscale.ArchiveCompression,
                Concurrency = _settings.Upscale.ArchiveConcurrency,
                RestoreFace = _settings.Upscale.RestoreFace,
                EnhanceTexture = _settings.Upscale.EnhanceTexture,
            },
            background && models.Count == 1);

        if (choice.RunInBackground)
        {
            EnqueueBackgroundUpscale(path, choice);
        }
        else
        {
            var root = Content?.XamlRoot;
            if (root is not null)
            {
                await StartUpscaleAsync(path, choice, root).ConfigureAwait(true);
            }
        }
    }

    /// <summary>Loads the stored credential. The first time, with nothing stored, the default key is seeded
    /// once; an explicit empty clear afterwards is kept.</summary>
    private string ReadUpscaleApiKey()
    {
        var stored = UpscaleCredentialStore.Read();
        // When the key is empty but already initialized, the user cleared it, and empty is
        // returned rather than seeding the default again.
        if (stored.Length > 0 || _settings.Upscale.ApiKeyInitialized)
        {
            return stored;
        }

        stored = UpscaleDefaults.ApiKey;
        // The flag is set only when the store accepted the key, so a failed save tries seeding
        // again next time.
        if (UpscaleCredentialStore.Save(stored, out _))
        {
            _settings = _settings with { Upscale = _settings.Upscale with { ApiKeyInitialized = true } };
            RequestSave();
        }
        return stored;
    }

    private async Task StartUpscaleAsync(string displayedPath, UpscaleDialogChoice choice, XamlRoot root)
    {
        // The last answers make opening the dialog again not start from a blank one.
        _lastUpscaleChoice = choice;
        // A whole book never runs under the modal progress dialog. It always goes to the
        // background queue.
        if (choice.Target == UpscaleTarget.WholeArchive)
        {
            EnqueueBackgroundUpscale(displayedPath, choice);
            return;
        }

        // The token is linked to the window's, so closing the window cancels the run the same way
        // the dialog's cancel button does.
        var work = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _upscaling = work;
        var progress = new UpscaleProgressDialog(choice.Engine) { XamlRoot = root };
        // The handler is kept in a variable so exactly this delegate can be removed in finally.
        EventHandler cancelRequested = (_, _) => work.Cancel();
        progress.CancelRequested += cancelRequested;
        // The dialog task is not awaited here, so the run proceeds while the dialog stays open.
        var progressLifetime = ModalDialog.ShowModalAsync(progress);

        // Lets the progress dialog appear before the run starts.
        await Task.Yield();
        try
        {
            await RunUpscaleAsync(
                displayedPath,
                choice,
                progress,
                work.Token).ConfigureAwait(true);
        }
        finally
        {
            // The order matters. The handler is detached before hiding, so hiding cannot cancel a
            // finished token. The dialog is fully closed before the token source is disposed.
            progress.CancelRequested -= cancelRequested;
            progress.Hide();
            await progressLifetime.ConfigureAwait(true);
            _upscaling = null;
            work.Dispose();
        }
    }

    /// <summary>Updates the remembered list of models the local engine does not support, and saves the
    /// settings only when that list changed.</summary>
    private void RememberLocalModelSupport(IReadOnlyList<(string ModelId, UpscaleResult Result)> completed)
    {
        var updated = LocalModelSupportMemo.Update(_settings.Upscale.LocallyUnsupportedModels, completed);
        // The lists are compared without regard to case, so a change in case alone does not
        // trigger a save.
        if (updated.SequenceEqual(_settings.Upscale.LocallyUnsupportedModels, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        _settings = _settings with
        {
            Upscale = _settings.Upscale with { LocallyUnsupportedModels = updated },
        };
        RequestSave();
        DiagnosticLog.Write(
            "upscale-local-support-updated",
            "unsupported=" + string.Join(',', updated));
    }
}
