/*
 * Drives a three-axis SmarAct MCS2 stage through SmarActCTL over a network handle and reports each
 * failure as a message string, with null meaning success. The handle opened by Connect is used by
 * every other call. Connect also applies closed-loop absolute move mode, reference directions and
 * hold times, and can reference unreferenced axes. Positions, speeds and limits are multiplied by
 * 1000 in 64-bit arithmetic on the way to the controller and divided by 1000 on the way back.
 * Moves and referencing wait on the controller's event queue, which is flushed first so that a
 * stale event is not taken as the awaited one.
 */
using System.Collections.Immutable;
using MicroscopeCommon.Services;
using SoftwareCommon.Models.Math;
using ImmutableList = System.Collections.Immutable.ImmutableList;

namespace StageXYZ.Services.Drivers.SmarActMCSStageXYZDriver.Utilities;

public class SmarActMCS2 : ISmarActMCS
{
    /// <summary>
    /// Each WaitForEvent call blocks for at most this many milliseconds, so the overall deadlines
    /// below are checked about twice a second.
    /// </summary>
    private const int EventCheckIntervalMs = 500;
    /// <summary>
    /// The overall waits are 30 s for a reference search and 60 s for a move, and MaxMoveAttempts
    /// caps the attempts in MovePositionAbsolute.
    /// </summary>
    private const int ReferenceTimeoutMs = 30_000;
    private const int MoveTimeoutMs = 60_000;
    private const int MaxMoveAttempts = 3;

    private readonly MicroscopeAppServices _services;
    private readonly string _ipAddress;
    private readonly int _portNumber;
    /// <summary>
    /// SmarActCTL.Open fills this in during Connect, and Disconnect sets it back to 0.
    /// </summary>
    private uint _dHandle;
    /// <summary>
    /// Connect caches this so that RestoreSettings can reapply it through SetHoldTime.
    /// </summary>
    private Vector3I _holdTime;
    /// <summary>
    /// Holds the last speed passed to SetSpeed for each axis, or 0 until one is set;
    /// RestoreSettings sends these values again.
    /// </summary>
    private readonly int[] _speed = new int[3];

    public SmarActMCS2(string ipAddress, int port, MicroscopeAppServices services)
    {
        _services = services;
        // Ports outside the 16-bit TCP range are rejected before any connection is tried; the
        // address is not checked here.
        if ((port < 0) || (port > 65535))
        {
            throw new ArgumentException("Port value must be between 0 and 65535.", "port");
        }

        _ipAddress = ipAddress;
        _portNumber = port;
    }

    /// <summary>
    /// After the open, each setup step runs only while every earlier step has succeeded, because
    /// ??= skips the call once errorMessage is set. With findRef, the reference state of all axes
    /// is read first. Only when at least one axis is unreferenced is the optional warning shown and
    /// every axis referenced in the chosen order, stopping at the first failure. Any error after
    /// the open closes the handle again.
    /// </summary>
    public string? Connect(bool findRef, string? warningMessage, IImmutableList<bool> reverseRefDirection, Vector3I holdTime, string referenceOrder)
    {
        _holdTime = holdTime;

        // A failed open returns at once; no handle is held, so Disconnect is not needed.
        if (SmarActCTL.Open(ref _dHandle, $"network:{_ipAddress}:{_portNumber}") != SmarActCTL.ERROR_NONE)
        {
            return "Error while connecting to the device.";
        }

        string? errorMessage = SetMoveMode();
        errorMessage ??= SetRefDirection(reverseRefDirection);
        errorMessage ??= SetHoldTime();

        if (findRef)
        {
            ImmutableList<byte> axisList;
            // Any value other than exactly "XYZ", compared case-sensitively, selects the order Z,
            // Y, X.
            if (referenceOrder == "XYZ")
            {
                axisList = ImmutableList.Create(new byte[] { 0, 1, 2 });
            }
            else
            {
                axisList = ImmutableList.Create(new byte[] { 2, 1, 0 });
            }

            bool allReferenced = true;
            
            foreach (byte axis in axisList)
            {
                // Once a read fails, the remaining axes are skipped. The failed axis reports
                // false, so allReferenced becomes false, but the referencing loop then does
                // nothing because errorMessage is already set.
                if (errorMessage == null)
                {
                    errorMessage = IsReferenced(axis, out bool referenced);
                    allReferenced &= referenced;
                }
            }

            if (!allReferenced)
            {
                if (warningMessage != null)
                {
                    _services.PromptService.ShowWarning(warningMessage);
                }

                foreach (byte axis in axisList)
                {
                    errorMessage ??= Reference(axis);
                }
            }
        }

        if (errorMessage != null)
        {
            // Closing here means a partially configured device is not left open, and _dHandle
            // returns to 0.
            Disconnect();
            return "Error while connecting to the device. " + errorMessage;
        }

        return null;
    }

    /// <summary>
    /// The position is scaled in long arithmetic, so 2500 becomes 2_500_000 without int overflow.
    /// Failures to start, event-wait errors and movement errors are retried up to MaxMoveAttempts
    /// times. A timeout ends the loop at once, and the message returned comes from the last
    /// attempt.
    /// </summary>
    public string? MovePositionAbsolute(int position, int axis)
    {
        string? errorMessage = null;
        uint errorCode = SmarActCTL.ERROR_NONE;

        for (int i = 1; i <= MaxMoveAttempts; i++)
        {
            errorMessage = null;
            errorCode = SmarActCTL.ERROR_NONE;
            // Draining old events first keeps a MOVEMENT_FINISHED left over from an earlier move
            // from ending this wait early.
            FlushEvents();
            try
            {
                errorCode = SmarActCTL.Move(_dHandle, (byte)axis, position * 1_000L);
                if (errorCode != SmarActCTL.ERROR_NONE)
                {
                    errorMessage = "Error when starting stage movement";
                    // The continue still passes through finally, so each failed attempt is logged
                    // before the next one starts.
                    continue;
                }

                WaitForMoveFinished(out WaitError waitError, out errorCode);

                switch (waitError)
                {
                    case WaitError.WaitingError:
                        errorMessage = "Error while waiting for stage movement to complete";
                        continue;
                    case WaitError.MoveError:
                        errorMessage = "Error during stage movement";
                        continue;
                    case WaitError.TimeOutError:
                        errorMessage = "Stage movement did not complete within the specified timeout interval";
                        // Setting i to the last attempt makes finally log this as an error, and
                        // the loop's i++ then ends the loop, so a timed-out move is never
                        // restarted.
                        i = MaxMoveAttempts;
                        continue;
                    default:
                        return null;
                }
            }
            finally
            {
                // With MaxMoveAttempts at 3, failures on attempts 1 and 2 are logged as warnings
                // and a failure on attempt 3 as an error.
                if (errorMessage != null)
                {
                    string message = $" (SmarAct MCS2 at {_ipAddress}). Attempt {i}, error code {errorCode}, axis {axis}, position {position}";
                    
                    if (i != MaxMoveAttempts)
                    {
                        _services.LogManager.Warn(errorMessage + message);
                    }
                    else
                    {
                        _services.LogManager.Error(errorMessage + message, null);
                    }
                }
            }
        }
        
        if (errorMessage != null)
        {
            return $"{errorMessage}. Error code: {errorCode}";
        }

        return null;
    }

    /// <summary>
    /// Polls in EventCheckIntervalMs slices until a MOVEMENT_FINISHED event arrives or
    /// MoveTimeoutMs passes. The event's i0 carries the movement's result code, and other event
    /// types are skipped. On a timeout, errorCode stays ERROR_NONE.
    /// </summary>
    private void WaitForMoveFinished(out WaitError waitError, out uint errorCode)
    {
        DateTime startTime = DateTime.Now;
        waitError = WaitError.None;
        errorCode = SmarActCTL.ERROR_NONE;

        while ((DateTime.Now - startTime).TotalMilliseconds < MoveTimeoutMs)
        {
            uint returnCode = SmarActCTL.WaitForEvent(_dHandle, EventCheckIntervalMs, out uint timeout, out uint type, out int i0, out long i1);
            
            // ERROR_TIMEOUT only means that no event arrived in this slice; the loop condition
            // enforces the overall deadline.
            if (returnCode == SmarActCTL.ERROR_TIMEOUT)
            {
                continue;
            }

            if (returnCode != SmarActCTL.ERROR_NONE)
            {
                waitError = WaitError.WaitingError;
                errorCode = returnCode;
                return;
            }

            if (type == SmarActCTL.EVENT_MOVEMENT_FINISHED)
            {
                if (i0 == SmarActCTL.ERROR_NONE)
                {
                    return;
                }

                waitError = WaitError.MoveError;
                errorCode = (uint)i0;
                return;
            }
        }

        waitError = WaitError.TimeOutError;
    }

    public string? SetSpeed(int speed, int axis)
    {
        _speed[axis] = speed;
        // Speed is scaled by 1000 in long arithmetic, so large speeds do not overflow. The stored
        // speed is updated even when the controller rejects it.
        if (SmarActCTL.SetProperty_i64(_dHandle, (byte)axis, SmarActCTL.PKEY_MOVE_VELOCITY, speed * 1_000L) != SmarActCTL.ERROR_NONE)
        {
            return $"Error while setting stage speed for axis {axis}.";
        }

        return null;
    }

    /// <summary>
    /// Reads axes 0, 1 and 2 in turn and divides by 1000 using integer division, which truncates
    /// toward zero: 12_345_678 gives 12_345 and -1_500 gives -1. A failed read returns at once,
    /// leaving that output and all later ones at 0.
    /// </summary>
    public string? GetPosition(out int a0, out int a1, out int a2)
    {
        a0 = 0;
        a1 = 0;
        a2 = 0;
        if (SmarActCTL.GetProperty_i64(_dHandle, 0, SmarActCTL.PKEY_POSITION, out long value) != SmarActCTL.ERROR_NONE)
        {
            return "Error while reading position.";
        }

        a0 = (int)(value / 1_000);
        
        if (SmarActCTL.GetProperty_i64(_dHandle, 1, SmarActCTL.PKEY_POSITION, out value) != SmarActCTL.ERROR_NONE)
        {
            return "Error while reading position.";
        }

        a1 = (int)(value / 1_000);

        if (SmarActCTL.GetProperty_i64(_dHandle, 2, SmarActCTL.PKEY_POSITION, out value) != SmarActCTL.ERROR_NONE)
        {
            return "Error while reading position.";
        }

        a2 = (int)(value / 1_000);
        return null;
    }

    /// <summary>
    /// Both bounds are scaled like positions. If setting the minimum fails, the maximum is not
    /// sent.
    /// </summary>
    public string? SetLimit(int min, int max, int axis)
    {
        if (SmarActCTL.SetProperty_i64(_dHandle, (byte)axis, SmarActCTL.PKEY_RANGE_LIMIT_MIN, min * 1_000L) != SmarActCTL.ERROR_NONE)
        {
            return $"Error while setting minimum limit for axis {axis}.";
        }

        if (SmarActCTL.SetProperty_i64(_dHandle, (byte)axis, SmarActCTL.PKEY_RANGE_LIMIT_MAX, max * 1_000L) != SmarActCTL.ERROR_NONE)
        {
            return $"Error while setting maximum limit for axis {axis}.";
        }

        return null;
    }

    /// <summary>
    /// Stops at the first step that fails. The hold times used are the ones cached by Connect.
    /// </summary>
    public string? RestoreSettings()
    {
        string? errorMessage = SetMoveMode();

        for (int axis = 0; axis < 3; axis++)
        {
            errorMessage ??= SetSpeed(_speed[axis], axis);
        }

        errorMessage ??= SetHoldTime();
        return errorMessage;
    }

    public void Disconnect()
    {
        SmarActCTL.Close(_dHandle);
        // After the reset, later calls pass handle 0 rather than the closed handle.
        _dHandle = 0;
    }

    private string? SetMoveMode()
    {
        // All three axes are set to closed-loop absolute mode, so the target given to
        // MovePositionAbsolute is treated as an absolute position.
        for (byte axis = 0; axis < 3; axis++)
        {
            if (SmarActCTL.SetProperty_i32(_dHandle, axis, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE) != SmarActCTL.ERROR_NONE)
            {
                return $"Move mode for axis {axis} could not be set.";
            }
        }

        return null;
    }

    private string? SetHoldTime()
    {
        // Each axis gets its own component of _holdTime: X for axis 0, Y for axis 1 and Z for axis
        // 2.
        if (SmarActCTL.SetProperty_i32(_dHandle, 0, SmarActCTL.PKEY_HOLD_TIME, (int)_holdTime.X) != SmarActCTL.ERROR_NONE)
        {
            return "Hold time for axis 0 could not be set.";
        }

        if (SmarActCTL.SetProperty_i32(_dHandle, 1, SmarActCTL.PKEY_HOLD_TIME, (int)_holdTime.Y) != SmarActCTL.ERROR_NONE)
        {
            return "Hold time for axis 1 could not be set.";
        }

        if (SmarActCTL.SetProperty_i32(_dHandle, 2, SmarActCTL.PKEY_HOLD_TIME, (int)_holdTime.Z) != SmarActCTL.ERROR_NONE)
        {
            return "Hold time for axis 2 could not be set.";
        }

        return null;
    }

    /// <summary>
    /// START_DIR is written to the referencing options only for axes flagged true; a false flag
    /// leaves the controller's current setting untouched. The list must have at least three
    /// entries, because indices 0 to 2 are read.
    /// </summary>
    private string? SetRefDirection(IImmutableList<bool> reverseRefDirection)
    {
        uint errorCode = SmarActCTL.ERROR_NONE;

        if (reverseRefDirection[0])
        {
            errorCode = SmarActCTL.SetProperty_i32(_dHandle, 0, SmarActCTL.PKEY_REFERENCING_OPTIONS, SmarActCTL.SA_CTL_REF_OPT_BIT_START_DIR);
        }

        if (errorCode != SmarActCTL.ERROR_NONE)
        {
            return "Reference direction for axis 0 could not be set.";
        }

        if (reverseRefDirection[1])
        {
            errorCode = SmarActCTL.SetProperty_i32(_dHandle, 1, SmarActCTL.PKEY_REFERENCING_OPTIONS, SmarActCTL.SA_CTL_REF_OPT_BIT_START_DIR);
        }

        if (errorCode != SmarActCTL.ERROR_NONE)
        {
            return "Reference direction for axis 1 could not be set.";
        }

        if (reverseRefDirection[2])
        {
            errorCode = SmarActCTL.SetProperty_i32(_dHandle, 2, SmarActCTL.PKEY_REFERENCING_OPTIONS, SmarActCTL.SA_CTL_REF_OPT_BIT_START_DIR);
        }

        if (errorCode != SmarActCTL.ERROR_NONE)
        {
            return "Reference direction for axis 2 could not be set.";
        }

        return null;
    }

    private string? IsReferenced(byte axis, out bool referenced)
    {
        referenced = false;
        if (SmarActCTL.GetProperty_i32(_dHandle, axis, SmarActCTL.PKEY_CHANNEL_STATE, out int value) != SmarActCTL.ERROR_NONE)
        {
            return "Error while getting channel state.";
        }

        // Only the referenced bit of the channel state word is tested; the other state bits are
        // ignored.
        referenced = (value & SmarActCTL.CH_STATE_BIT_IS_REFERENCED) > 0;
        return null;
    }

    /// <summary>
    /// Flushing first stops an older REFERENCE_FOUND event from being taken as this axis's result.
    /// </summary>
    private string? Reference(byte axis)
    {
        FlushEvents();

        if (SmarActCTL.Reference(_dHandle, axis) != SmarActCTL.ERROR_NONE)
        {
            return $"Reference command failed for axis {axis}.";
        }

        return WaitForReferenceFound();
    }

    /// <summary>
    /// Uses the same slice-polling as WaitForMoveFinished but with ReferenceTimeoutMs. It succeeds
    /// only when a REFERENCE_FOUND event carries ERROR_NONE in i0, and other event types are
    /// skipped.
    /// </summary>
    private string? WaitForReferenceFound()
    {
        DateTime startTime = DateTime.Now;
        
        while ((DateTime.Now - startTime).TotalMilliseconds < ReferenceTimeoutMs)
        {
            uint returnCode = SmarActCTL.WaitForEvent(_dHandle, EventCheckIntervalMs, out uint _, out uint type, out int i0, out long _);

            if (returnCode == SmarActCTL.ERROR_TIMEOUT)
            {
                continue;
            }

            if (returnCode != SmarActCTL.ERROR_NONE)
            {
                return $"Error while waiting for reference command acknowledgement. Error code: {returnCode}";
            }

            if (type == SmarActCTL.EVENT_REFERENCE_FOUND)
            {
                if (i0 == SmarActCTL.ERROR_NONE)
                {
                    return null;
                }

                return $"Error while performing a reference command. Error code: {i0}";
            }
        }

        return "Error while performing a reference command. Reference not found within the timeout period.";
    }

    /// <summary>
    /// Polls with a zero timeout while events are returned, so an empty queue or a polling error
    /// ends the loop.
    /// </summary>
    private void FlushEvents()
    {
        uint returnCode = SmarActCTL.ERROR_NONE;
        
        while (returnCode == SmarActCTL.ERROR_NONE)
        {
            returnCode = SmarActCTL.WaitForEvent(_dHandle, 0, out uint timeout, out uint type, out int i0, out long i1);
        }
    }

    /// <summary>
    /// None means the move finished without error; each of the other values selects one failure
    /// branch in MovePositionAbsolute.
    /// </summary>
    private enum WaitError
    {
        None,
        TimeOutError,
        WaitingError,
        MoveError
    }
}
