/*
 * Drives up to two cameras through the DCAM library, one per view, and copies their frames into a
 * shared ImageBuffer. Initialize loads the settings; Connect opens the library and the cameras
 * whose serial numbers match the settings, sets up external level triggering and a frame ring
 * buffer, then applies a full-sensor area of interest, and any failure runs Disconnect to undo
 * partial state. SetAOI derives mirrored, 4-pixel-aligned sub-arrays so both views keep equal
 * margins. AcquireInitialize starts sequence capture and resets the frame counters that Acquire
 * and GetCameraImage advance, and Update stops capture left idle for over 10 seconds. Errors come
 * back as strings, and null means success.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Camera.Services.Drivers.HamamatsuCameraDriver.Models;
using Camera.Services.Drivers.HamamatsuCameraDriver.Utilities;
using ImageIO.Services.ImageProviders.ImageBuffer;
using MicroscopeCommon.Models;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;

namespace Camera.Services.Drivers.HamamatsuCameraDriver;

/// <summary>
/// Driver for Hamamatsu camera.
/// </summary>
public class HamamatsuCameraDriver : ICameraDriver
{
    /// <summary>
    /// Suffix an identifier must carry after its single underscore for GetJetrawIdentifier to
    /// return it, as in "c15440-20up_fastscan".
    /// </summary>
    private const string JetrawIdentifierConfig = "fastscan";

    /// <summary>
    /// Models are compared after lowercasing, so these entries must stay lowercase.
    /// </summary>
    private static readonly IImmutableList<string> AllowedCameraModels = ImmutableList.Create("c14440-20up", "c15440-20up");
    /// <summary>
    /// Assigned only by Initialize; every sensor size, buffer length, flip flag and serial number
    /// comes from here, so Initialize must run before Connect.
    /// </summary>
    private HamamatsuCameraDriverSettings _settings = null!;

    /// <summary>
    /// These flags tell Disconnect which library, device and capture resources to undo, which lets
    /// it run safely after a Connect that failed part way.
    /// </summary>
    private bool _isLibraryInitialized;
    private bool _isView1Camera1Connected;
    private bool _isView2Camera1Connected;
    private bool _isView1Camera1Started;
    private bool _isView2Camera1Started;

    private string? _view1Camera1Model;
    private string? _view2Camera1Model;

    /// <summary>
    /// Device handles filled by dcamdev.open; they are only valid while the matching connected flag
    /// is true.
    /// </summary>
    private nint _view1Camera1Handle;
    private nint _view2Camera1Handle;

    /// <summary>
    /// Ring-buffer index of the newest captured frame, refreshed by GetCameraImage from transfer
    /// info and used to locate the next frame to copy.
    /// </summary>
    private int _view1Camera1NewestFrame;
    private int _view2Camera1NewestFrame;

    /// <summary>
    /// Total frames the camera reports as captured since capture started; GetCameraImage waits
    /// while this equals the transferred count.
    /// </summary>
    private int _view1Camera1FrameCount;
    private int _view2Camera1FrameCount;

    /// <summary>
    /// Frames already handed to the image buffer; the gap between this and the frame count is the
    /// backlog still sitting in the camera buffer.
    /// </summary>
    private int _view1Camera1TransferredCount;
    private int _view2Camera1TransferredCount;

    /// <summary>
    /// Pixels between the 4-aligned hardware region and the region actually requested, passed to
    /// WriteImage so the extra border can be skipped.
    /// </summary>
    private int _view1OffsetLeft;
    private int _view1OffsetTop;
    private int _view2OffsetLeft;
    private int _view2OffsetTop;

    /// <inheritdoc />
    public bool IsConnected { get; private set; }

    /// <inheritdoc />
    public int AOIOffsetX { get; private set; }

    /// <inheritdoc />
    public int AOIOffsetY { get; private set; }

    /// <inheritdoc />
    public int AOIWidth { get; private set; }

    /// <inheritdoc />
    public int AOIHeight { get; private set; }

    /// <inheritdoc />
    public int SensorWidth => _settings.SensorWidth;

    /// <inheritdoc />
    public int SensorHeight => _settings.SensorHeight;

    /// <inheritdoc />
    public string? Initialize(string name, MicroscopeAppServices services)
    {
        // Fills _settings; on a non-null error the settings are not usable and Connect must not be
        // called.
        string? error = services.SettingsManager.LoadDriverSettings(name, out _settings);
        if (error != null)
            return "Configuration file of camera driver is not valid. " + error;

        return null;
    }

    /// <inheritdoc />
    public string? Connect()
    {
        // Stays false on every early return and on exceptions, so the finally block tears down
        // whatever was opened before the failure.
        bool success = false;
        try
        {
            /* Initialize library and check number of cameras connected in the system */
            var initPARM = new DCAMAPI_INIT(0);
            // The init structure also reports how many devices the library sees, read just below.
            DCAMERR camError = dcamapi.init(ref initPARM);
            if (camError.failed())
                return "Cannot initialize camera library.";
            _isLibraryInitialized = true;

            // The device count decides how far the serial-number scan below runs.
            long cameraCount = initPARM.iDeviceCount;
            if (cameraCount < 1L)
                return "No camera found in the system.";

            /* Check if cameras with given IDs are connected and check compatibility */
            int view1Index = -1;
            int view2Index = -1;

            // Scans every device instead of stopping at the first hit, so when several serials
            // match the same setting, the last matching index wins.
            for (var cameraIndex = 0; cameraIndex < cameraCount; ++cameraIndex)
            {
                /* Check serial number */
                var serialNumber = "";
                // The serial string starts empty and is filled in by the library for this device
                // index.
                camError = dcamdev.getstring(cameraIndex, DCAMIDSTR.CAMERAID, ref serialNumber!);
                if (camError.failed())
                    return "Error while retrieving camera serial number.";

                // Substring match: a configured value that is only part of the device's serial
                // string still selects that device.
                if (_settings.View1Camera1 != null && serialNumber.Contains(_settings.View1Camera1))
                    view1Index = cameraIndex;

                if (_settings.View2Camera1 != null && serialNumber.Contains(_settings.View2Camera1))
                    view2Index = cameraIndex;
            }

            /* Verify that the expected cameras have been detected */
            if (_settings.View1Camera1 != null && view1Index == -1)
                return $"Did not find camera with serial number '{_settings.View1Camera1}'.";

            // A view whose setting is null is simply left unused, while a configured but missing
            // serial fails the whole connection.
            if (_settings.View2Camera1 != null && view2Index == -1)
                return $"Did not find camera with serial number '{_settings.View2Camera1}'.";

            /* Check if detected cameras have correct model */
            if (view1Index != -1)
            {
                camError = dcamdev.getstring(view1Index, DCAMIDSTR.MODEL, ref _view1Camera1Model!);
                if (camError.failed())
                    return "Error while retrieving camera model.";
                // Lowercased so that the model reported by the device matches the lowercase
                // allowed list and the model prefix GetJetrawIdentifier looks for.
                _view1Camera1Model = _view1Camera1Model.ToLower();

                if (!AllowedCameraModels.Contains(_view1Camera1Model))
                    return $"Camera model '{_view1Camera1Model}' is not supported.";
            }

            if (view2Index != -1)
            {
                camError = dcamdev.getstring(view2Index, DCAMIDSTR.MODEL, ref _view2Camera1Model!);
                if (camError.failed())
                    return "Error while retrieving camera model.";
                _view2Camera1Model = _view2Camera1Model.ToLower();

                if (!AllowedCameraModels.Contains(_view2Camera1Model))
                    return $"Camera model '{_view2Camera1Model}' is not supported.";
            }

            /* Initialize detected camera #1 */
            if (view1Index != -1)
            {
                // The connected flag is set right after a successful open, before configuration,
                // so a later failure in InitializeCamera still closes this handle in Disconnect.
                var paramOpen1 = new DCAMDEV_OPEN(view1Index);
                camError = dcamdev.open(ref paramOpen1);
                if (camError.failed())
                    return $"Error while connecting to the camera with serial number '{_settings.View1Camera1}'.";
                _view1Camera1Handle = paramOpen1.hdcam;
                _isView1Camera1Connected = true;

                string? error = InitializeCamera(_view1Camera1Handle);
                if (error != null)
                    return error;
            }

            /* Initialize detected camera #2 */
            if (view2Index != -1)
            {
                var paramOpen2 = new DCAMDEV_OPEN(view2Index);
                camError = dcamdev.open(ref paramOpen2);
                if (camError.failed())
                    return $"Error while connecting to the camera with serial number '{_settings.View2Camera1}'.";
                _view2Camera1Handle = paramOpen2.hdcam;
                _isView2Camera1Connected = true;

                string? error = InitializeCamera(_view2Camera1Handle);
                if (error != null)
                    return error;
            }

            /* Set AOI to be the whole sensor */
            string? error2 = SetAOI(SensorWidth, SensorHeight, 0, 0);
            // The full-sensor, zero-offset request just above gives both cameras an untrimmed
            // region and sets the AOI properties to the sensor size.
            if (error2 != null)
                return error2;

            success = true;
            IsConnected = true;

            return null;
        }
        finally
        {
            // Disconnect resets all flags and handles, so a failed Connect leaves the driver as if
            // it were never connected.
            if (!success)
                Disconnect();
        }
    }

    /// <summary>
    /// Configures one opened device for externally triggered, level-sensitive, positive-polarity
    /// capture and allocates BufferLength frames; the first failing property stops the sequence and
    /// its message is returned.
    /// </summary>
    private string? InitializeCamera(nint cameraHandle)
    {
        if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.READOUTSPEED, 3.0).failed())
            return "Error while setting camera readout speed.";
        if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.TRIGGERSOURCE, (double)DCAMPROP.TRIGGERSOURCE.EXTERNAL).failed())
            return "Error while setting camera trigger source.";
        if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.TRIGGERACTIVE, (double)DCAMPROP.TRIGGERACTIVE.LEVEL).failed())
            return "Error while setting camera trigger mode.";
        if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.TRIGGERPOLARITY, (double)DCAMPROP.TRIGGERPOLARITY.POSITIVE).failed())
            return "Error while setting camera trigger polarity.";

        // Ring buffer size here must match _settings.BufferLength, because GetCameraImage wraps
        // frame indices by that same value.
        if (dcambuf.alloc(cameraHandle, _settings.BufferLength).failed())
            return "Error while allocating camera image buffer.";

        return null;
    }

    /// <inheritdoc />
    public string? Disconnect()
    {
        // Capture is stopped before the buffer is released and the device closed; each camera is
        // undone only when its own flag is set.
        if (_isView1Camera1Connected)
        {
            if (_isView1Camera1Started)
                dcamcap.stop(_view1Camera1Handle);
            dcambuf.release(_view1Camera1Handle, 0);
            dcamdev.close(_view1Camera1Handle);

            _isView1Camera1Connected = false;

            // The AOI properties are cleared only inside the view 1 block.
            AOIOffsetX = 0;
            AOIOffsetY = 0;
            AOIWidth = 0;
            AOIHeight = 0;
        }
        if (_isView2Camera1Connected)
        {
            if (_isView2Camera1Started)
                dcamcap.stop(_view2Camera1Handle);
            dcambuf.release(_view2Camera1Handle, 0);
            dcamdev.close(_view2Camera1Handle);

            _isView2Camera1Connected = false;
        }
        // The library is uninitialised last, after all device handles are closed.
        if (_isLibraryInitialized)
        {
            dcamapi.uninit();
            _isLibraryInitialized = false;
        }

        IsConnected = false;

        return null;
    }

    /// <inheritdoc />
    public string? Ping()
    {
        // Succeeds if either camera is connected.
        if (_isView1Camera1Connected || _isView2Camera1Connected)
            return null;
        else
            return "The camera is not connected.";
    }

    /// <summary>
    /// Time of the latest AcquireInitialize or finished Acquire per camera; Update measures idle
    /// time from these.
    /// </summary>
    private DateTime _view1Camera1AcquireTime = DateTime.UtcNow;
    private DateTime _view2Camera1AcquireTime = DateTime.UtcNow;

    /// <inheritdoc />
    public string? Update()
    {
        // Returns an error whenever the view 1 camera is not connected, even if view 2 is.
        if (!_isView1Camera1Connected)
            return "The camera device is not connected.";

        /* Stop acquisition if it has been in WAITING state for more than 10 seconds */
        if (_isView1Camera1Started & (DateTime.UtcNow - _view1Camera1AcquireTime).TotalSeconds > 10)
        {
            // Stops a capture that has gone more than 10 seconds without AcquireInitialize or a
            // completed Acquire refreshing its timestamp.
            DCAMERR camError = dcamcap.stop(_view1Camera1Handle);
            if (camError.failed())
            {
                Disconnect(); // we do not know what state is the camera in; reset connection
                return "Error while stopping camera.";
            }
            // Cleared only after a successful stop, so the next AcquireInitialize restarts capture
            // and resets the counters.
            _isView1Camera1Started = false;
        }

        if (_isView2Camera1Started & (DateTime.UtcNow - _view2Camera1AcquireTime).TotalSeconds > 10)
        {
            if (dcamcap.stop(_view2Camera1Handle).failed())
            {
                Disconnect(); // we do not know what state is the camera in; reset connection
                return "Error while stopping camera.";
            }
            _isView2Camera1Started = false;
        }

        return null;
    }

    /// <inheritdoc />
    public string? ReadSensorTemperature(out double t)
    {
        // Reads from the view 1 handle only; the library status is not checked, so the method
        // always returns null and t is whatever value is left in outputValue, which starts at 0.
        double outputValue = 0d;
        dcamprop.getvalue(_view1Camera1Handle, DCAMIDPROP.SENSORTEMPERATURE, ref outputValue);
        t = outputValue;
        return null;
    }

    /// <inheritdoc />
    public string? SetAOI(int width, int height, int offsetX, int offsetY)
    {
        string? error = null;
        // Shrinks the region so that it plus its offset fits on the sensor: with SensorWidth 2048,
        // width 2048 and offsetX 100, width becomes 1948.
        if (width + Math.Abs(offsetX) > SensorWidth)
            width = SensorWidth - Math.Abs(offsetX);
        if (height + Math.Abs(offsetY) > SensorHeight)
            height = SensorHeight - Math.Abs(offsetY);
        // Checked after clamping, so a large offset can reject a request whose own width and
        // height were valid.
        if (width < 10 || height < 10)
            return "Offsets result in image less than 10px.";

        /* Back end requires that the margins in one camera are the same as in the other */
        /* To achieve this, offsets of cameras are set on sensors symmetrical with respect to the center */
        /* Due to flipping of one sensor vertically, given offsets must be reflected with respect to horizontal axis */

        /* Horizontal offsets */
        int offset1Left, offset2Left;
        // Centres the region, then splits offsetX between the two sensors in opposite directions
        // so they differ by exactly offsetX: with SensorWidth 2048, width 1000 and offsetX 5, the
        // centre is 524, camera 1 gets 522 and camera 2 gets 527; offsetX -5 gives 527 and 522.
        if (offsetX >= 0)
        {
            offset1Left = (SensorWidth - width) / 2 - offsetX/2; // round to 0
            offset2Left = (SensorWidth - width) / 2 + offsetX/2 + (offsetX % 2); // round up
        }
        else
        {
            offset1Left = (SensorWidth - width) / 2 - offsetX/2 - (offsetX % 2); // round down
            offset2Left = (SensorWidth - width) / 2 + offsetX/2; // round to 0
        }

        /* Vertical offsets */
        int offset1Top, offset2Top;
        // Same split as the horizontal case, applied to rows with SensorHeight and offsetY.
        if (offsetY >= 0)
        {
            offset1Top = (SensorHeight - height) / 2 - offsetY/2; // round to 0
            offset2Top = (SensorHeight - height) / 2 + offsetY/2 + (offsetY % 2); // round up
        }
        else
        {
            offset1Top = (SensorHeight - height) / 2 - offsetY/2 - (offsetY % 2); // round down
            offset2Top = (SensorHeight - height) / 2 + offsetY/2; // round to 0
        }

        // Mirrors the top offset for a flipped sensor: SensorHeight 2048, height 1000 and top 522
        // become 2048 - 522 - 1000 = 526.
        if (_settings.View1Camera1FlipVertically)
            offset1Top = SensorHeight - offset1Top - height;
        if (_settings.View2Camera1FlipVertically)
            offset2Top = SensorHeight - offset2Top - height;

        // The hardware region start is rounded down to a multiple of 4, so offset 522 becomes 520.
        int aoiLeft1 = (offset1Left / 4) * 4;
        int aoiTop1 = (offset1Top / 4) * 4;
        int aoiLeft2 = (offset2Left / 4) * 4;
        int aoiTop2 = (offset2Top / 4) * 4;

        // The size is extended to reach the requested end and rounded up to a multiple of 4: width
        // 1000 at offset 522 with start 520 gives ((1000 + 2 + 3) / 4) * 4 = 1004, covering pixels
        // 520 to 1523.
        int aoiWidth1 = ((width + offset1Left - aoiLeft1 + 3) / 4) * 4;
        int aoiWidth2 = ((width + offset2Left - aoiLeft2 + 3) / 4) * 4;
        int aoiHeight1 = ((height + offset1Top - aoiTop1 + 3) / 4) * 4;
        int aoiHeight2 = ((height + offset2Top - aoiTop2 + 3) / 4) * 4;

        // The rounding leftover, 522 - 520 = 2 in the example, always falls between 0 and 3 and is
        // later passed to WriteImage.
        _view1OffsetLeft = offset1Left - aoiLeft1;
        _view1OffsetTop = offset1Top - aoiTop1;
        _view2OffsetLeft = offset2Left - aoiLeft2;
        _view2OffsetTop = offset2Top - aoiTop2;

        /* Stop multiframe acquisition if previously started */
        if (_isView1Camera1Started)
        {
            // Capture must be stopped before the camera buffer is released inside SetAOICamera; a
            // failed stop aborts before either camera is changed.
            DCAMERR camError = dcamcap.stop(_view1Camera1Handle);
            if (camError.failed())
                return "Error while stopping camera before setting AOI.";
            _isView1Camera1Started = false;
        }
        if (_isView2Camera1Started)
        {
            if (dcamcap.stop(_view2Camera1Handle).failed())
                return "Error while stopping camera before setting AOI.";
            _isView2Camera1Started = false;
        }

        // Camera 1 is changed first; if camera 2 then fails, camera 1 keeps its new region while
        // the public AOI values stay at their old values.
        if (_isView1Camera1Connected)
            error = SetAOICamera(_view1Camera1Handle, aoiLeft1, aoiTop1, aoiWidth1, aoiHeight1);
        if (error != null)
            return error;

        if (_isView2Camera1Connected)
            error = SetAOICamera(_view2Camera1Handle, aoiLeft2, aoiTop2, aoiWidth2, aoiHeight2);
        if (error != null)
            return error;

        // The public AOI values hold the requested width, height and offsets after clamping, not
        // the 4-aligned hardware regions.
        AOIOffsetX = offsetX;
        AOIOffsetY = offsetY;
        AOIWidth = width;
        AOIHeight = height;

        return null;
    }

    /// <summary>
    /// Releases the frame buffer, writes the sub-array position and size with sub-array mode off,
    /// turns the mode on only when the region differs from the full sensor, and reallocates
    /// BufferLength frames; the first failing call stops the sequence.
    /// </summary>
    private string? SetAOICamera(nint cameraHandle, int left, int top, int width, int height)
    {
        // After this release the camera has no frame buffer until the allocation at the end
        // succeeds, so an error return in between leaves it without one.
        if (dcambuf.release(cameraHandle, 0).failed())
            return "Error when releasing camera buffer before setting AOI.";

        /* Disable subarray mode */
        if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYMODE, (double)DCAMPROP.MODE.OFF).failed())
            return "Error when setting camera area mode to off.";

        /* Set cropping parameters */
        if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYHPOS, left).failed())
            return "Error when setting camera AOI left.";
        if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYHSIZE, width).failed())
            return "Error when setting camera AOI width.";
        if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYVPOS, top).failed())
            return "Error when setting camera AOI top.";
        // For a full-sensor region, sub-array mode stays off, as set above.
        if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYVSIZE, height).failed())
            return "Error when setting camera AOI height.";

        /* If cropping settings differ with max resolution, enable subarray mode */
        if (left != 0 || top != 0 || width != SensorWidth || height != SensorHeight)
            if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYMODE, (double)DCAMPROP.MODE.ON).failed())
                return "Error when setting camera area mode to on.";

        /* Allocate image buffer */
        if (dcambuf.alloc(cameraHandle, _settings.BufferLength).failed())
            return "Error while allocating camera image buffer after setting AOI.";

        return null;
    }

    /// <inheritdoc />
    public string? AcquireInitialize(bool camera1, bool camera2)
    {
        // A camera that is already running is not restarted, so its frame counters keep counting
        // across repeated calls.
        if (camera1 & !_isView1Camera1Started)
        {
            DCAMERR camError = dcamcap.start(_view1Camera1Handle, DCAMCAP_START.SEQUENCE);
            if (camError.failed())
                return "Error while starting acquisition.";

            // Counters restart at zero together with a new capture, matching the camera's own
            // frame count after start.
            _view1Camera1NewestFrame = 0;
            _view1Camera1FrameCount = 0;
            _view1Camera1TransferredCount = 0;

            _isView1Camera1Started = true;
        }
        // Refreshed even when capture was already running, which keeps Update from stopping it.
        if (camera1)
            _view1Camera1AcquireTime = DateTime.UtcNow;

        if (camera2 & !_isView2Camera1Started)
        {
            if (dcamcap.start(_view2Camera1Handle, DCAMCAP_START.SEQUENCE).failed())
                return "Error while starting acquisition.";

            _view2Camera1NewestFrame = 0;
            _view2Camera1FrameCount = 0;
            _view2Camera1TransferredCount = 0;

            _isView2Camera1Started = true;
        }
        if (camera2)
            _view2Camera1AcquireTime = DateTime.UtcNow;

        return null;
    }

    /// <inheritdoc />
    public string? Acquire(
        int frames,
        IImmutableList<IImmutableList<int>> channelSequence,
        ImageBuffer buffer,
        bool view1,
        bool view2,
        IImmutableList<IImmutableList<int>> cameraSequence,
        CancellationToken cancellationToken)
    {
        /* Evaluate channelSequence: image channels must be ascending; determine number of cameras and their input */
        if (cameraSequence.Count != channelSequence.Count)
            throw new ArgumentException("First dimension of channelSequence not equal to cameraSequence!");

        // Validation pass: channels across all groups must run 0, 1, 2 and so on without gaps,
        // cameraSequence must have the same shape as channelSequence, and each of its entries must
        // be 0 or 1.
        int lastChannel = -1;
        int camerasCount = 1;
        int cameraSequenceIndex = 0;
        bool useCamera1 = false;
        bool useCamera2 = false;
        foreach (var cameraSequenceZ in channelSequence)
        {
            var cameraSequenceXY = cameraSequence[cameraSequenceIndex];
            ++cameraSequenceIndex;

            if (cameraSequenceXY.Count != cameraSequenceZ.Count)
                throw new ArgumentException("Size of channelSequence element not equal to cameraSequence element!");

            foreach (int exCamera in cameraSequenceXY)
            {
                if (exCamera != 0 && exCamera != 1)
                    throw new ArgumentException("Invalid camera index in cameraSequence!");
                // camerasCount becomes 2 as soon as any entry is 1; useCamera1 and useCamera2
                // record which physical cameras the sequence reads from.
                if ((exCamera + 1) > camerasCount)
                    camerasCount = exCamera + 1;

                if (exCamera == 0)
                    useCamera1 = true;
                if (exCamera == 1)
                    useCamera2 = true;
            }

            // For example [[0, 1], [2]] passes, while [[0, 2]] or [[1]] throws.
            foreach (int actualChannel in cameraSequenceZ)
            {
                if (actualChannel != lastChannel + 1)
                    throw new ArgumentException("Format of channelSequence is not valid!");
                lastChannel = actualChannel;
            }
        }

        /* Check consistency of acquisition and settings/status in the driver */
        if (camerasCount == 1 & view1 && !_isView1Camera1Started)
            throw new ArgumentException("Camera 1-1 not initialized to correct state!");
        // With one camera, each requested view needs its own started capture; with two cameras,
        // only view 1 may be requested and each camera used must be started.
        if (camerasCount == 1 & view2 && !_isView2Camera1Started)
            throw new ArgumentException("Camera 2-1 not initialized to correct state!");

        if (camerasCount == 2 && !view1)
            throw new ArgumentException("Two cameras must use view 1");
        if (camerasCount == 2 & view2)
            throw new ArgumentException("Two cameras cannot use view 2");

        if ((camerasCount == 2 & useCamera1) && !_isView1Camera1Started)
            throw new ArgumentException("Camera 1 not initialized to correct state!");
        if ((camerasCount == 2 & useCamera2) && !_isView2Camera1Started)
            throw new ArgumentException("Camera 2 not initialized to correct state!");

        /* Frame acquisition; return if buffer full or acquisition error */
        cameraSequenceIndex = 0;
        try
        {
            // For each group, frames rounds are taken and each round reads one image per channel
            // in the group; group [0, 1] with frames 3 gives channels 0, 1, 0, 1, 0, 1.
            foreach (var cameraSequenceZ in channelSequence)
            {
                var cameraSequenceXY = cameraSequence[cameraSequenceIndex];
                ++cameraSequenceIndex;

                for (int acqIndex = 0; acqIndex < frames; ++acqIndex)
                {
                    int inZIndex = 0;
                    foreach (int globalChannelIndex in cameraSequenceZ)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return "Acquisition cancelled.";
                        }

                        // Camera chosen for this channel from the matching position in
                        // cameraSequence.
                        int currentCamera = cameraSequenceXY[inZIndex];
                        ++inZIndex;
                        /* Retrieve cameraIndex'th frame from image buffer client; writing to imageBuffer */
                        if (view1)
                        {
                            // In the view 1 path the camera index picks which device supplies the
                            // image; both write to the second WriteImage argument 0.
                            if (currentCamera == 0)
                            {
                                string? error = GetCameraImage(
                                    _view1Camera1Handle,
                                    ref _view1Camera1FrameCount,
                                    ref _view1Camera1NewestFrame,
                                    ref _view1Camera1TransferredCount,
                                    cancellationToken,
                                    out DCAMBUF_FRAME bufFrame);

                                // A read failure stops capture on both cameras in use and clears
                                // both started flags, so the next AcquireInitialize restarts them
                                // with fresh counters.
                                if (error != null)
                                {
                                    /* Stop acquisition in case of timeout error */
                                    dcamcap.stop(_view1Camera1Handle);
                                    if (view2 | useCamera2)
                                        dcamcap.stop(_view2Camera1Handle);

                                    _isView1Camera1Started = false;
                                    _isView2Camera1Started = false;

                                    return error;
                                }

                                // GetCameraImage returns null with an empty frame when cancelled,
                                // so cancellation must be checked before the frame is used.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    return "Acquisition cancelled.";
                                }

                                // The flip flag and residual offsets of the camera that produced
                                // the frame are passed along with the frame's row stride.
                                error = buffer.WriteImage(globalChannelIndex, 0,
                                    bufFrame.buf, bufFrame.rowbytes,
                                    _settings.View1Camera1FlipVertically,
                                    _view1OffsetLeft, _view1OffsetTop);
                                if (error != null)
                                    return "Error while writing image to buffer: " + error;
                            }

                            if (cancellationToken.IsCancellationRequested)
                            {
                                return "Acquisition cancelled.";
                            }

                            // Two-camera sequences read the view 2 device here, inside the view 1
                            // path.
                            if (currentCamera == 1)
                            {
                                string? error = GetCameraImage(
                                    _view2Camera1Handle,
                                    ref _view2Camera1FrameCount,
                                    ref _view2Camera1NewestFrame,
                                    ref _view2Camera1TransferredCount,
                                    cancellationToken,
                                    out DCAMBUF_FRAME bufFrame);

                                if (error != null)
                                {
                                    /* Stop acquisition in case of timeout error */
                                    if (useCamera1)
                                        dcamcap.stop(_view1Camera1Handle);
                                    dcamcap.stop(_view2Camera1Handle);

                                    _isView1Camera1Started = false;
                                    _isView2Camera1Started = false;

                                    return error;
                                }

                                if (cancellationToken.IsCancellationRequested)
                                {
                                    return "Acquisition cancelled.";
                                }

                                error = buffer.WriteImage(globalChannelIndex, 0,
                                    bufFrame.buf, bufFrame.rowbytes,
                                    _settings.View2Camera1FlipVertically,
                                    _view2OffsetLeft, _view2OffsetTop);
                                if (error != null)
                                    return "Error while writing image to buffer: " + error;
                            }
                        }

                        if (cancellationToken.IsCancellationRequested)
                        {
                            return "Acquisition cancelled.";
                        }

                        // View 2 is read on every channel, independent of the camera sequence,
                        // right after any view 1 image for the same channel.
                        if (view2)
                        {
                            string? error = GetCameraImage(
                                _view2Camera1Handle,
                                ref _view2Camera1FrameCount, ref _view2Camera1NewestFrame, ref _view2Camera1TransferredCount,
                                cancellationToken,
                                out DCAMBUF_FRAME bufFrame);

                            if (error != null)
                            {
                                /* Stop acquisition in case of timeout error */
                                if (view1 & useCamera1)
                                    dcamcap.stop(_view1Camera1Handle);
                                dcamcap.stop(_view2Camera1Handle);

                                _isView1Camera1Started = false;
                                _isView2Camera1Started = false;

                                return error;
                            }

                            if (cancellationToken.IsCancellationRequested)
                            {
                                return "Acquisition cancelled.";
                            }

                            // View 2 images go to second argument 1 when view 1 is also being
                            // acquired, otherwise to 0.
                            error = buffer.WriteImage(globalChannelIndex, view1 ? 1 : 0,
                                bufFrame.buf, bufFrame.rowbytes,
                                _settings.View2Camera1FlipVertically,
                                _view2OffsetLeft, _view2OffsetTop);
                            if (error != null)
                                return "Error while writing image to buffer: " + error;
                        }
                    }
                }
            }
        }
        finally
        {
            // Runs on every exit including errors and exceptions, but stops capture only when
            // cancellation was requested.
            if (cancellationToken.IsCancellationRequested)
            {
                if (_isView1Camera1Started)
                    dcamcap.stop(_view1Camera1Handle);
                if (_isView2Camera1Started)
                    dcamcap.stop(_view2Camera1Handle);

                _isView1Camera1Started = false;
                _isView2Camera1Started = false;
            }
        }

        // Only a complete run refreshes the idle timers; early error returns leave them unchanged.
        if (view1)
            _view1Camera1AcquireTime = DateTime.UtcNow;
        if (view2)
            _view2Camera1AcquireTime = DateTime.UtcNow;

        return null;
    }

    /// <summary>
    /// Waits for a frame not yet transferred, polling transfer info every 20 ms, then locks the
    /// oldest such frame in the ring buffer into bufFrame and advances transferredCount; counters
    /// are passed by ref so each camera keeps its own state between calls.
    /// </summary>
    private string? GetCameraImage(
        nint cameraHandle,
        ref int frameCount,
        ref int newestFrame,
        ref int transferredCount,
        CancellationToken cancellationToken,
        out DCAMBUF_FRAME bufFrame)
    {
        // Stays empty when the wait is cancelled, which callers detect by checking the token after
        // a null return.
        bufFrame = new DCAMBUF_FRAME(0);
        int elapsedTime = 0; // ms

        /* Wait for image to arrive */
        while (frameCount == transferredCount)
        {
            var paramTransferInfo = new DCAMCAP_TRANSFERINFO(0);
            // Each poll refreshes both the newest ring index and the total frame count from the
            // library.
            if (dcamcap.transferinfo(cameraHandle, ref paramTransferInfo).failed())
                return "Error while retrieving image from buffer.";

            newestFrame = paramTransferInfo.nNewestFrameIndex;
            frameCount = paramTransferInfo.nFrameCount;

            if (frameCount == transferredCount)
            {
                // With 20 ms steps this gives up after 1001 empty polls, roughly 20 seconds of
                // sleeping.
                if (elapsedTime > 20000) // after 20 s no image has been detected
                    return "No image received from the camera within the timeout.";

                if (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation returns null rather than an error, leaving the counters
                    // unchanged.
                    return null;
                }

                Thread.Sleep(20); // while waiting we sleep important as it prevents oversaturation of camera bus
                elapsedTime += 20;
            }
        }

        /* Check if buffer is not full with untransferred frames */
        if (frameCount - transferredCount >= _settings.BufferLength)
            return "Camera driver buffer full.";

        /* Transfer present frame (regardless of image tag) */
        transferredCount++;

        // Before this index is derived, a backlog of BufferLength or more frames fails as full,
        // and transferredCount is advanced. The oldest untransferred frame is then found by
        // stepping back from the newest: with BufferLength 10, frameCount 12, newest index 1 and
        // transferredCount 9 becoming 10, copyFrame = 1 - 2 = -1, which wraps to 9.
        int copyFrame = newestFrame - (frameCount - transferredCount); // calculate current frame index
        if (copyFrame < 0)
            copyFrame = _settings.BufferLength + copyFrame;

        bufFrame.iFrame = copyFrame;
        // The lock result is not checked; the pixel type check below throws for anything other
        // than 16-bit mono.
        dcambuf.lockframe(cameraHandle, ref bufFrame);

        /* Check camera pixel type */
        if (bufFrame.type != DCAM_PIXELTYPE.MONO16)
            throw new Exception("Unsupported pixel type of Hamamatsu camera.");

        return null;
    }

    /// <inheritdoc />
    public string? GetJetrawIdentifier(IImmutableList<string> identifiers, ViewOptions? views = null)
    {
        // Model strings are only set during Connect, so before that no identifier is returned.
        if (_view1Camera1Model == null && _view2Camera1Model == null)
            return null; // We did not connect the camera yet, so it's not initialized

        // When both views are requested from cameras of different models, no single identifier is
        // returned.
        if (_view1Camera1Model != null && _view2Camera1Model != null && views == ViewOptions.View1And2
            && _view1Camera1Model != _view2Camera1Model)
            return null; // The cameras are different, this is more complicated

        // Null or any other view option prefers the view 1 model and falls back to view 2.
        string? model = views switch
        {
            ViewOptions.View1 => _view1Camera1Model,
            ViewOptions.View2 => _view2Camera1Model,
            _ => _view1Camera1Model ?? _view2Camera1Model
        };

        if (model == null)
            return null;

        foreach (string identifier in identifiers)
        {
            if (identifier.StartsWith(model))
            {
                // Only an identifier that is exactly the model, one underscore and the suffix
                // matches, so "c15440-20up_fastscan" is accepted for model c15440-20up, while
                // extra parts or another suffix are skipped.
                string[] identifierParts = identifier.Split("_", StringSplitOptions.None);
                if (identifierParts.Length == 2)
                    if (identifierParts[0] == model)
                        if (identifierParts[1] == JetrawIdentifierConfig)
                            return identifier;
            }
        }

        return null;
    }
}
