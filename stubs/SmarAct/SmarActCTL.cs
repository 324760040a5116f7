// Stand-in for SmarAct's MCS2 programming API (SmarActCTL, the vendor's native SmarActCTL library and its
// .NET wrapper), which cannot be had here. Only the members SmarActMCS2.cs calls. It behaves as
// "no controller found": Open fails, so the SmarAct stage driver never connects; the Software
// stage driver is what runs here. Constants are distinct values
// of this stand-in, compared only by name.
namespace StageXYZ.Services.Drivers.SmarActMCSStageXYZDriver.Utilities;

public static class SmarActCTL
{
    public const uint ERROR_NONE = 0;
    public const uint ERROR_TIMEOUT = 1;

    public const uint EVENT_MOVEMENT_FINISHED = 1;
    public const uint EVENT_REFERENCE_FOUND = 2;

    public const uint PKEY_MOVE_MODE = 1;
    public const uint PKEY_CHANNEL_STATE = 2;
    public const uint PKEY_POSITION = 3;
    public const uint PKEY_HOLD_TIME = 4;
    public const uint PKEY_MOVE_VELOCITY = 5;
    public const uint PKEY_RANGE_LIMIT_MIN = 6;
    public const uint PKEY_RANGE_LIMIT_MAX = 7;
    public const uint PKEY_REFERENCING_OPTIONS = 8;

    public const int MOVE_MODE_CL_ABSOLUTE = 0;
    public const int SA_CTL_REF_OPT_BIT_START_DIR = 1;
    public const int CH_STATE_BIT_IS_REFERENCED = 1;

    // Any code other than ERROR_NONE is a failure to the caller: no controller is ever found.
    private const uint NoController = 0xFFFF;

    public static uint Open(ref uint dHandle, string locator) => NoController;

    public static uint Close(uint dHandle) => NoController;

    public static uint Move(uint dHandle, byte channel, long moveValue) => NoController;

    // Reports an empty event queue, so the callers' flush and wait loops end.
    public static uint WaitForEvent(uint dHandle, uint timeout, out uint idx, out uint type, out int i32, out long i64)
    {
        idx = 0; type = 0; i32 = 0; i64 = 0;
        return ERROR_TIMEOUT;
    }

    public static uint SetProperty_i32(uint dHandle, byte idx, uint pkey, int value) => NoController;

    public static uint GetProperty_i32(uint dHandle, byte idx, uint pkey, out int value)
    {
        value = 0;
        return NoController;
    }

    public static uint SetProperty_i64(uint dHandle, byte idx, uint pkey, long value) => NoController;

    public static uint GetProperty_i64(uint dHandle, byte idx, uint pkey, out long value)
    {
        value = 0;
        return NoController;
    }

    public static uint Reference(uint dHandle, byte idx) => NoController;
}
