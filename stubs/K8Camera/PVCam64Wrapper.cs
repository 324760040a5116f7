// Stand-in for the K8 camera's SDK wrapper (Teledyne Photometrics PVCAM, the vendor's native pvcam64
// library), which cannot be had here. Only the members K8CameraDriver calls. It behaves as "library
// not installed": IsAvailable answers false, so the K8 driver never connects; the Software camera
// driver is what runs here.
using System.Text;

namespace Camera.Services.Drivers.K8Camera.Utilities;

public struct rgn_type
{
    public ushort s1;
    public ushort s2;
    public ushort sbin;
    public ushort p1;
    public ushort p2;
    public ushort pbin;
}

public struct FRAME_INFO
{
    public int FrameNr;
}

public enum PL_OPEN_MODES
{
    OPEN_EXCLUSIVE
}

public enum PARAM_CODE
{
    PARAM_HEAD_SER_NUM_ALPHA,
    PARAM_SPDTAB_INDEX,
    PARAM_GAIN_INDEX,
    PARAM_TEMP
}

public enum ATTR
{
    ATTR_CURRENT
}

public enum PL_CIRC_MODES
{
    CIRC_NO_OVERWRITE
}

public static class PVCam64Wrapper
{
    // Every call fails with this code: the library is not installed.
    private const short LibraryNotInstalled = -1;

    public static bool IsAvailable() => false;

    public static bool pl_pvcam_init() => false;

    public static bool pl_pvcam_uninit() => false;

    public static bool pl_cam_get_total(out short totalCameras)
    {
        totalCameras = 0;
        return false;
    }

    public static bool pl_cam_get_name(short cameraIndex, StringBuilder cameraName) => false;

    public static bool pl_cam_open(StringBuilder cameraName, out short cameraHandle, PL_OPEN_MODES mode)
    {
        cameraHandle = -1;
        return false;
    }

    public static bool pl_cam_close(short cameraHandle) => false;

    public static bool pl_get_param(short cameraHandle, PARAM_CODE paramId, ATTR attribute, nint value) => false;

    public static bool pl_set_param(short cameraHandle, PARAM_CODE paramId, nint value) => false;

    public static bool pl_exp_setup_cont(short cameraHandle, ushort rgnTotal, ref rgn_type rgnArray, short expMode,
        uint exposureTime, out uint bytesPerFrame, PL_CIRC_MODES bufferMode)
    {
        bytesPerFrame = 0;
        return false;
    }

    public static bool pl_exp_start_cont(short cameraHandle, nint buffer, uint bufferSize) => false;

    public static bool pl_exp_stop_cont(short cameraHandle, short cameraState) => false;

    public static bool pl_exp_get_oldest_frame_ex(short cameraHandle, out nint frame, out FRAME_INFO frameInfo)
    {
        frame = 0;
        frameInfo = default;
        return false;
    }

    public static bool pl_exp_unlock_oldest_frame(short cameraHandle) => false;

    public static short pl_error_code() => LibraryNotInstalled;

    public static bool pl_error_message(short errorCode, StringBuilder message)
    {
        message.Append("The PVCAM library is not installed.");
        return true;
    }
}
