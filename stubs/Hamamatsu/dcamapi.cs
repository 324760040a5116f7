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
    NONE,
    MONO16
}

public enum DCAMIDSTR
{
    CAMERAID,
    MODEL
}

public enum DCAMIDPROP
{
    SENSORTEMPERATURE,
    READOUTSPEED,
    TRIGGERSOURCE,
    TRIGGERACTIVE,
    TRIGGERPOLARITY,
    SUBARRAYHPOS,
    SUBARRAYHSIZE,
    SUBARRAYVPOS,
    SUBARRAYVSIZE,
    SUBARRAYMODE
}

public static class DCAMPROP
{
    public enum TRIGGERSOURCE { EXTERNAL }

    public enum TRIGGERACTIVE { LEVEL }

    public enum TRIGGERPOLARITY { POSITIVE }

    public enum MODE { OFF, ON }
}

public enum DCAMCAP_START
{
    SEQUENCE
}

public static class dcamapi
{
    /// <summary>
    /// Always reports zero devices and a negative code, whatever is connected, whereas the real
    /// dcamapi init fills iDeviceCount with the cameras it finds and succeeds when there are any.
    /// </summary>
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
