/*
 * Runs an AI upscale of the displayed image or of a whole archive book, then manages the
 * comparison view that follows. RunUpscaleAsync prepares a per-run work directory and turns an
 * archive page into a temporary PNG when needed. It runs each chosen model, one after another for
 * the local engine and concurrently otherwise, retries transient failures once, and stores the
 * outcome as an UpscaleComparison in _upscaleComparison. The selector, keyboard and button
 * handlers then read and clear that shared field to switch, delete, keep, cancel or apply results.
 * _syncingUpscaleResultSelector and _deletingUpscaleResult keep programmatic selector changes and
 * overlapping deletes from re-entering.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using XView.App.Controls;
using XView.App.Diagnostics;
using XView.App.Dialogs;
using XView.App.Menu;
using XView.App.Settings;
using XView.App.Overlays;
using XView.App.Rendering;
using XView.App.Upscale;
using XView.Core.Pipeline;
using XView.Render;

namespace XView.App
{
    public sealed partial class MainWindow : Window, IViewerCommands, IShellCommands, IFilingSlotCommands, IFolderListCommands
    {
        /// <summary>
        /// Runs on the UI thread. Every await uses ConfigureAwait(true), so dialog, overlay and
        /// selector updates resume on that thread.
        /// </summary>
        private async Task RunUpscaleAsync(string displayedPath, UpscaleDialogChoice choice,
            UpscaleProgressDialog progress, CancellationToken cancellationToken)
        {
            var wholeArchive = choice.Target == UpscaleTarget.WholeArchive;
            // Whole-archive mode checks the open book, not displayedPath, because the archive
            // itself is the input in that mode.
            if (wholeArchive && !IsArchiveBook(_currentBookPath))
            {
                Notify("ZIP/CBZ/RAR/CBR 책에서만 전체 업스케일을 할 수 있습니다.");
                return;
            }
            // Read before any await, so the exported page and the page index stored in the
            // comparison are the page shown when the run began.
            var pageIndex = _lastStatus.CurrentIndex;
            progress.SetStatus("업스케일할 이미지를 준비하고 있습니다…");
            // For a single page of an archive, displayedPath is the archive path itself. This is
            // why the branch below exports the decoded frame instead of passing the file on.
            var originalPath = wholeArchive ? _currentBookPath! : displayedPath;
            var root = UpscalePaths.ResolveRoot(_settings.Upscale.WorkRoot);
            // Creating the directory runs on the thread pool and can be cancelled before it
            // starts. The tuple carries the success flag, the new directory and the error detail
            // back to the UI thread.
            var (workRootPrepared, workDirectory, workRootError) = await Task.Run(() =>
            {
                var ok = UpscalePaths.TryCreateWorkDirectory(root, out var directory, out var detail);
                return (ok, directory, detail);
            }, cancellationToken).ConfigureAwait(true);
            // On failure the dialog shows the error, and the method returns only after the user
            // closes it, so the dialog is not left without an owner.
            if (!workRootPrepared)
            {
                progress.SetFailure("설정 오류",
                    workRootError ?? "작업 폴더를 만들 수 없습니다.");
                DiagnosticLog.Write("upscale-workroot-failed",
                    "root=" + root + " detail=" + workRootError);
                await progress.WaitForCloseAsync().ConfigureAwait(true);
                return;
            }
            // The directory is added to the in-use set, and the lease over the same set and
            // directory is disposed in the finally. Every exit after this point, including the
            // early returns inside the try, therefore reaches that Dispose.
            _upscaleWorkDirectoriesInUse.Add(workDirectory);
            var releaseWorkDirectory =
                new WorkDirectoryLease(_upscaleWorkDirectoriesInUse, workDirectory);
            try
            {
                var sourcePath = originalPath;
                var sourceIsTemporary = false;
                var archiveEntryName = string.Empty;
                // Taken only for single-image runs on archive books. Whole-archive runs and plain
                // image files keep originalPath as the source.
                if (!wholeArchive && IsArchiveBook(displayedPath))
                {
                    // An archive page may be AVIF, HEIC or another format the
                    // image processor does not read. Export the decoded current
                    // frame instead of reading the raw archive entry.
                    var provider = _clipboardProvider;
                    if (provider is null)
                    {
                        Notify("현재 페이지가 아직 준비되지 않아 업스케일할 수 없습니다.");
                        return;
                    }
                    // The PNG export runs on the thread pool. A null result means the current
                    // frame is not available yet, and the run stops with the same notice as a
                    // missing provider.
                    var bytes = await Task.Run(
                        () => provider.ExportCurrentAsPngAsync(pageIndex),
                        cancellationToken).ConfigureAwait(true);
                    if (bytes is null)
                    {
                        Notify("현재 페이지가 아직 준비되지 않아 업스케일할 수 없습니다.");
                        return;
                    }
                    // The PNG goes into this run's own work directory. sourceIsTemporary stops
                    // canReplace below from offering in-place replacement of this temporary file.
                    sourcePath = UpscalePaths.SamplePath(workDirectory);
                    await File.WriteAllBytesAsync(sourcePath, bytes, cancellationToken)
                        .ConfigureAwait(true);
                    sourceIsTemporary = true;
                    // Only flat ZIP/CBZ entries can be replaced in place. A
                    // RAR page is still exported to a temporary PNG above and
                    // opened as an ordinary book after it is applied.
                    archiveEntryName = IsZipArchive(displayedPath)
                        ? provider.PageName(pageIndex)
                        : string.Empty;
                }
                // Whole-archive runs keep the user's chosen format. A single image takes the
                // format OutputFormatFor gives for the ZIP entry name when one was recorded, and
                // otherwise for sourcePath. A RAR page has an empty entry name, so its format
                // comes from the temporary PNG path.
                var options = choice.Options with
                {
                    OutputFormat = wholeArchive
                        ? choice.Options.OutputFormat
                        : OutputFormatFor(archiveEntryName.Length > 0
                            ? archiveEntryName
                            : sourcePath)
                };
                // A single client instance serves every model run in this batch, including the
                // retries below.
                var client = UpscaleEngineFactory.Create(choice.Engine, UpscaleHttp,
                    choice.Endpoint, choice.ApiKey);
                var processingMode = choice.Engine == UpscaleEngineKind.Local
                    ? "차례로"
                    : "동시에";
                progress.SetStatus(wholeArchive
                    ? $"ZIP 전체를 {choice.ModelIds.Count}개 모델로 {processingMode} 처리하고 있습니다…"
                    : $"현재 이미지를 {choice.ModelIds.Count}개 모델로 {processingMode} 처리하고 있습니다…");
                // One flag per model id, compared case-insensitively. The progress callback in
                // RunOneAsync sets a flag to true, and the failure presentation reads the flags.
                // Two ids that differ only in case make ToDictionary throw.
                var modelProcessingStarted = choice.ModelIds.ToDictionary(
                    modelId => modelId, _ => false, StringComparer.OrdinalIgnoreCase);
                progress.PrepareModels(choice.ModelIds);
                Notify(wholeArchive
                    ? "ZIP 전체를 AI 업스케일하는 중… 도구 메뉴에서 다시 누르면 멈춥니다."
                    : "현재 이미지를 AI 업스케일하는 중… 도구 메뉴에서 다시 누르면 멈춥니다.");
                // Both branches return one entry per model id in choice.ModelIds order, because
                // Task.WhenAll keeps the order of its input tasks.
                var completed = choice.Engine == UpscaleEngineKind.Local
                    // Feed local NPU sizing back into the still-pending queue.
                    ? await RunSequentialUpscaleAsync().ConfigureAwait(true)
                    : await Task.WhenAll(choice.ModelIds
                        .Select(RunOneAsync)).ConfigureAwait(true);
                // Each retryable failure is retried exactly once, one model at a time even for
                // remote engines. The retried entry replaces the old one in place and is not
                // checked again.
                for (var index = 0; index < completed.Length; index++)
                {
                    if (!IsRetryableUpscaleFailure(completed[index].Result))
                        continue;
                    progress.SetStatus("일시적으로 실패한 모델을 다시 처리하고 있습니다: "
                        + completed[index].ModelId);
                    DiagnosticLog.Write("upscale-model-retry",
                        $"model={completed[index].ModelId} error={completed[index].Result.Error} "
                        + $"detail={completed[index].Result.Detail}");
                    completed[index] = await RunOneAsync(completed[index].ModelId)
                        .ConfigureAwait(true);
                }
                // Support is recorded only after the retries, so it reflects the final result of
                // each local model.
                if (choice.Engine == UpscaleEngineKind.Local)
                {
                    RememberLocalModelSupport(completed);
                }
                var outcome = UpscaleBatchOutcome.From(completed);
                var results = outcome.Results;
                var failures = outcome.Failures;
                // With no usable result, the failure category and detail go to the dialog and the
                // log. The method waits for the dialog to close before returning, and no
                // comparison is created.
                if (outcome.NothingSucceeded)
                {
                    var failure = UpscaleFailurePresentation.From(
                        failures, modelProcessingStarted);
                    progress.SetFailure(failure.Category, failure.Detail);
                    DiagnosticLog.Write("upscale-batch-failed",
                        $"category={failure.Category} failures={DescribeUpscaleFailures(failures)} successes={results.Length}");
                    await progress.WaitForCloseAsync().ConfigureAwait(true);
                    return;
                }
                progress.SetStatus("결과 파일을 열고 있습니다…");
                // An archive page can be replaced only when a ZIP entry name was recorded and
                // CanReplaceImageInPlace accepts that name with the chosen output format.
                var archiveReplaceable = archiveEntryName.Length > 0
                    && CanReplaceImageInPlace(archiveEntryName, options.OutputFormat);
                // A whole archive is always replaceable. A single image is replaceable through its
                // ZIP entry, or when the source is the original file rather than a temporary
                // export. An exported RAR page has a temporary source and an empty entry name, so
                // it cannot be replaced.
                var canReplace = wholeArchive || archiveReplaceable
                    || (!sourceIsTemporary && CanReplaceImageInPlace(
                        originalPath, options.OutputFormat));
                // The entry name is kept only when replacement through it is allowed.
                // ApplyUpscaleResultAsync treats an empty name as replacing the whole file.
                _upscaleComparison = new UpscaleComparison(
                    originalPath, results, canReplace, pageIndex,
                    archiveReplaceable ? archiveEntryName : string.Empty);
                // Each new comparison starts with the split in the middle and the zoom reset, and
                // the first result is selected.
                _upscaleSplitRatio = 0.5;
                ResetUpscaleZoom();
                PopulateUpscaleResultSelector(results);
                RememberPendingUpscaleComparison(_upscaleComparison);
                DiagnosticLog.Write("upscale-comparison-created",
                    $"original={Path.GetFileName(originalPath)} results={string.Join(',', results.Select(item => item.ModelId))} count={results.Length} currentBook={Path.GetFileName(_currentBookPath)}");
                UpscaleResultLabel.Text = UpscaleResultCaption.ForSelector(results[0].ModelId);
                // With auto-apply checked and replacement possible, the first result is applied
                // without showing the overlay. LockAutoApply is called before the await so the
                // option cannot change while the apply runs.
                if (progress.AutoApply && canReplace)
                {
                    progress.LockAutoApply();
                    DiagnosticLog.Write("upscale-auto-apply",
                        $"model={results[0].ModelId} results={results.Length} entry={_upscaleComparison.ArchiveEntryName}");
                    await ApplyUpscaleResultAsync().ConfigureAwait(true);
                    return;
                }
                await ShowUpscaleComparisonOverlayAsync(originalPath, results[0].Path,
                    results[0].ModelId).ConfigureAwait(true);
                // Lists the failed models only when some models failed and at least one succeeded,
                // as in a notice such as 2/3 results made plus one failure.
                var summary = failures.Length == 0 ? string.Empty
                    : " 실패: " + DescribeUpscaleFailures(failures);
                Notify(canReplace
                    ? $"AI 결과 {results.Length}/{completed.Length}개를 만들었습니다.{summary}"
                    : $"AI 결과 {results.Length}/{completed.Length}개를 만들었습니다. 이 형식은 원본 제자리 교체를 지원하지 않습니다.{summary}");

                // Each model writes its own result file in this run's work directory. Its first
                // progress report marks it as started, which the failure text reads.
                async Task<(string ModelId, UpscaleResult Result)> RunOneAsync(string id)
                {
                    // The result path includes the model id, so concurrent runs in the same work
                    // directory write to separate files.
                    var resultPath = UpscalePaths.ResultPath(workDirectory, wholeArchive, options.OutputFormat, id);
                    // Progress<T> captures the synchronization context when it is built.
                    // RunOneAsync is called from the UI thread, so these callbacks update the
                    // dictionary and the dialog on that thread.
                    var modelProgress = new Progress<UpscaleProgress>(update =>
                    {
                        modelProcessingStarted[id] = true;
                        progress.SetModelProgress(id, update.Percent, update.Message);
                    });
                    var request = options with { ModelId = id };
                    var result = wholeArchive
                        ? await client.UpscaleArchiveAsync(sourcePath, resultPath, request, cancellationToken, modelProgress).ConfigureAwait(true)
                        : await client.UpscaleImageAsync(sourcePath, resultPath, request, cancellationToken, modelProgress).ConfigureAwait(true);
                    // Marks the model as finished once the client returns a result, whether that
                    // result is a success or a failure.
                    progress.CompleteModel(id);
                    return (id, result);
                }

                // Awaits each model before starting the next, so a local engine never processes
                // two models at once.
                async Task<(string ModelId, UpscaleResult Result)[]> RunSequentialUpscaleAsync()
                {
                    var runs = new List<(string ModelId, UpscaleResult Result)>(choice.ModelIds.Count);
                    foreach (var id in choice.ModelIds)
                    {
                        runs.Add(await RunOneAsync(id).ConfigureAwait(true));
                    }
                    return runs.ToArray();
                }
            }
            finally
            {
                releaseWorkDirectory.Dispose();
            }
        }

        /// <summary>
        /// Retries download and network failures, and server rejections whose detail begins with
        /// HTTP 408, 429 or any 5xx code. For example, "HTTP 503 …" is retried and "HTTP 400 …" is
        /// not. The &amp;&amp; is evaluated before the ||, so the status checks apply only to
        /// ServerRejected.
        /// </summary>
        private static bool IsRetryableUpscaleFailure(UpscaleResult result) =>
            result.Error is UpscaleError.DownloadFailed or UpscaleError.NetworkFailure
            || result.Error == UpscaleError.ServerRejected && (
                result.Detail.StartsWith("HTTP 408 ", StringComparison.Ordinal)
                || result.Detail.StartsWith("HTTP 429 ", StringComparison.Ordinal)
                || result.Detail.StartsWith("HTTP 5", StringComparison.Ordinal));

        /// <summary>
        /// Formats each failure as "model (Error: Detail)" and joins them with "; ", for logs and
        /// notices.
        /// </summary>
        private static string DescribeUpscaleFailures(
            IEnumerable<(string ModelId, UpscaleResult Result)> failures) =>
            string.Join("; ", failures.Select(item =>
                $"{item.ModelId} ({item.Result.Error}: {item.Result.Detail})"));

        /// <summary>
        /// Without a finished comparison it only notifies. Otherwise it cycles forward to the next
        /// model's result.
        /// </summary>
        private void ToggleUpscaleComparison()
        {
            if (_upscaleComparison is null)
            {
                Notify("먼저 AI 업스케일을 완료해 주세요.");
                return;
            }
            ShowNextUpscaleResult(_upscaleComparison, forward: true);
        }

        /// <summary>
        /// Returns false when there is no comparison, so the caller falls back to ordinary page
        /// navigation. The bypass is logged only when the overlay is still visible even though no
        /// comparison exists.
        /// </summary>
        private bool TryMoveUpscaleComparison(bool forward,
            string source = "comparison-command")
        {
            var comparison = _upscaleComparison;
            if (comparison is null)
            {
                // Let ordinary book/page navigation continue.
                if (UpscaleCompareOverlay.Visibility == Visibility.Visible)
                {
                    DiagnosticLog.Write(
                        "upscale-comparison-navigation-bypassed",
                        $"source={source} forward={forward} active=false currentBook={Path.GetFileName(_currentBookPath)} overlay={UpscaleCompareOverlay.Visibility}");
                }
                return false;
            }
            // The previous index is captured before the move so the log records both ends of the
            // move.
            var previous = comparison.SelectedResultIndex;
            ShowNextUpscaleResult(comparison, forward);
            DiagnosticLog.Write("upscale-comparison-navigation",
                $"source={source} forward={forward} from={previous} to={comparison.SelectedResultIndex} model={comparison.SelectedResult?.ModelId} currentBook={Path.GetFileName(_currentBookPath)} overlay={UpscaleCompareOverlay.Visibility}");
            return true;
        }

        /// <summary>
        /// A null result from MoveResult leaves the label, selector and overlay unchanged. The
        /// overlay is refreshed without awaiting it.
        /// </summary>
        private void ShowNextUpscaleResult(UpscaleComparison comparison, bool forward)
        {
            var result = comparison.MoveResult(forward);
            if (result is null) return;
            UpscaleResultLabel.Text = UpscaleResultCaption.ForSelector(result.ModelId);
            SyncUpscaleResultSelector(comparison.SelectedResultIndex);
            RememberPendingUpscaleComparison(comparison);
            _ = ShowUpscaleComparisonOverlayAsync(comparison.OriginalPath, result.Path,
                result.ModelId);
            Notify("오른쪽 AI 업스케일 결과: " + result.ModelId);
        }

        /// <summary>
        /// The syncing flag is held while the items are cleared, added and selected, so the
        /// SelectionChanged events raised here do not reach OnUpscaleResultSelectionChanged. Each
        /// item's Tag holds its result index. An empty array leaves no selection and disables
        /// Apply.
        /// </summary>
        private void PopulateUpscaleResultSelector(UpscaleComparisonResult[] results)
        {
            _syncingUpscaleResultSelector = true;
            try
            {
                UpscaleResultSelector.Items.Clear();
                for (var index = 0; index < results.Length; index++)
                {
                    UpscaleResultSelector.Items.Add(new ComboBoxItem
                    {
                        Content = UpscaleResultCaption.ForSelector(results[index].ModelId),
                        Tag = index
                    });
                }
                UpscaleResultSelector.SelectedIndex = results.Length == 0 ? -1 : 0;
                ApplySelectedUpscaleButton.IsEnabled = results.Length != 0;
            }
            finally
            {
                _syncingUpscaleResultSelector = false;
            }
        }

        /// <summary>
        /// Moves the selection without triggering the selection handler, so the comparison's own
        /// index stays the source of truth.
        /// </summary>
        private void SyncUpscaleResultSelector(int index)
        {
            _syncingUpscaleResultSelector = true;
            try { UpscaleResultSelector.SelectedIndex = index; }
            finally { _syncingUpscaleResultSelector = false; }
        }

        /// <summary>
        /// Handles only user-driven selection. It returns early while the selector is being synced,
        /// when no comparison exists, or when SelectResult rejects the index.
        /// </summary>
        private void OnUpscaleResultSelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            if (_syncingUpscaleResultSelector
                || _upscaleComparison is not { } comparison
                || comparison.SelectResult(UpscaleResultSelector.SelectedIndex)
                    is not { } result)
                return;
            UpscaleResultLabel.Text = UpscaleResultCaption.ForSelector(result.ModelId);
            _ = ShowUpscaleComparisonOverlayAsync(
                comparison.OriginalPath, result.Path, result.ModelId);
            RememberPendingUpscaleComparison(comparison);
            DiagnosticLog.Write("upscale-decision-selection",
                $"index={comparison.SelectedResultIndex} model={result.ModelId}");
        }

        /// <summary>
        /// Reuses the last dialog choice with the target forced to the whole archive. The current
        /// comparison is dropped and the overlay hidden before the new run starts, but its result
        /// files are not deleted here.
        /// </summary>
        private void OnStartWholeArchiveUpscaleClick(object sender, RoutedEventArgs e)
        {
            DiagnosticLog.Write("upscale-decision-click", "action=start-whole-archive");
            if (_lastUpscaleChoice is not { } choice)
            {
                Notify("이어서 쓸 업스케일 설정이 없습니다. 도구 › AI 업스케일에서 시작해 주세요.");
                return;
            }
            if (!IsArchiveBook(_currentBookPath))
            {
                Notify("책 전체 업스케일은 ZIP/CBZ/RAR/CBR 에서만 됩니다. 지금 열린 것은 책 파일이 아닙니다.");
                return;
            }
            // A XamlRoot is needed to host the progress dialog. Without one the click does
            // nothing.
            if (Content?.XamlRoot is not { } root) return;
            _upscaleComparison = null;
            ForgetPendingUpscaleComparison();
            HideUpscaleComparisonOverlay();
            _ = ObserveShowUpscaleAsync(StartUpscaleAsync(
                _currentBookPath, choice with { Target = UpscaleTarget.WholeArchive }, root));
        }

        /// <summary>
        /// The action is saved as the preferred decision before applying, so later Enter presses
        /// repeat it.
        /// </summary>
        private void OnApplySelectedUpscaleClick(object sender, RoutedEventArgs e)
        {
            DiagnosticLog.Write("upscale-decision-click", "action=apply");
            RememberUpscaleDecisionAction(UpscaleDecisionAction.Apply);
            _ = ApplyUpscaleResultAsync();
        }

        /// <summary>
        /// The preference is saved even when no comparison exists. Result files are not deleted on
        /// this path, and the original file is reopened.
        /// </summary>
        private void OnKeepUpscaleOriginalClick(object sender, RoutedEventArgs e)
        {
            DiagnosticLog.Write("upscale-decision-click", "action=keep-original");
            RememberUpscaleDecisionAction(UpscaleDecisionAction.KeepOriginal);
            if (_upscaleComparison is not { } comparison) return;
            _upscaleComparison = null;
            ForgetPendingUpscaleComparison();
            HideUpscaleComparisonOverlay();
            InvalidateNeighbors();
            BeginOpen(comparison.OriginalPath, OpenOrigin.Internal, true);
            Notify("원본을 유지하고 AI 업스케일 비교를 완료했습니다.");
        }

        private void OnCancelUpscaleClick(object sender, RoutedEventArgs e)
        {
            DiagnosticLog.Write("upscale-decision-click", "action=cancel");
            RememberUpscaleDecisionAction(UpscaleDecisionAction.Cancel);
            BeginCancelUpscaleComparison();
        }

        /// <summary>
        /// Settings are an immutable record, so the new preference is written by replacing
        /// _settings with a changed copy and then saving it.
        /// </summary>
        private void RememberUpscaleDecisionAction(UpscaleDecisionAction action)
        {
            _settings = _settings with
            {
                Upscale = _settings.Upscale with { PreferredDecisionAction = action }
            };
            RequestSave();
        }

        /// <summary>
        /// Runs whichever of the three decisions the user last chose. The default branch covers
        /// Apply and any other stored value.
        /// </summary>
        private bool TryInvokePreferredUpscaleDecision()
        {
            // A focused combo box keeps Enter available for item selection and
            // only its dropdown popup owns Escape while it is open.
            if (_upscaleComparison is null || UpscaleResultSelector.IsDropDownOpen)
                return false;
            switch (_settings.Upscale.PreferredDecisionAction)
            {
                case UpscaleDecisionAction.KeepOriginal:
                    OnKeepUpscaleOriginalClick(this, new RoutedEventArgs());
                    return true;
                case UpscaleDecisionAction.Cancel:
                    OnCancelUpscaleClick(this, new RoutedEventArgs());
                    return true;
                default:
                    OnApplySelectedUpscaleClick(this, new RoutedEventArgs());
                    return true;
            }
        }

        /// <summary>
        /// Focus is queued on the dispatcher instead of being set directly, so it is applied after
        /// the current UI work finishes.
        /// </summary>
        private void FocusPreferredUpscaleDecisionButton()
        {
            var button = _settings.Upscale.PreferredDecisionAction switch
            {
                UpscaleDecisionAction.KeepOriginal => KeepUpscaleOriginalButton,
                UpscaleDecisionAction.Cancel => CancelUpscaleButton,
                _ => ApplySelectedUpscaleButton
            };
            DispatcherQueue.TryEnqueue(() => button.Focus(FocusState.Programmatic));
        }

        private void BeginCancelUpscaleComparison()
        {
            _ = ObserveShowUpscaleAsync(CancelUpscaleComparisonAsync());
        }

        /// <summary>
        /// Returns true whenever a comparison exists, even while a delete is already running, so
        /// the key is treated as handled and does not reach other commands.
        /// </summary>
        private bool TryBeginDeleteSelectedUpscaleResult()
        {
            if (_upscaleComparison is null) return false;
            if (!_deletingUpscaleResult)
                _ = ObserveShowUpscaleAsync(DeleteSelectedUpscaleResultAsync());
            return true;
        }

        private async Task DeleteSelectedUpscaleResultAsync()
        {
            // Set before any suspension point. A second click or keyboard retry
            // cannot delete through the new selection or write another snapshot.
            if (_deletingUpscaleResult || _upscaleComparison is not { } comparison
                || comparison.SelectedResult is not { } selected)
                return;

            // Nothing is awaited between the checks above and this assignment, so no other caller
            // can pass the guard before the flag is set.
            _deletingUpscaleResult = true;
            try
            {
                HideUpscaleComparisonOverlay();
                // The file is deleted on the thread pool, and the run is skipped if the window's
                // closing token is already cancelled. The detail is returned with the flag because
                // an out parameter cannot leave the lambda.
                var (deleted, failure) = await Task.Run(() =>
                    (UpscaleResultCleanup.DeleteOwnedResult(
                        comparison.OriginalPath,
                        selected.Path,
                        out var detail), detail),
                    _closing.Token).ConfigureAwait(true);

                // On failure the same result is shown again and the comparison is left unchanged.
                if (!deleted)
                {
                    await ShowUpscaleComparisonOverlayAsync(comparison.OriginalPath,
                        selected.Path, selected.ModelId).ConfigureAwait(true);
                    Notify(selected.ModelId + " 결과를 삭제하지 못했습니다: " + failure);
                    return;
                }

                // Removes the deleted entry and returns the result that is now selected, or null
                // when none are left.
                var nextSelection = comparison.RemoveSelectedResult();
                if (nextSelection is null)
                {
                    // No AI result remains: return to the original.
                    _upscaleComparison = null;
                    ForgetPendingUpscaleComparison();
                    InvalidateNeighbors();
                    BeginOpen(comparison.OriginalPath, OpenOrigin.Internal, true);
                    Notify(selected.ModelId + " 결과를 삭제했습니다. 남은 AI 결과가 없어 원본으로 돌아갑니다.");
                    return;
                }

                // The selector is rebuilt from the remaining results. It is then re-synced because
                // repopulating always selects index 0.
                PopulateUpscaleResultSelector(comparison.Results.ToArray());
                SyncUpscaleResultSelector(comparison.SelectedResultIndex);
                RememberPendingUpscaleComparison(comparison);
                UpscaleResultLabel.Text = UpscaleResultCaption.ForSelector(nextSelection.ModelId);
                await ShowUpscaleComparisonOverlayAsync(comparison.OriginalPath,
                    nextSelection.Path, nextSelection.ModelId).ConfigureAwait(true);
                Notify(selected.ModelId + " 결과를 삭제하고 " + nextSelection.ModelId + " 결과로 이동했습니다.");
            }
            finally
            {
                _deletingUpscaleResult = false;
            }
        }

        /// <summary>
        /// The field is cleared first, so a second cancel during the await finds no comparison and
        /// returns at once.
        /// </summary>
        private async Task CancelUpscaleComparisonAsync()
        {
            if (_upscaleComparison is not { } comparison) return;
            _upscaleComparison = null;
            HideUpscaleComparisonOverlay();
            // Returns the result files that could not be deleted. The original file is reopened
            // whether or not cleanup succeeds.
            var remaining = await Task.Run(() =>
                UpscaleResultCleanup.DeleteOwnedResults(comparison), _closing.Token).ConfigureAwait(true);
            InvalidateNeighbors();
            BeginOpen(comparison.OriginalPath, OpenOrigin.Internal, true);
            if (remaining.Length == 0)
            {
                ForgetPendingUpscaleComparison();
                Notify("AI 업스케일 결과 파일을 모두 지우고 원본만 유지했습니다.");
            }
            else
            {
                // When some files remain, the comparison stays recorded as pending so those files
                // can be handled on a later run.
                RememberPendingUpscaleComparison(comparison);
                DiagnosticLog.Write("upscale-cancel-cleanup-failed",
                    $"count={remaining.Length} files={string.Join('|', remaining.Select(Path.GetFileName))}");
                Notify($"원본은 유지했지만 AI 결과 파일 {remaining.Length}개를 지우지 못했습니다. 다음 실행에서 다시 처리할 수 있습니다.");
            }
        }

        /// <summary>
        /// Needs a comparison that allows replacement and has a selected result. Each missing
        /// condition gives its own notice.
        /// </summary>
        private async Task ApplyUpscaleResultAsync()
        {
            if (_upscaleComparison is not { } comparison)
            {
                Notify("적용할 AI 업스케일 결과가 없습니다.");
                return;
            }
            if (!comparison.CanReplaceOriginal)
            {
                Notify("이 비교 결과는 원본 제자리 교체를 지원하지 않습니다. ZIP 전체를 선택하거나 PNG·JPEG·WebP 원본을 사용해 주세요.");
                return;
            }
            if (comparison.SelectedResult is not { } selected)
            {
                Notify("적용할 AI 결과가 없습니다.");
                return;
            }
            HideUpscaleComparisonOverlay();
            var entryName = comparison.ArchiveEntryName;
            // UpscaleResultApplier gets the original path, the entry name and the result file. An
            // empty entry name means the whole file is replaced rather than one ZIP entry.
            var applied = await Task.Run(() =>
                UpscaleResultApplier.Apply(
                    comparison.OriginalPath,
                    entryName,
                    selected.Path), _closing.Token).ConfigureAwait(true);
            // On failure the overlay is restored with the same result, so the user can retry or
            // choose another action.
            if (!applied.IsSuccess)
            {
                await ShowUpscaleComparisonOverlayAsync(comparison.OriginalPath,
                    selected.Path, selected.ModelId).ConfigureAwait(true);
                Notify($"AI 결과를 적용하지 못했습니다 ({applied.Error}): {applied.Detail}");
                return;
            }
            // After success the pending record and the comparison are cleared before anything
            // else, so a later key press cannot apply the same result twice.
            ForgetPendingUpscaleComparison();
            _upscaleComparison = null;
            HideUpscaleComparisonOverlay();
            InvalidateNeighbors();
            var upscaleRoot = UpscalePaths.ResolveRoot(_settings.Upscale.WorkRoot);
            // The work directory under the configured root is removed in the background without
            // being awaited. The reopened book is applied.FinalPath, not the original path.
            _ = Task.Run(() =>
                UpscalePaths.TryDeleteWorkDirectoryOf(selected.Path, upscaleRoot));
            BeginOpen(applied.FinalPath, OpenOrigin.Internal, true);
            Notify(entryName.Length > 0
                ? $"'{entryName}' 한 쪽을 바꾼 책을 {Path.GetFileName(applied.FinalPath)} 로 저장했습니다. 원본은 그대로입니다."
                : "AI 결과를 " + Path.GetFileName(applied.FinalPath) + " 로 저장했습니다. 원본은 그대로입니다.");
        }
    }
}
