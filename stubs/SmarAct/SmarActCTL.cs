// Stand-in for SmarAct's MCS2 programming API (SmarActCTL, the vendor's native SmarActCTL library and its
// .NET wrapper), which cannot be had here. Only the members SmarActMCS2.cs calls. It behaves as
// "no controller found": Open fails, so the SmarAct stage driver never connects; the Software
// stage driver is what runs here. Constant values as the MCS2 API documents them.
namespace StageXYZ.Services.Drivers.SmarActMCSStageXYZDriver.Utilities;

public static class SmarActCTL
{
    public const uint ERROR_NONE = 0x0000;
    public const uint ERROR_TIMEOUT = 0x0004;

    public const uint EVENT_MOVEMENT_FINISHED = 0x0001;
    public const uint EVENT_REFERENCE_FOUND = 0x0003;

    public const uint PKEY_MOVE_MODE = 0x03050087;
    public const uint PKEY_CHANNEL_STATE = 0x0305000F;
    public const uint PKEY_POSITION = 0x0305001D;
    public const uint PKEY_HOLD_TIME = 0x03050028;
    public const uint PKEY_MOVE_VELOCITY = 0x03050029;
    public const uint PKEY_RANGE_LIMIT_MIN = 0x02040020;
    public const uint PKEY_RANGE_LIMIT_MAX = 0x02040021;
    public const uint PKEY_REFERENCING_OPTIONS = 0x0307005D;

    public const int MOVE_MODE_CL_ABSOLUTE = 0;
    public const int SA_CTL_REF_OPT_BIT_START_DIR = 0x1;
    public const int CH_STATE_BIT_IS_REFERENCED = 0x0080;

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
