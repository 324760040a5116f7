using SoftwareCommon.Models.Math;
using System.Collections.Immutable;

namespace StageXYZ.Services.Drivers.SmarActMCSStageXYZDriver.Utilities;

/// <summary>
/// Low-level controller interface. Positions and limits are ints in nanometers and speeds are ints
/// in nanometers per second; for example, 1.5 mm is 1,500,000. An int caps a position at
/// 2,147,483,647 nm, about 2.1 m. Axes are addressed by int index. GetPosition returns a0 to a2
/// with no X/Y/Z mapping here. When findRef is true, Connect moves to the reference position before
/// initialization ends.
/// </summary>
public interface ISmarActMCS
{
    /// <summary>
    /// Moves the device to an absolute position.
    /// </summary>
    /// <param name="position">
    /// The target position to move to, specified in nanometers.
    /// </param>
    /// <param name="axis">
    /// The axis to move along (specified in axis units).
    /// </param>
    /// <returns> An error message if the movement fails; otherwise, null.</returns>
    string MovePositionAbsolute(int position, int axis);

    /// <summary>
    /// Sets the movement speed for the specified axis.
    /// </summary>
    /// <param name="speed">
    /// The speed value to be set (specified in nanometers per second).
    /// </param>
    /// <param name="axis">
    /// The axis to set the speed for (specified in axis units).
    /// </param>
    /// <returns>
    /// An error message if the operation fails; otherwise, null.
    /// </returns>
    string SetSpeed(int speed, int axis);

    /// <summary>
    /// Retrieves the current positions of the axes.
    /// </summary>
    string GetPosition(out int a0, out int a1, out int a2);

    /// <summary>
    /// Sets the minimum and maximum position limits for the device along the specified axis.
    /// </summary>
    /// <param name="min">
    /// The minimum position limit, specified in nanometers.
    /// </param>
    /// <param name="max">
    /// The maximum position limit, specified in nanometers.
    /// </param>
    /// <param name="axis">The axis to apply the limits to, specified in axis units.</param>
    /// <returns>
    /// An error message if the operation fails; otherwise, <see langword="null"/>.
    /// </returns>
    string SetLimit(int min, int max, int axis);

    string RestoreSettings();

    /// <summary>
    /// Connects the device to the computer and performs initialization.
    /// </summary>
    /// <returns>
    /// A string that specifies the error message if the operation fails;
    /// otherwise, <see langword="null"/>.
    /// </returns>
    /// <param name="findRef">
    /// A <see cref="bool"/> that indicates whether the device should move to reference position
    /// before finishing the initialization.
    /// </param>
    /// <param name="reverseRefDirection">
    /// A <see cref="bool"/> array that indicates whether the direction of the reference
    /// position should be reversed.
    /// </param>
    string Connect(
        bool findRef,
        string warningMessage,
        IImmutableList<bool> reverseRefDirection,
        Vector3I holdTime,
        string referenceOrder);

    /// <summary>
    /// Disconnects the device from the computer if connected.
    /// </summary>
    void Disconnect();
}
