using MicroscopeCommon.Services.Drivers;

namespace StageXYZ.Services.Drivers;

/// <summary>
/// Driver contract for a three-axis stage. Move and MoveZ return only once motion has finished.
/// Move also takes a moveOrder string that sets the order in which the axes move. Each limit is
/// passed as a minimum then a maximum per axis. Every method returns a string result.
/// </summary>
public interface IStageXYZDriver : IDeviceDriver
{
    /// <summary>
    /// Moves the stage to the specified coordinates and waits for the movement to complete.
    /// </summary>
    string Move(double x, double y, double z, string moveOrder);

    /// <summary>
    /// Moves the stage to the specified Z coordinate and waits for the movement to complete.
    /// </summary>
    string MoveZ(double z);

    /// <summary>
    /// Sets the speed of the stage along the X axis.
    /// </summary>
    /// <param name="speedX">The speed for the X axis.</param>
    string SetSpeedX(double speedX);

    /// <summary>
    /// Sets the speed of the stage along the Y axis.
    /// </summary>
    /// <param name="speedY">The speed for the Y axis.</param>
    string SetSpeedY(double speedY);

    /// <summary>
    /// Sets the speed of the stage along the Z axis.
    /// </summary>
    /// <param name="speedZ">The speed for the Z axis.</param>
    string SetSpeedZ(double speedZ);

    /// <summary>
    /// Retrieves the current position of the stage.
    /// </summary>
    string GetPosition(out double x, out double y, out double z);

    /// <summary>
    /// Sets the movement limit for the X axis.
    /// </summary>
    /// <param name="minX">The minimum X position.</param>
    /// <param name="maxX">The maximum X position.</param>
    string SetLimitX(double minX, double maxX);

    /// <summary>
    /// Sets the movement limit for the Y axis.
    /// </summary>
    /// <param name="minY">The minimum Y position.</param>
    /// <param name="maxY">The maximum Y position.</param>
    string SetLimitY(double minY, double maxY);

    /// <summary>
    /// Sets the movement limit for the Z axis.
    /// </summary>
    /// <param name="minZ">The minimum Z position.</param>
    /// <param name="maxZ">The maximum Z position.</param>
    string SetLimitZ(double minZ, double maxZ);
}
