/*
 * Controls one or two PVCam cameras, one per view, and streams their frames into an ImageBuffer.
 * Initialize only loads settings. Connect starts the library and opens every camera it finds,
 * keeping the ones whose serial numbers match the settings and closing the rest, then computes the
 * regions of interest and sets the fixed speed and gain. Acquisition takes two calls in order:
 * AcquireInitialize starts continuous capture into unmanaged ring buffers, then Acquire waits for
 * each numbered frame, copies it out and unlocks it, and stops capture when it finishes. Failures
 * come back as message strings, with null meaning success, and a failed Connect or
 * AcquireInitialize undoes the state it had set up.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Camera.Services.Drivers.K8Camera.Models;
using Camera.Services.Drivers.K8Camera.Utilities;
using ImageIO.Services.ImageProviders.ImageBuffer;
using MicroscopeCommon.Models;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Utilities;
using static Camera.Services.Drivers.K8Camera.Utilities.PVCam64Wrapper;

namespace Camera.Services.Drivers.K8Camera;

/// <summary>
/// All per-view state lives in paired view1/view2 fields, and the private helpers receive the
/// fields for one view by ref so one code path serves both cameras.
/// </summary>
internal class K8CameraDriver : ICameraDriver
{
    /// <summary>
    /// Used only in error and log messages to say which view's camera failed.
    /// </summary>
    private const string View1CameraName = "view 1";
    private const string View2CameraName = "view 2";

    public bool IsConnected { get; private set; }
    public int SensorWidth => _settings.SensorWidth;
    public int SensorHeight => _settings.SensorHeight;
    public int AOIOffsetX { get; private set; }
    public int AOIOffsetY { get; private set; }
    public int AOIWidth { get; private set; }
    public int AOIHeight { get; private set; }

    /// <summary>
    /// Written as the speed table index and the gain index to every matched camera by
    /// InitializeCamera.
    /// </summary>
    private const short HDRSpeedIndex = 1;
    private const short HDRGainIndex = 1;
    /// <summary>
    /// WaitForNextImage polls every 20 ms for at most 20 s, so a single frame gets roughly 1000
    /// polls before it times out.
    /// </summary>
    private const int CameraAcquisitionTimeoutMs = 20000;
    private const int CameraAcquisitionPollIntervalMs = 20;
    /// <summary>
    /// PVCam error code that WaitForNextImage treats as "no frame yet, keep polling" rather than as
    /// a failure.
    /// </summary>
    private const int NoDataAvailableErrorCode = 169;
    /// <summary>
    /// Acquire uses this to compute the row stride passed to WriteImage, for example an AOI 1024
    /// pixels wide gives 2048 bytes per row.
    /// </summary>
    private const int BytesPerPixel = 2;

    private ILogManager _logger;
    private K8CameraDriverSettings _settings;

    /// <summary>
    /// Set only after pl_pvcam_init succeeds, so Disconnect uninitializes the library only when it
    /// was actually started.
    /// </summary>
    private bool _isLibraryInitialized;

    /// <summary>
    /// -1 means no camera is assigned to the view; Connect, SetAOI and AcquireInitialize test for
    /// this value.
    /// </summary>
    private short _view1CameraHandle = -1;
    private short _view2CameraHandle = -1;

    /// <summary>
    /// Filled by SetAOI and passed by value to pl_exp_setup_cont whenever acquisition is
    /// initialized.
    /// </summary>
    private rgn_type _view1AOI;
    private rgn_type _view2AOI;

    /// <summary>
    /// Ring buffers handed to pl_exp_start_cont; a size of 0 marks a buffer as not allocated, and
    /// the free calls rely on that because the pointers are not reset.
    /// </summary>
    private nint _view1Buffer = IntPtr.Zero;
    private nint _view2Buffer = IntPtr.Zero;
    private int _view1BufferSize;
    private int _view2BufferSize;

    /// <summary>
    /// The frame number each view must deliver next; AcquireInitialize resets it to 1 and Acquire
    /// increments it after each consumed frame.
    /// </summary>
    private int _view1NextExpectedFrame;
    private int _view2NextExpectedFrame;

    /// <summary>
    /// True from a successful pl_exp_start_cont until StopCameraAcquisition; Acquire throws if a
    /// requested view is not acquiring.
    /// </summary>
    private bool _view1Acquiring;
    private bool _view2Acquiring;

    /// <summary>
    /// Touches no hardware, but must run before Connect because Connect and SetAOI read the serial
    /// numbers, sensor size and flip flags from _settings.
    /// </summary>
    public string? Initialize(string name, MicroscopeAppServices services)
    {
        _logger = services.LogManager;

        if (!PVCam64Wrapper.IsAvailable())
        {
            return "PVCam library is not available. Check that the camera drivers are properly installed.";
        }

        string? error;

        error = services.SettingsManager.LoadDriverSettings(name, out _settings);
        if (error != null)
        {
            return "Configuration file of camera driver is not valid. " + error;
        }

        return null;
    }

    public string? Connect()
    {
        try
        {
            if (!pl_pvcam_init())
            {
                return GetErrorMessage("Failed to initialize PVCam library.");
            }

            _isLibraryInitialized = true;

            if (!pl_cam_get_total(out var totalCameras))
            {
                return GetErrorMessage("Failed to get camera count.");
            }

            if (totalCameras == 0)
            {
                return "No camera found in the system.";
            }

            string? error;

            // Each camera is opened exclusively so its serial number can be read; a camera that
            // matches no view, or whose serial read fails, is closed again in the inner finally
            // because cameraFound is still false there.
            for (short i = 0; i < totalCameras; i++)
            {
                var sb = new StringBuilder(32);
                if (!pl_cam_get_name(i, sb))
                {
                    return GetErrorMessage($"Failed to get camera {i} name.");
                }

                if (!pl_cam_open(sb, out var cameraHandle, PL_OPEN_MODES.OPEN_EXCLUSIVE))
                {
                    return GetErrorMessage($"Failed to open camera '{sb}'.");
                }

                var cameraFound = false;
                // A 32-byte unmanaged buffer receives the ANSI serial string and is freed whatever
                // the outcome.
                var valuePtr = Marshal.AllocHGlobal(32);

                try
                {
                    if (!pl_get_param(cameraHandle, PARAM_CODE.PARAM_HEAD_SER_NUM_ALPHA, ATTR.ATTR_CURRENT, valuePtr))
                    {
                        return GetErrorMessage($"Failed to get serial number of camera '{sb}'.");
                    }

                    var serialNumber = Marshal.PtrToStringAnsi(valuePtr);

                    // View 1 is tested first, so a serial number equal to both settings is
                    // assigned to view 1.
                    if (serialNumber == _settings.View1Camera1)
                    {
                        cameraFound = true;
                        _view1CameraHandle = cameraHandle;
                    }
                    else if (serialNumber == _settings.View2Camera1)
                    {
                        cameraFound = true;
                        _view2CameraHandle = cameraHandle;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(valuePtr);

                    if (!cameraFound)
                    {
                        pl_cam_close(cameraHandle);
                    }
                }
            }

            // Check that all cameras were found
            if (_view1CameraHandle == -1)
            {
                return "Camera '" + _settings.View1Camera1 + "' for view 1 not found.";
            }
            // View 2 is optional and only counts as missing when a serial number is configured for
            // it.
            if (_settings.View2Camera1 != null && _view2CameraHandle == -1)
            {
                return "Camera '" + _settings.View2Camera1 + "' for view 2 not found.";
            }

            // Starts with the whole sensor and no offset, so both views get the same full-frame
            // region.
            error = SetAOI(SensorWidth, SensorHeight, 0, 0);
            if (error != null)
            {
                return error;
            }

            error = InitializeCamera(_view1CameraHandle, View1CameraName);
            if (error != null)
            {
                return error;
            }
            if (_view2CameraHandle != -1)
            {
                error = InitializeCamera(_view2CameraHandle, View2CameraName);
                if (error != null)
                {
                    return error;
                }
            }

            IsConnected = true;
            return null;
        }
        finally
        {
            // Any early return leaves IsConnected false, so Disconnect then uninitializes the
            // library and frees buffers; a failure there is only logged, and the caller still gets
            // the original error.
            if (!IsConnected)
            {
                var closeError = Disconnect();
                if (closeError != null)
                {
                    _logger.Error("Failed to disconnect after connection error: " + closeError, null);
                }
            }
        }
    }

    /// <summary>
    /// A single 2-byte unmanaged value is reused for both parameters, each written as an Int16
    /// before its pl_set_param call.
    /// </summary>
    private string? InitializeCamera(short cameraHandle, string cameraName)
    {
        // Initialize camera with fixed parameters
        var valuePtr = Marshal.AllocHGlobal(2);
        try
        {
            // Set readout speed
            Marshal.WriteInt16(valuePtr, HDRSpeedIndex);
            if (!pl_set_param(cameraHandle, PARAM_CODE.PARAM_SPDTAB_INDEX, valuePtr))
            {
                return GetErrorMessage("Failed to set readout speed for " + cameraName + " camera.");
            }

            // Set gain
            Marshal.WriteInt16(valuePtr, HDRGainIndex);
            if (!pl_set_param(cameraHandle, PARAM_CODE.PARAM_GAIN_INDEX, valuePtr))
            {
                return GetErrorMessage("Failed to set gain for " + cameraName + " camera.");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(valuePtr);
        }

        return null;
    }

    /// <summary>
    /// If pl_pvcam_uninit fails, the method returns at once and leaves the handles, buffers and
    /// IsConnected unchanged. Otherwise it resets the handles and frees both buffers.
    /// </summary>
    public string? Disconnect()
    {
        if (_isLibraryInitialized)
        {
            if (!pl_pvcam_uninit())
            {
                return GetErrorMessage("Failed to uninitialize PVCam library.");
            }
            _isLibraryInitialized = false;
        }

        _view1CameraHandle = -1;
        _view2CameraHandle = -1;

        if (_view1BufferSize != 0)
        {
            Marshal.FreeHGlobal(_view1Buffer);
        }
        _view1BufferSize = 0;

        if (_view2BufferSize != 0)
        {
            Marshal.FreeHGlobal(_view2Buffer);
        }
        _view2BufferSize = 0;

        IsConnected = false;
        return null;
    }

    /// <summary>
    /// Reports only the cached connection flag and queries no camera; Update below does the same.
    /// </summary>
    public string? Ping()
    {
        if (!IsConnected)
        {
            return "No camera is connected.";
        }

        return null;
    }

    public string? Update()
    {
        if (!IsConnected)
        {
            return "No camera is connected.";
        }

        return null;
    }

    /// <summary>
    /// Puts the AOI in the middle of the sensor and splits the offset between the views in opposite
    /// directions, so view 2's start minus view 1's start equals the offset. With sensor width
    /// 2048, width 1024 and offsetX 5, the base is 512, region1X1 is 512-2=510 and region2X1 is
    /// 512+2+1=515. With offsetX -5, truncating division gives -2 and remainder -1, so region1X1 is
    /// 515 and region2X1 is 510.
    /// </summary>
    public string? SetAOI(int width, int height, int offsetX, int offsetY)
    {
        // Tests the handles rather than IsConnected, because Connect calls this method before it
        // sets IsConnected.
        if (_view1CameraHandle==-1 && _view2CameraHandle==-1)
        {
            return "No camera is connected.";
        }

        // Shrinks the size so that size plus the absolute offset fits the sensor. For example,
        // width 2048 with offset 10 on a 2048-wide sensor becomes 2038, which gives columns
        // 0..2037 and 10..2047.
        if (width + Math.Abs(offsetX) > SensorWidth)
        {
            width = SensorWidth - Math.Abs(offsetX);
        }

        if (height + Math.Abs(offsetY) > SensorHeight)
        {
            height = SensorHeight - Math.Abs(offsetY);
        }

        int region1X1;
        int region2X1;
        if (offsetX >= 0)
        {
            region1X1 = (SensorWidth - width) / 2 - offsetX / 2;
            region2X1 = (SensorWidth - width) / 2 + offsetX / 2 + offsetX % 2;
        }
        else
        {
            region1X1 = (SensorWidth - width) / 2 - offsetX / 2 - offsetX % 2;
            region2X1 = (SensorWidth - width) / 2 + offsetX / 2;
        }
        
        int region1Y1;
        int region2Y1;
        if (offsetY >= 0)
        {
            region1Y1 = (SensorHeight - height) / 2 - offsetY / 2;
            region2Y1 = (SensorHeight - height) / 2 + offsetY / 2 + offsetY % 2;
        }
        else
        { 
            region1Y1 = (SensorHeight - height) / 2 - offsetY / 2 - offsetY % 2;
            region2Y1 = (SensorHeight - height) / 2 + offsetY / 2;
        }

        // Adjust Y coordinates for vertical flip if needed
        if (_settings.View1Camera1FlipVertically)
        {
            region1Y1 = SensorHeight - region1Y1 - height;
        }
        if (_settings.View2Camera1FlipVertically)
        {
            region2Y1 = SensorHeight - region2Y1 - height;
        }

        // In PVCam regions, s is the serial (column) axis and p is the parallel (row) axis, with
        // inclusive end coordinates and binning 1 on both.
        _view1AOI = new rgn_type
        {
            s1 = (ushort)region1X1,
            s2 = (ushort)(region1X1 + width - 1),
            sbin = 1,
            p1 = (ushort)region1Y1,
            p2 = (ushort)(region1Y1 + height - 1),
            pbin = 1
        };
        _view2AOI = new rgn_type
        {
            s1 = (ushort)region2X1,
            s2 = (ushort)(region2X1 + width - 1),
            sbin = 1,
            p1 = (ushort)region2Y1,
            p2 = (ushort)(region2Y1 + height - 1),
            pbin = 1
        };

        // Stores the requested offsets and the possibly clamped size; Acquire uses AOIWidth for
        // the row stride.
        AOIOffsetX = offsetX;
        AOIOffsetY = offsetY;
        AOIWidth = width;
        AOIHeight = height;

        return null;
    }

    /// <summary>
    /// Reads only view 1's camera and treats the value as an Int16 in hundredths of a degree, so a
    /// raw -2500 gives -25.0.
    /// </summary>
    public string? ReadSensorTemperature(out double t)
    {
        t = 0;

        if (!IsConnected)
        {
            return "No camera is connected.";
        }

        var valuePtr = Marshal.AllocHGlobal(2);
        try
        {
            if (!pl_get_param(_view1CameraHandle, PARAM_CODE.PARAM_TEMP, ATTR.ATTR_CURRENT, valuePtr))
            {
                return GetErrorMessage("Failed to read sensor temperature.");
            }

            t = Marshal.ReadInt16(valuePtr) / 100.0;
        }
        finally
        {
            Marshal.FreeHGlobal(valuePtr);
        }

        return null;
    }

    /// <summary>
    /// A view-2 request with no view-2 camera throws instead of returning a message. On any
    /// returned error, the finally stops both views, which does nothing for a view that never
    /// started. The frame counters reset to 1 only when both requested views started.
    /// </summary>
    public string? AcquireInitialize(bool camera1, bool camera2)
    {
        if (!IsConnected)
        {
            return "No camera is connected.";
        }

        if (camera2 && _view2CameraHandle == -1)
        {
            throw new ArgumentException("Camera 2 acquisition requested but no camera is connected on view 2.");
        }

        string? error = null;
        try
        {
            if (camera1)
            {
                error = AcquireInitializeCamera(
                    _view1CameraHandle,
                    ref _view1Buffer,
                    ref _view1BufferSize,
                    _view1AOI,
                    ref _view1Acquiring,
                    View1CameraName);

                if (error != null)
                {
                    return error;
                }
            }
            if (camera2)
            {
                error = AcquireInitializeCamera(
                    _view2CameraHandle,
                    ref _view2Buffer,
                    ref _view2BufferSize,
                    _view2AOI,
                    ref _view2Acquiring,
                    View2CameraName);

                if (error != null)
                {
                    return error;
                }
            }

            _view1NextExpectedFrame = 1;
            _view2NextExpectedFrame = 1;
        }
        finally
        {
            if (error != null)
            {
                StopCameraAcquisition(_view1CameraHandle, ref _view1Acquiring, View1CameraName);
                StopCameraAcquisition(_view2CameraHandle, ref _view2Acquiring, View2CameraName);
            }
        }

        return null;
    }

    /// <summary>
    /// Sets up one region with fixed exposure arguments in no-overwrite circular mode, so the
    /// camera cannot reuse a slot until its frame is unlocked. The buffer holds bytesPerFrame times
    /// BufferLength bytes, for example 2048×2048×2 = 8,388,608 bytes per frame times 10 frames, and
    /// is reallocated only when that total changes.
    /// </summary>
    private string? AcquireInitializeCamera(
        short cameraHandle,
        ref nint cameraBuffer,
        ref int cameraBufferSize,
        rgn_type cameraAOI,
        ref bool cameraAcquiring,
        string cameraName)
    {
        if (!pl_exp_setup_cont(
                cameraHandle,
                1,
                ref cameraAOI,
                2560,
                0,
                out uint bytesPerFrame,
                PL_CIRC_MODES.CIRC_NO_OVERWRITE))
        {
            return GetErrorMessage("Failed to setup continuous acquisition for " + cameraName + " camera.");
        }

        var totalBytes = (int)bytesPerFrame * _settings.BufferLength;
        if (cameraBufferSize != totalBytes)
        {
            if (cameraBufferSize != 0)
            {
                Marshal.FreeHGlobal(cameraBuffer);
            }
            cameraBuffer = Marshal.AllocHGlobal(totalBytes);
            cameraBufferSize = totalBytes;
        }

        if (!pl_exp_start_cont(cameraHandle, cameraBuffer, (uint)totalBytes))
        {
            return GetErrorMessage("Failed to start acquisition for " + cameraName + " camera.");
        }
        cameraAcquiring = true;

        return null;
    }

    /// <summary>
    /// Returns early when the view is not acquiring, so callers can stop both views
    /// unconditionally. The flag is cleared before the stop call, so a failed stop still leaves it
    /// false; that failure is logged and the whole driver is disconnected.
    /// </summary>
    private void StopCameraAcquisition(short cameraHandle, ref bool cameraAcquiring, string cameraName)
    {
        if (!cameraAcquiring)
        {
            return;
        }

        cameraAcquiring = false;
        if (!pl_exp_stop_cont(cameraHandle, 4))
        {
            var stopError = GetErrorMessage("Failed to stop acquisition for " + cameraName + " camera.");
            _logger.Error(stopError, null);

            var disconnectError = Disconnect();
            if (disconnectError != null)
            {
                _logger.Error("Failed to disconnect after acquisition stop error: " + disconnectError, null);
            }
        }
    }

    /// <summary>
    /// Argument checks throw before the connection check returns a message. Images are taken for
    /// each set, repeated frames times, for each channel in the set, with view 1 before view 2. Two
    /// sets holding 2 and 1 channels with frames 3 therefore yield 3×2+3×1 = 9 images per view. The
    /// finally stops capture, so every call needs a fresh AcquireInitialize.
    /// </summary>
    public string? Acquire(
        int frames,
        IImmutableList<IImmutableList<int>> channelSequence,
        ImageBuffer buffer,
        bool view1,
        bool view2,
        IImmutableList<IImmutableList<int>> cameraSequence,
        CancellationToken cancellationToken)
    {
        // cameraSequence is only validated: any camera index other than 0 is rejected.
        if (cameraSequence.Any(s => s.Any(c => c != 0)))
        {
            throw new ArgumentException("Multiple cameras per view are not supported.");
        }
        if (view1 && !_view1Acquiring)
        {
            throw new ArgumentException("Acquisition requested on view 1 but camera is not acquiring.");
        }
        if (view2 && !_view2Acquiring)
        {
            throw new ArgumentException("Acquisition requested on view 2 but camera is not acquiring.");
        }
        if (!IsConnected)
        {
            return "No camera is connected.";
        }

        var bytesPerRow = AOIWidth * BytesPerPixel;

        try
        {
            for (var set = 0; set < channelSequence.Count; set++)
            {
                for (var step = 0; step < frames; step++)
                {
                    foreach (var channel in channelSequence[set])
                    {
                        if (view1)
                        {
                            var error = WaitForNextImage(_view1CameraHandle, View1CameraName, _view1NextExpectedFrame, cancellationToken, out var bufFrame);
                            if (error != null)
                            {
                                return error;
                            }
                            // WaitForNextImage also returns null on cancellation, so cancellation
                            // is checked again here before bufFrame is used.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return "Acquisition cancelled.";
                            }

                            _view1NextExpectedFrame++;
                            error = buffer.WriteImage(channel, 0, bufFrame, bytesPerRow, _settings.View1Camera1FlipVertically, 0, 0);
                            if (error != null)
                            {
                                return "Error while writing image to buffer: " + error;
                            }
                            // Unlocking the copied frame frees its slot, which the no-overwrite
                            // ring mode needs before it can store later frames.
                            error = ReleaseOldestImage(_view1CameraHandle, View1CameraName);
                            if (error != null)
                            {
                                return error;
                            }
                        }

                        if (view2)
                        {
                            var error = WaitForNextImage(_view2CameraHandle, View2CameraName, _view2NextExpectedFrame, cancellationToken, out var bufFrame2);
                            if (error != null)
                            {
                                return error;
                            }
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return "Acquisition cancelled.";
                            }

                            _view2NextExpectedFrame++;
                            // The view index passed to WriteImage is 1 only when view 1 is also
                            // acquired, so a view-2-only run writes into view slot 0.
                            error = buffer.WriteImage(channel, view1 ? 1 : 0, bufFrame2, bytesPerRow, _settings.View2Camera1FlipVertically, 0, 0);
                            if (error != null)
                            {
                                return "Error while writing image to buffer: " + error;
                            }
                            error = ReleaseOldestImage(_view2CameraHandle, View2CameraName);
                            if (error != null)
                            {
                                return error;
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            StopCameraAcquisition(_view1CameraHandle, ref _view1Acquiring, View1CameraName);
            StopCameraAcquisition(_view2CameraHandle, ref _view2Acquiring, View2CameraName);
        }

        return null;
    }

    /// <summary>
    /// Polls the oldest locked frame until its FrameNr equals nextExpectedFrame. A frame with a
    /// different number is treated as not yet available, is not unlocked, and is polled again. Only
    /// the no-data error code is tolerated; any other error returns a message. Cancellation returns
    /// null, with bufFrame possibly zero.
    /// </summary>
    private string? WaitForNextImage(short cameraHandle, string cameraName, int nextExpectedFrame, CancellationToken cancellationToken, out nint bufFrame)
    {
        bufFrame = IntPtr.Zero;
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < CameraAcquisitionTimeoutMs)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            var frameAvailable = true;
            if (!pl_exp_get_oldest_frame_ex(cameraHandle, out bufFrame, out FRAME_INFO pFrameInfo))
            {
                if (pl_error_code() != NoDataAvailableErrorCode)
                {
                    return GetErrorMessage("Failed to ask for next image from " + cameraName + " camera.");
                }
                frameAvailable = false;
            }

            if (pFrameInfo.FrameNr != nextExpectedFrame)
            {
                frameAvailable = false;
            }

            if (frameAvailable)
            {
                return null;
            }

            Thread.Sleep(CameraAcquisitionPollIntervalMs);
        }


        // Reached only after 20 s without a matching frame and without cancellation.
        return "No image acquired from " + cameraName + " camera within the timeout.";
    }

    private string? ReleaseOldestImage(short cameraHandle, string cameraName)
    {
        if (!pl_exp_unlock_oldest_frame(cameraHandle))
        {
            return GetErrorMessage("Failed to release oldest image from " + cameraName + " camera.");
        }

        return null;
    }

    /// <summary>
    /// Always returns null and ignores both arguments.
    /// </summary>
    public string? GetJetrawIdentifier(IImmutableList<string> identifiers, ViewOptions? views = null)
    {
        return null;
    }

    /// <summary>
    /// Reads the most recent PVCam error code, so it must be called right after the failing call.
    /// If the code cannot be translated through the 255-character message buffer, only the number
    /// is reported.
    /// </summary>
    private static string GetErrorMessage(string error)
    {
        var errorCode = pl_error_code();
        var sb = new StringBuilder(255);
        if (!pl_error_message(errorCode, sb))
        {
            return $"{error} Unknown error code: {errorCode}.";
        }
        return $"{error} Error code: {errorCode} - {sb}.";
    }

}
