namespace Camera.Models;
/// <summary>
/// Context for media acquisition.
/// </summary>
/// <param name="mode">Sets media acquisition mode.</param>
/// <param name="isFirstImage">Is first image acquired.</param>
public readonly struct AcquisitionContext(
    AcquisitionContext.AcquisitionMode mode,
    bool isFirstImage
)
{
    /// <summary>
    /// Defines media acquisition mode.
    /// </summary>
    public enum AcquisitionMode
    {
        /// <summary>
        /// Media acquisition is live.
        /// During live acquisition images are not saved.
        /// </summary>
        Live,
        /// <summary>
        /// Media acquisition is part of experiment acquisition.
        /// During experiment acquisition images are saved.
        /// </summary>
        Experiment
    }

    /// <summary>
    /// Gets current acquisition mode.
    /// </summary>
    public AcquisitionMode Mode { get; } = mode;
    /// <summary>
    /// Gets a value indicating if the first image (or first plane if z-stack) of acquisition is acquired.
    /// </summary>
    public bool IsFirstImage { get; } = isFirstImage;
}
