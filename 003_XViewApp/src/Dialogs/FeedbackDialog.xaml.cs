/*
 * Shows a feedback form that uploads a message, an optional log and up to three images through an
 * XViewReportApi taken from a pending task. ShowFeedbackAsync inspects the log first, shows the
 * dialog modally and, after a critical launch, records the acknowledgement. SendAsync and the
 * image handlers share _sending as a busy flag: while it is set, repeat sends and image changes
 * are refused. Cancel signals it, and closing the dialog cancels and disposes it. A successful
 * send keeps the receipt id for copying and leaves Send and image selection off.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using XView.App.Diagnostics;
using ZalnoRel.Report.Client;

namespace XView.App.Dialogs;

public sealed partial class FeedbackDialog : ContentDialog
{
    /// <summary>
    /// Null when no report service exists; the constructor then disables Send and SendAsync returns
    /// at once.
    /// </summary>
    private readonly Task<XViewReportApi>? _apiTask;
    private readonly FeedbackAttachment? _attachment;
    private readonly bool _criticalLaunch;
    private readonly List<FeedbackImageAttachment> _images = [];
    private readonly nint _windowHandle;
    /// <summary>
    /// Non-null only while an upload runs, which makes it the busy flag checked by SendAsync and
    /// the image handlers.
    /// </summary>
    private CancellationTokenSource? _sending;
    private string? _receiptId;

    internal FeedbackDialog(Task<XViewReportApi>? apiTask, FeedbackAttachment? attachment, bool criticalLaunch,
        nint windowHandle)
    {
        _apiTask = apiTask;
        _attachment = attachment;
        _criticalLaunch = criticalLaunch;
        _windowHandle = windowHandle;
        InitializeComponent();
        // The log box starts ticked only after a critical launch with a log, and it can be changed
        // only when a log exists.
        IncludeLogCheckBox.IsChecked = criticalLaunch && attachment is not null;
        IncludeLogCheckBox.IsEnabled = attachment is not null;
        SendButton.IsEnabled = apiTask is not null;
        StatusText.Text = apiTask is null
            ? "의견 전송 서비스가 구성되지 않았습니다. 제품 키가 포함된 배포판에서 사용할 수 있습니다."
            : criticalLaunch ? "이전 실행이 비정상 종료되었습니다. 마지막 크리티컬 로그를 확인한 뒤 보낼 수 있습니다." : string.Empty;
        RefreshAttachmentText();
        Closed += OnClosed;
    }

    internal static async Task ShowFeedbackAsync(XamlRoot xamlRoot, Task<XViewReportApi>? apiTask, bool criticalLaunch,
        nint windowHandle, CancellationToken cancellationToken)
    {
        var logPath = criticalLaunch ? XViewReportApi.CriticalLogPath : OpenDiagnosticLog.FilePath;
        var attachment = await FeedbackAttachment.InspectAsync(logPath, cancellationToken).ConfigureAwait(true);
        // A critical launch with no log to show ends here, without showing the dialog or recording
        // the acknowledgement.
        if (criticalLaunch && attachment is null)
        {
            return;
        }
        var dialog = new FeedbackDialog(apiTask, attachment, criticalLaunch, windowHandle)
        {
            XamlRoot = xamlRoot
        };
        await ModalDialog.ShowModalAsync(dialog);
        // The acknowledgement runs once the dialog closes, whether or not anything was sent, and
        // IO or access errors while recording it are swallowed.
        if (criticalLaunch)
        {
            try
            {
                await CriticalFeedbackDismissal.AcknowledgeAsync(cancellationToken).ConfigureAwait(true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private void OnIncludeLogClick(object sender, RoutedEventArgs e) => RefreshAttachmentText();

    private void RefreshAttachmentText()
    {
        if (_attachment is not { } attachment)
        {
            AttachmentText.Text = "첨부할 진단 로그가 없습니다.";
            return;
        }
        AttachmentText.Text = IncludeLogCheckBox.IsChecked == true
            ? $"첨부: {attachment.Name} · {ByteText.Describe(attachment.Bytes)}"
            : $"첨부 안 함 · 사용 가능: {attachment.Name} · {ByteText.Describe(attachment.Bytes)}";
    }

    private void OnSendClick(object sender, RoutedEventArgs e) => _ = SendAsync();

    private void OnSelectImagesClick(object sender, RoutedEventArgs e) => _ = SelectImagesAsync();

    /// <summary>
    /// Checks the draft, then uploads it the way its kind asks: the message alone, with the
    /// diagnostic log, or with the critical log. The receipt number is kept for copying.
    /// </summary>
    private async Task SendAsync()
    {
        // Returning while an upload is running means a second click starts no second send.
        if (_sending is not null || _apiTask is null)
        {
            return;
        }

        var submission = FeedbackSubmission.Create(
            MessageBox.Text, IncludeLogCheckBox.IsChecked == true, _criticalLaunch, _attachment is not null, _images.Count);
        // An invalid draft only shows the submission's error; nothing is sent and the controls
        // stay as they were.
        if (!submission.IsValid)
        {
            StatusText.Text = submission.Error ?? string.Empty;
            return;
        }

        var sending = new CancellationTokenSource();
        _sending = sending;
        SendButton.IsEnabled = false;
        SelectImagesButton.IsEnabled = false;
        // Called after _sending is set, so the Clear images button turns off for the upload.
        RefreshImagesText();
        Progress.IsActive = true;
        StatusText.Text = "보내는 중…";
        var sent = false;
        try
        {
            var api = await _apiTask.ConfigureAwait(true);
            // Passes null rather than an empty list when no images were chosen.
            IReadOnlyList<string>? images = _images.Count == 0 ? null : _images.Select(image => image.Path).ToArray();
            // A DiagnosticLog kind with no attachment falls to the message-only upload, which also
            // turns a null message into an empty string.
            var upload = submission.UploadKind switch
            {
                FeedbackUploadKind.CriticalLog => api.UploadCriticalLogAsync(submission.UserMessage, images, sending.Token),
                FeedbackUploadKind.DiagnosticLog when _attachment is { } log =>
                    api.UploadLogAsync(log.Path, submission.UserMessage, images, sending.Token),
                _ => api.UploadFeedbackAsync(submission.UserMessage ?? string.Empty, images, sending.Token),
            };
            var result = await upload.ConfigureAwait(true);
            _receiptId = result.ReceiptId;
            sent = true;
            StatusText.Text = "보냈습니다. 고맙습니다. 접수 번호: " + _receiptId;
            CopyReceiptButton.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException)
        {
            // Reached when OnCancelSendClick or OnClosed cancels the token that was passed to the
            // upload.
            StatusText.Text = "전송을 멈췄습니다.";
        }
        catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException
                                          or ArgumentException)
        {
            StatusText.Text = DescribeFailure(error);
        }
        finally
        {
            Progress.IsActive = false;
            // OnClosed may already have cleared the field, so it is reset only if it still holds
            // this send's source.
            if (ReferenceEquals(_sending, sending))
            {
                _sending = null;
            }
            sending.Dispose();
            // A draft that went through is not offered again, so it cannot be sent twice.
            SendButton.IsEnabled = !sent;
            SelectImagesButton.IsEnabled = !sent;
            RefreshImagesText();
        }
    }

    private async Task SelectImagesAsync()
    {
        if (_sending is not null)
        {
            return;
        }

        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            ViewMode = PickerViewMode.Thumbnail
        };
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".webp");
        InitializeWithWindow.Initialize(picker, _windowHandle);
        var files = await picker.PickMultipleFilesAsync();
        // An empty pick, for example a closed picker, leaves the current images untouched.
        if (files.Count == 0)
        {
            return;
        }
        // More than three files keeps the earlier selection and only shows the limit message.
        if (files.Count > 3)
        {
            StatusText.Text = "이미지는 최대 3개까지 선택할 수 있습니다.";
            return;
        }

        // Sizes are read into a new list first, so the current images are replaced only after
        // every file's properties were read.
        var selected = new List<FeedbackImageAttachment>(files.Count);
        foreach (var file in files)
        {
            var properties = await file.GetBasicPropertiesAsync();
            selected.Add(new FeedbackImageAttachment(file.Path, file.Name, (long)properties.Size));
        }
        _images.Clear();
        _images.AddRange(selected);
        RefreshImagesText();
        StatusText.Text = string.Empty;
    }

    private void OnClearImagesClick(object sender, RoutedEventArgs e)
    {
        if (_sending is not null)
        {
            return;
        }
        _images.Clear();
        RefreshImagesText();
    }

    private void RefreshImagesText()
    {
        SelectedImagesText.Text = _images.Count == 0
            ? "첨부 안 함"
            : string.Join(Environment.NewLine, _images.Select(image => $"{image.Name} · {ByteText.Describe(image.Bytes)}"));
        // Clearing is allowed only with images chosen and no upload running.
        ClearImagesButton.IsEnabled = _sending is null && _images.Count > 0;
    }

    /// <summary>
    /// Arms are tried in order, so a 401 or 403 response is matched before the general
    /// HttpRequestException message; ArgumentException falls to the last message.
    /// </summary>
    private static string DescribeFailure(Exception error) => error switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }
            => "전송 권한을 확인하지 못했습니다. 최신 배포판으로 갱신한 뒤 다시 시도해 주세요.",
        HttpRequestException => "서버에 연결하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.",
        FileNotFoundException => "선택한 진단 로그가 사라졌습니다. 대화상자를 다시 열어 확인해 주세요.",
        UnauthorizedAccessException => "선택한 진단 로그를 읽을 권한이 없습니다. 로그 첨부를 해제하고 다시 시도할 수 있습니다.",
        InvalidDataException => "선택한 첨부 파일을 읽지 못했습니다. 로그 또는 이미지 선택을 확인해 주세요.",
        _ => "전송하지 못했습니다. 입력과 첨부 선택을 확인한 뒤 다시 시도해 주세요."
    };

    private void OnCancelSendClick(object sender, RoutedEventArgs e)
    {
        _sending?.Cancel();
    }

    private void OnCopyReceiptClick(object sender, RoutedEventArgs e)
    {
        // _receiptId is set only after a successful upload, so before that the button does
        // nothing.
        if (_receiptId is null)
        {
            return;
        }
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(_receiptId);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        StatusText.Text = "접수 번호를 복사했습니다: " + _receiptId;
    }

    private void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
    {
        // Cancelling stops an upload still running after the dialog closes; SendAsync's finally
        // then sees the field already cleared.
        _sending?.Cancel();
        _sending?.Dispose();
        _sending = null;
    }
}
