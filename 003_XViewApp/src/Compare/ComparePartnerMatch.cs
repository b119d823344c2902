namespace XView.App.Compare;

/// <summary>The caption of a chosen partner: how it was found.</summary>
public readonly record struct ComparePartnerMatch(ComparePartnerMatchKind Kind, int OtherCandidates, string Name)
{
    public string Describe()
    {
        return Kind switch
        {
            ComparePartnerMatchKind.Direct => "끌어 놓은 파일",
            ComparePartnerMatchKind.ExactEntry => "같은 항목",
            ComparePartnerMatchKind.FileName => "같은 파일 이름, 다른 폴더",
            ComparePartnerMatchKind.Stem => "확장자만 다른 이름",
            _ => "고른 짝 없음",
        };
    }
}
