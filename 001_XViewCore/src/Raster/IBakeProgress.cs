namespace XView.Core.Raster;

/// <summary>Receives how many rows a bake has finished.</summary>
public interface IBakeProgress
{
    /// <summary>
    /// rowsDone runs up to rowsTotal.
    /// </summary>
    void Report(int rowsDone, int rowsTotal);
}
