namespace XView.Core.Filing;

/// <summary>
/// 되돌림이 놓인 자리를 정하는 판정 — 디스크를 읽지 않는 입력값만의 함수다.
/// 보관한 파일을 원래 자리로 돌려보낼 때 같은 이름이 이미 있으면 NameCollision으로 돌려준다.
/// </summary>
public static class FilingUndoDecision
{
    /// <summary>
    /// sourceExists(보관한 파일이 그 자리에 있다)·originalFolderKnown(원본 폴더가 정해져 있다)·
    /// originalFolderExists(그 폴더가 지금도 있다)·destinationOccupied(원본 이름이 이미 차 있다).
    /// </summary>
    public static FilingOutcome Resolve(bool sourceExists, bool originalFolderKnown, bool originalFolderExists, bool destinationOccupied)
    {
        // A missing filed copy outranks every check on the original place.
        if (!sourceExists) return FilingOutcome.SourceMissing;
        // The cases are checked in order: an unknown folder, then a missing folder, then a name
        // already taken. Only the first failure that matches is reported.
        switch (true)
        {
            case bool _ when !originalFolderKnown:
                return FilingOutcome.DestinationInvalid;
            case bool _ when !originalFolderExists:
                return FilingOutcome.DestinationMissing;
            case bool _ when !destinationOccupied:
                return FilingOutcome.Filed;
            default:
                return FilingOutcome.NameCollision;
        }
    }
}
