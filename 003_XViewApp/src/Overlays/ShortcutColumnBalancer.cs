/*
 * Splits an ordered list of shortcut sections into contiguous columns of roughly equal weight,
 * where each section weighs its row count plus two for its heading.
 */
namespace XView.App.Overlays;

public static class ShortcutColumnBalancer
{
    private const int HeadingWeight = 2;

    public static IReadOnlyList<ShortcutColumn> Balance(
        IReadOnlyList<ShortcutSection> sections,
        int columnCount)
    {
        ArgumentNullException.ThrowIfNull(sections);
        if (sections.Count == 0)
        {
            return [];
        }

        // Clamping keeps every column non-empty; for example, 5 requested columns for 3 sections
        // gives 3.
        int resolvedCount = Math.Clamp(columnCount, 1, sections.Count);
        int totalWeight = 0;
        foreach (ShortcutSection section in sections)
        {
            totalWeight += Weight(section);
        }

        List<ShortcutColumn> columns = new(resolvedCount);
        List<ShortcutSection> current = new(sections.Count);
        int placedWeight = 0;
        int currentWeight = 0;
        for (int index = 0; index < sections.Count; index++)
        {
            current.Add(sections[index]);
            currentWeight += Weight(sections[index]);
            int remainingColumns = resolvedCount - columns.Count - 1;
            int remainingSections = sections.Count - 1 - index;
            // The column closes once its weight reaches the ceiling of the unplaced weight shared
            // among it and the remaining columns, or when only one section per remaining column is
            // left. For example, with weights 4, 4, 4 and 2 columns, the threshold is (12+1)/2 =
            // 6, so the column closes after the second section.
            if (
                remainingColumns > 0
                && remainingSections >= remainingColumns
                && (
                    currentWeight
                        >= ((totalWeight - placedWeight + remainingColumns)
                            / (remainingColumns + 1))
                    || remainingSections == remainingColumns
                )
            )
            {
                columns.Add(new ShortcutColumn(current));
                placedWeight += currentWeight;
                currentWeight = 0;
                current = new List<ShortcutSection>(sections.Count);
            }
        }

        // The last column receives every section left after the final split.
        if (current.Count > 0)
        {
            columns.Add(new ShortcutColumn(current));
        }

        return columns;
    }

    private static int Weight(ShortcutSection section) => section.Rows.Count + HeadingWeight;
}
