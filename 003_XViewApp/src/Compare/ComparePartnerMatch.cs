namespace XView.App.Compare;

/// <summary>The caption of a chosen partner: how it was found, and how many others matched as well.</summary>
public readonly record struct ComparePartnerMatch(ComparePartnerMatchKind Kind, int OtherCandidates, string Name)
{
    public string Describe()
    {
        string how = Kind switch
        {
            ComparePartnerMatchKind.Direct => "끌어 놓은 파일",
            ComparePartnerMatchKind.ExactEntry => "같은 항목",
            ComparePartnerMatchKind.FileName => "같은 파일 이름, 다른 폴더",
            ComparePartnerMatchKind.Stem => "확장자만 다른 이름",
            _ => "고른 짝 없음",
        };
        return OtherCandidates > 0 ? $"{how}, 같은 이름 {OtherCandidates}개 더" : how;
    }
}
