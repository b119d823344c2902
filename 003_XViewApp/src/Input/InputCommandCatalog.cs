/*
 * Maps every command the app can run to its group, its target (the renderer or the shell), a
 * Korean label and whether holding its key repeats it. One array of rows serves as the ordered
 * listing returned by All and as the source of a frozen dictionary keyed by command, which every
 * lookup method reads. No lookup throws on a command absent from the table: each answers false or
 * an empty label, so callers may pass any enum value.
 */
using System.Collections.Frozen;

namespace XView.App.Input;

// One row per handler the app can run.
public static class InputCommandCatalog
{
    // Declaration order here is the order commands are listed in. Grouped by
    // surface, not alphabetically.
    public static IReadOnlyList<InputCommandInfo> All => InfoList;

    /// <summary>
    /// A plain pass-through to the dictionary. On false, info holds the default record, whose Label
    /// is null, so check the result before reading it.
    /// </summary>
    public static bool TryGet(InputCommand command, out InputCommandInfo info)
    {
        return ByCommand.TryGetValue(command, out info);
    }

    public static bool GoesToRender(InputCommand command)
    {
        // True only when the row exists and its target is Render. A shell command and an unlisted
        // command both give false. BrightnessUp, for instance, sits among the image settings yet
        // returns false because its row names Shell.
        return ByCommand.TryGetValue(command, out var info) && info.Target == InputCommandTarget.Render;
    }

    public static bool RepeatsWhenHeld(InputCommand command)
    {
        // Reads the row's flag, or false when the row is missing. Only stepwise actions set it:
        // single-page steps and ten-page jumps, scrolling, zoom in and out, and brightness.
        // FirstPage or ToggleFullscreen return false.
        return ByCommand.TryGetValue(command, out var info) && info.RepeatsWhenHeld;
    }

    // Empty for an unknown command.
    public static string Label(InputCommand command)
    {
        // Labels are the fixed Korean strings written in the rows below; nothing else is
        // consulted.
        return ByCommand.TryGetValue(command, out var info) ? info.Label : string.Empty;
    }

    /// <summary>
    /// Group does not follow the comment headings or the row position. ShowUpscale, RunUpscale,
    /// QueueRecompress and QueueTranslate sit among the file rows but carry Image, UndoFiling after
    /// them carries File, and the brightness rows carry Image as well. A consumer that groups by
    /// Group therefore sees a different arrangement from one that walks All in order. Each command
    /// belongs in exactly one row, since the dictionary is keyed by Command. A new row is picked up
    /// by both All and the dictionary.
    /// </summary>
    private static readonly InputCommandInfo[] InfoList = new[]
    {
        // navigation
        new InputCommandInfo(InputCommand.NextPage, InputCommandGroup.Navigation,
            InputCommandTarget.Render, "다음 페이지", RepeatsWhenHeld: true),
        new InputCommandInfo(InputCommand.PreviousPage, InputCommandGroup.Navigation,
            InputCommandTarget.Render, "이전 페이지", RepeatsWhenHeld: true),
        new InputCommandInfo(InputCommand.JumpForward, InputCommandGroup.Navigation,
            InputCommandTarget.Render, "10페이지 앞으로", RepeatsWhenHeld: true),
        new InputCommandInfo(InputCommand.JumpBackward, InputCommandGroup.Navigation,
            InputCommandTarget.Render, "10페이지 뒤로", RepeatsWhenHeld: true),
        new InputCommandInfo(InputCommand.FirstPage, InputCommandGroup.Navigation,
            InputCommandTarget.Render, "첫 페이지", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.LastPage, InputCommandGroup.Navigation,
            InputCommandTarget.Render, "마지막 페이지", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ScrollUp, InputCommandGroup.Navigation,
            InputCommandTarget.Render, "위로 스크롤", RepeatsWhenHeld: true),
        new InputCommandInfo(InputCommand.ScrollDown, InputCommandGroup.Navigation,
            InputCommandTarget.Render, "아래로 스크롤", RepeatsWhenHeld: true),

        // file
        new InputCommandInfo(InputCommand.OpenFile, InputCommandGroup.File,
            InputCommandTarget.Shell, "열기", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.NextFile, InputCommandGroup.File,
            InputCommandTarget.Shell, "다음 파일", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.PreviousFile, InputCommandGroup.File,
            InputCommandTarget.Shell, "이전 파일", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.CloseFile, InputCommandGroup.File,
            InputCommandTarget.Shell, "닫기", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.FileCurrentBook, InputCommandGroup.File,
            InputCommandTarget.Shell, "정리 (1번 슬롯과 같음)", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.FileToSlot1, InputCommandGroup.File,
            InputCommandTarget.Shell, "1번 폴더로 정리", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.FileToSlot2, InputCommandGroup.File,
            InputCommandTarget.Shell, "2번 폴더로 정리", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.FileToSlot3, InputCommandGroup.File,
            InputCommandTarget.Shell, "3번 폴더로 정리", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.FileToSlot4, InputCommandGroup.File,
            InputCommandTarget.Shell, "4번 폴더로 정리", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.DeleteCurrentBook, InputCommandGroup.File,
            InputCommandTarget.Shell, "지금 책 지우기", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.CopyCurrentImage, InputCommandGroup.File,
            InputCommandTarget.Shell, "현재 이미지 복사", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ShowUpscale, InputCommandGroup.Image,
            InputCommandTarget.Shell, "AI 업스케일 설정", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.RunUpscale, InputCommandGroup.Image,
            InputCommandTarget.Shell, "AI 업스케일 바로 실행", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.QueueRecompress, InputCommandGroup.Image,
            InputCommandTarget.Shell, "다시 압축 대기열에 추가", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.QueueTranslate, InputCommandGroup.Image,
            InputCommandTarget.Shell, "AI 번역 대기열에 추가", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.UndoFiling, InputCommandGroup.File,
            InputCommandTarget.Shell, "정리 되돌리기", RepeatsWhenHeld: false),

        // view mode
        new InputCommandInfo(InputCommand.ViewSingle, InputCommandGroup.ViewMode,
            InputCommandTarget.Render, "낱장 보기", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ViewSpread, InputCommandGroup.ViewMode,
            InputCommandTarget.Render, "양면 보기", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ViewSpreadRightToLeft, InputCommandGroup.ViewMode,
            InputCommandTarget.Render, "양면 보기(오른쪽부터)", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ViewContinuous, InputCommandGroup.ViewMode,
            InputCommandTarget.Render, "연속 스크롤", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ToggleReadingDirection, InputCommandGroup.ViewMode,
            InputCommandTarget.Render, "읽기 방향 반전", RepeatsWhenHeld: false),

        // zoom
        new InputCommandInfo(InputCommand.FitWindow, InputCommandGroup.Zoom,
            InputCommandTarget.Render, "창에 맞춤(배율 초기화)", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.FitWidth, InputCommandGroup.Zoom,
            InputCommandTarget.Render, "가로 맞춤", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.FitHeight, InputCommandGroup.Zoom,
            InputCommandTarget.Render, "세로 맞춤", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.OriginalSize, InputCommandGroup.Zoom,
            InputCommandTarget.Render, "원본 크기", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.CycleFit, InputCommandGroup.Zoom,
            InputCommandTarget.Render, "맞춤 방식 순환", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ZoomIn, InputCommandGroup.Zoom,
            InputCommandTarget.Render, "확대", RepeatsWhenHeld: true),
        new InputCommandInfo(InputCommand.ZoomOut, InputCommandGroup.Zoom,
            InputCommandTarget.Render, "축소", RepeatsWhenHeld: true),

        // rotation
        new InputCommandInfo(InputCommand.RotateClockwise, InputCommandGroup.Rotation,
            InputCommandTarget.Render, "시계 방향 90°", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.RotateCounterClockwise, InputCommandGroup.Rotation,
            InputCommandTarget.Render, "반시계 방향 90°", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.RotateHalfTurn, InputCommandGroup.Rotation,
            InputCommandTarget.Render, "180° 회전", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ResetRotation, InputCommandGroup.Rotation,
            InputCommandTarget.Render, "회전 원래대로", RepeatsWhenHeld: false),

        // brightness — handled by the shell, not the renderer
        new InputCommandInfo(InputCommand.BrightnessDown, InputCommandGroup.Image,
            InputCommandTarget.Shell, "밝기 낮추기 (어둡게)", RepeatsWhenHeld: true),
        new InputCommandInfo(InputCommand.BrightnessUp, InputCommandGroup.Image,
            InputCommandTarget.Shell, "밝기 높이기 (밝게)", RepeatsWhenHeld: true),

        // window
        new InputCommandInfo(InputCommand.ToggleFullscreen, InputCommandGroup.Window,
            InputCommandTarget.Shell, "전체 화면", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.CycleWindowMode, InputCommandGroup.Window,
            InputCommandTarget.Shell, "최대화·전체 화면·이전 크기 순환", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.Escape, InputCommandGroup.Window,
            InputCommandTarget.Shell, "빠져나가기 (판·전체 화면 → 창 최소화)", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ToggleAlwaysOnTop, InputCommandGroup.Window,
            InputCommandTarget.Shell, "항상 위", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.RotateMonitorClockwise, InputCommandGroup.Window,
            InputCommandTarget.Shell, "이 모니터를 90° 돌리기", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ShowScreenMirroring, InputCommandGroup.Window,
            InputCommandTarget.Shell, "TV로 화면 보내기(미러링)", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ToggleFolderList, InputCommandGroup.Window,
            InputCommandTarget.Shell, "왼쪽 파일 목록 보이기/숨기기", RepeatsWhenHeld: false),
        new InputCommandInfo(InputCommand.ShowShortcutHelp, InputCommandGroup.Window,
            InputCommandTarget.Shell, "단축키 도움말", RepeatsWhenHeld: false),
    };

    /// <summary>
    /// Built from InfoList when the type initializes. Static field initializers run in textual
    /// order, so this field must stay below InfoList; otherwise InfoList would still be null when
    /// the dictionary is built. A frozen dictionary fits a table that is fixed once built and only
    /// read afterward.
    /// </summary>
    private static readonly FrozenDictionary<InputCommand, InputCommandInfo> ByCommand =
        InfoList.ToFrozenDictionary(info => info.Command);
}
