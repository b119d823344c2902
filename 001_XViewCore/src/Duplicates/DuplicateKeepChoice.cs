namespace XView.Core.Duplicates;

using System;
using System.Collections.Generic;

/// <summary>같은 내용으로 보이는 파일 묶음에서 남길 파일을 고른다</summary>
/// <remarks>
/// <list type="number">
/// <item>사용자가 직접 고른 것이 있으면 무조건 그것을 남긴다</item>
/// <item>없으면 복사 표시를 떼어 낸 이름이 가장 짧은 것을 남긴다</item>
/// <item>그래도 비기면 원래 이름이 짧은 것, 그다음 서수 비교로 가장 앞선 것</item>
/// </list>
/// </remarks>
public static class DuplicateKeepChoice {
    public static int Choose(IReadOnlyList<string> fileNames, int pinnedIndex) {
        ArgumentNullException.ThrowIfNull(fileNames);
        if (fileNames.Count == 0) {
            throw new ArgumentException("빈 묶음에서는 남길 파일을 고를 수 없다", nameof(fileNames));
        }

        // An out-of-range pin, including -1, falls through to the automatic choice.
        if (pinnedIndex >= 0 && pinnedIndex < fileNames.Count) {
            return pinnedIndex;
        }

        var keepIndex = 0;
        var keepName = CopyMarkerStripper.Strip(fileNames[0]);
        for (var i = 1; i < fileNames.Count; i++) {
            var name = CopyMarkerStripper.Strip(fileNames[i]);
            // Only a strict win replaces the current pick, so full ties keep the earlier index.
            if (Beats(name, fileNames[i], keepName, fileNames[keepIndex])) {
                keepIndex = i;
                keepName = name;
            }
        }

        return keepIndex;
    }

    private static bool Beats(string strippedA, string nameA, string strippedB, string nameB) {
        if (strippedA.Length != strippedB.Length) {
            return strippedA.Length < strippedB.Length;
        }

        // 원래 이름도 짧은 쪽이 낫다
        if (nameA.Length != nameB.Length) {
            return nameA.Length < nameB.Length;
        }

        // Ordinal comparison keeps the result independent of culture.
        return string.CompareOrdinal(nameA, nameB) < 0;
    }
}
