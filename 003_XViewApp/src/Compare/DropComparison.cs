namespace XView.App.Compare;

/// <summary>
/// An open drop comparison. Its work directory holds both sides and is kept from cleanup until
/// the comparison closes.
/// </summary>
public sealed record DropComparison(string WorkDirectory, string DroppedPath, string CurrentName, ComparePartner Partner);
