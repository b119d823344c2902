using XView.Core.Filing;

namespace XView.App;

internal static class DeleteText
{
    /// <summary>
    /// 지우기 한 번의 결과를 설명한다. 완전히 지운 것, 휴지통으로 보낸 것, 휴지통으로 보내며
    /// 오래된 항목을 밀어낸 것이 갈리고, 지우지 못했으면 그 까닭을 말한다.
    /// </summary>
    internal static string Describe(in BookDeleteResult result)
    {
        if (result.IsDeleted)
        {
            // A missing path still yields a message, with an empty name.
            string name = Path.GetFileName(result.Path ?? string.Empty);
            if (!result.WasRecycled)
            {
                return $"완전히 지웠습니다(되돌릴 수 없습니다): {name}";
            }

            // Eviction is reported separately because it drops older recycle-bin items for good.
            if (result.Recycle.EvictsOlderItems)
            {
                return $"휴지통으로 보냈습니다: {name} — 자리가 모자라 휴지통의 오래된 항목이 밀려났습니다.";
            }

            return $"휴지통으로 보냈습니다: {name}";
        }

        // Unknown error values fall through to a generic message instead of throwing.
        return result.Error switch
        {
            BookDeleteError.NoBook => "열린 책이 없습니다.",
            BookDeleteError.Canceled => "지우지 않았습니다. 파일은 그대로입니다.",
            BookDeleteError.NotFound => "그 자리에 파일이 없습니다.",
            BookDeleteError.Locked => "다른 프로그램이 파일을 잡고 있어 지우지 못했습니다.",
            BookDeleteError.AccessDenied => "권한이 없어 지우지 못했습니다.",
            BookDeleteError.WouldBePermanent => "휴지통에 넣을 수 없어 지우지 않았습니다. " + RecycleText.Describe(result.Recycle),
            _ => "지우지 못했습니다.",
        };
    }
}
