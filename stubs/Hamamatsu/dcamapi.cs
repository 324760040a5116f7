// Stand-in for Hamamatsu's DCAM-API (the vendor's native dcamapi library and its C# wrapper), which
// cannot be had here. Only the members HamamatsuCameraDriver calls. It behaves as "no camera found":
// init fails, so the Hamamatsu driver never connects; the Software camera driver is what runs here.
namespace Camera.Services.Drivers.HamamatsuCameraDriver.Utilities;

public struct DCAMERR
{
    private readonly int _code;

    public DCAMERR(int code) => _code = code;

    public bool failed() => _code < 0;

    internal static readonly DCAMERR NoCamera = new(-1);
}

public struct DCAMAPI_INIT
{
    public int iDeviceCount;

    public DCAMAPI_INIT(int _) => iDeviceCount = 0;
}

public struct DCAMDEV_OPEN
{
    public int index;
    public nint hdcam;

    public DCAMDEV_OPEN(int index)
    {
        this.index = index;
        hdcam = 0;
    }
}

public struct DCAMBUF_FRAME
{
    public int iFrame;
    public nint buf;
    public int rowbytes;
    public DCAM_PIXELTYPE type;

    public DCAMBUF_FRAME(int frame)
    {
        iFrame = frame;
        buf = 0;
        rowbytes = 0;
        type = DCAM_PIXELTYPE.NONE;
    }
}

public struct DCAMCAP_TRANSFERINFO
{
    public int nNewestFrameIndex;
    public int nFrameCount;

    public DCAMCAP_TRANSFERINFO(int _)
    {
        nNewestFrameIndex = -1;
        nFrameCount = 0;
    }
}

public enum DCAM_PIXELTYPE
{
    NONE = 0,
    MONO8 = 1,
    MONO16 = 2
}

public enum DCAMIDSTR
{
    CAMERAID = 0x04000003,
    MODEL = 0x04000104
}

public enum DCAMIDPROP
{
    SENSORTEMPERATURE = 0x00200310,
    READOUTSPEED = 0x00400110,
    TRIGGERSOURCE = 0x00100110,
    TRIGGERACTIVE = 0x00100120,
    TRIGGERPOLARITY = 0x00100220,
    SUBARRAYHPOS = 0x00402110,
    SUBARRAYHSIZE = 0x00402120,
    SUBARRAYVPOS = 0x00402130,
    SUBARRAYVSIZE = 0x00402140,
    SUBARRAYMODE = 0x00402150
}

public static class DCAMPROP
{
    public enum TRIGGERSOURCE { INTERNAL = 1, EXTERNAL = 2, SOFTWARE = 3 }

    public enum TRIGGERACTIVE { EDGE = 1, LEVEL = 2 }

    public enum TRIGGERPOLARITY { NEGATIVE = 1, POSITIVE = 2 }

    public enum MODE { OFF = 1, ON = 2 }
}

public enum DCAMCAP_START
{
    SEQUENCE = -1,
    SNAP = 0
}

public static class dcamapi
{
    public static DCAMERR init(ref DCAMAPI_INIT param)
    {
        param.iDeviceCount = 0;
        return DCAMERR.NoCamera;
    }

    public static DCAMERR uninit() => new(1);
}

public static class dcamdev
{
    public static DCAMERR getstring(int index, DCAMIDSTR id, ref string value) => DCAMERR.NoCamera;

    public static DCAMERR open(ref DCAMDEV_OPEN param) => DCAMERR.NoCamera;

    public static DCAMERR close(nint hdcam) => DCAMERR.NoCamera;
}

public static class dcamprop
{
    public static DCAMERR setvalue(nint hdcam, DCAMIDPROP id, double value) => DCAMERR.NoCamera;

    public static DCAMERR getvalue(nint hdcam, DCAMIDPROP id, ref double value) => DCAMERR.NoCamera;
}

public static class dcambuf
{
    public static DCAMERR alloc(nint hdcam, int frameCount) => DCAMERR.NoCamera;

    public static DCAMERR release(nint hdcam, int option) => DCAMERR.NoCamera;

    public static DCAMERR lockframe(nint hdcam, ref DCAMBUF_FRAME frame) => DCAMERR.NoCamera;
}

public static class dcamcap
{
    public static DCAMERR start(nint hdcam, DCAMCAP_START mode) => DCAMERR.NoCamera;

    public static DCAMERR stop(nint hdcam) => DCAMERR.NoCamera;

    public static DCAMERR transferinfo(nint hdcam, ref DCAMCAP_TRANSFERINFO param) => DCAMERR.NoCamera;
}
