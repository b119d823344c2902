namespace XView.App;

using XView.Core.Filing;

/// <summary>
/// What the 휴지통 refusals say. Pure formatting – the decision lives in
/// <see cref="RecyclePreflight"/>.
/// </summary>
internal static class RecycleText
{
    /// <summary>One line per refusal the user can act on.</summary>
    internal static string Describe(in RecycleCheck check) => check.Eligibility switch
    {
        RecycleEligibility.VolumeDoesNotRecycle =>
            "이 드라이브에는 휴지통이 없습니다(네트워크·이동식 드라이브).",
        RecycleEligibility.DisabledForVolume =>
            "이 드라이브의 휴지통이 꺼져 있습니다. " +
            "Windows 휴지통 속성에서 '삭제 시 즉시 제거' 가 켜져 있습니다.",
        RecycleEligibility.ExceedsLimit =>
            $"휴지통 한도보다 파일이 큽니다. 파일 {ByteText.Describe(check.RequiredBytes)} · " +
            $"휴지통 한도 {ByteText.Describe(check.MaxCapacityBytes)}. " +
            "Windows 휴지통 속성에서 한도를 늘리면 넣을 수 있습니다.",
        RecycleEligibility.InsufficientFree =>
            $"휴지통 여유가 모자라 오래된 항목이 밀려납니다. 파일 {ByteText.Describe(check.RequiredBytes)} · " +
            $"남은 공간 {ByteText.Describe(check.AvailableBytes)}.",
        _ => string.Empty,
    };

    /// <summary>확인 대화상자 본문 – 이름 뒤에 이유와 완전 삭제 안내를 붙인다.</summary>
    internal static string ConfirmBody(string name, in RecycleCheck check) =>
        name + "\n\n" + Describe(check) +
        "\n\n그대로 지우면 휴지통을 거치지 않고 완전히 지워집니다. 되돌릴 수 없습니다.";
}
