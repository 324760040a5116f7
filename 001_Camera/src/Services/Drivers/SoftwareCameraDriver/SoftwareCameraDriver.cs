/*
 * Simulates a camera without hardware. It loads its image size and exposure from driver settings,
 * keeps connection and area-of-interest (AOI) state in fields, and on Acquire fills the caller's
 * image buffer with random pixel data. The expected order of calls is Initialize, Connect,
 * AcquireInitialize and then Acquire. Each Acquire that gets past its opening checks disarms the
 * driver when it ends, whether it completes, is cancelled or fails while writing. Ping and Update
 * only report whether Connect has been called since the last Disconnect, and the temperature
 * reading is always zero.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading;
using Camera.Services.Devices;
using ImageIO.Services.ImageProviders.ImageBuffer;
using MicroscopeCommon.Models;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Drivers;
using MicroscopeCommon.Services.SettingsManager;
using static Camera.Services.Devices.CameraDevice;

namespace Camera.Services.Drivers.SoftwareCameraDriver;

public class SoftwareCameraDriver : ICameraDriver
{
    private int aoiOffsetY;
    private int aoiOffsetX;
    private int aoiWidth;
    private int aoiHeight;

    private SoftwareCameraDriverSettings settings = null!;
    private bool acquisitionStarted;

    public bool IsConnected { get; private set; }
    public int AOIOffsetX => aoiOffsetX;
    public int AOIOffsetY => aoiOffsetY;
    public int AOIWidth => aoiWidth;
    public int AOIHeight => aoiHeight;
    public int SensorWidth => settings.SensorWidth;
    public int SensorHeight => settings.SensorHeight;

    public string? Initialize(string name, MicroscopeAppServices services)
    {
        // A non-null result is an error message, and the AOI and arming state are then left as
        // they were.
        var result = services.SettingsManager.LoadDriverSettings(name, out settings);
        if (result != null)
        {
            return $"Configuration file of software camera driver is not valid. {result}";
        }

        aoiOffsetX = 0;
        aoiOffsetY = 0;
        // The default AOI uses the configured Width and Height at offset zero, not the full sensor
        // size.
        aoiWidth = settings.Width;
        aoiHeight = settings.Height;
        acquisitionStarted = false;

        return null;
    }

    public string? Connect()
    {
        // The AOI is reset only when going from disconnected to connected, so a second Connect
        // keeps any AOI set in between.
        if (!IsConnected)
        {
            aoiOffsetX = 0;
            aoiOffsetY = 0;
            aoiWidth = settings.Width;
            aoiHeight = settings.Height;
        }
        IsConnected = true;

        return null;
    }

    public string? Disconnect()
    {
        IsConnected = false;

        return null;
    }

    public string? Ping()
    {
        if (IsConnected)
        {
            return null;
        }
        return "The camera device is not connected.";
    }

    public string? Update()
    {
        if (IsConnected)
        {
            return null;
        }
        return "The camera device is not connected.";
    }

    public string? ReadSensorTemperature(out double t)
    {
        t = 0;
        return null;
    }

    public string? SetAOI(int width, int height, int offsetX, int offsetY)
    {
        // The values are stored as given; Acquire later requires the width and height to match the
        // buffer's image size.
        aoiOffsetX = offsetX;
        aoiOffsetY = offsetY;
        aoiWidth = width;
        aoiHeight = height;

        return null;
    }

    public string? AcquireInitialize(bool camera1, bool camera2)
    {
        // Arming again after an acquisition that never ran (the device returned early after
        // arming) starts afresh.
        acquisitionStarted = true;

        return null;
    }

    public string? Acquire(int frames, IImmutableList<IImmutableList<int>> channelSequence, ImageBuffer buffer,
        bool view1, bool view2, IImmutableList<IImmutableList<int>> cameraSequence, CancellationToken cancellationToken)
    {
        // These checks run before the try block, so a failure here throws and leaves the driver
        // armed.
        if (!acquisitionStarted)
        {
            throw new("Acquisition has not been started. Start acquisition using AcquireStart before calling Acquire.");
        }

        if (aoiWidth != buffer.Metadata.ImageSize.Width || aoiHeight != buffer.Metadata.ImageSize.Height)
        {
            throw new("Camera crop settings does not correspond to the allocated memory.");
        }

        if (!view1 && !view2)
        {
            throw new ArgumentException("At least one view must be enabled.");
        }

        // With one view enabled, images always go to view index 0, whichever flag is set.
        int viewCount = view1 && view2 ? 2 : 1;

        // The random pool is 1000 bytes longer than one image, so any start offset from 0 to 999
        // still leaves a full image to copy. For example, a 4 x 3 AOI at 2 bytes per pixel copies
        // 24 bytes out of a 1024-byte pool.
        int channelSizeInBytes = aoiWidth * aoiHeight * BytesPerPixel;
        byte[] randomBytes = new byte[channelSizeInBytes + 1000];
        var random = new Random();
        random.NextBytes(randomBytes);
        IntPtr sourcePtr = Marshal.AllocHGlobal(channelSizeInBytes);
        try
        {
            // Writes happen in the order cycle, frame, channel, view. For example, 2 cycles of
            // channels [0, 1] with 3 frames and both views give 2*3*2*2 = 24 writes and 12
            // exposure sleeps.
            foreach (var cycleSequence in channelSequence)
            {
                for (int i = 0; i < frames; ++i)
                {
                    foreach (int channel in cycleSequence)
                    {
                        for (int v = 0; v < viewCount; v++)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return "Acquisition cancelled.";
                            }

                            // A fresh offset for each image makes successive frames differ while
                            // the random data is generated only once.
                            int randomOffset = random.Next(0, 1000);
                            Marshal.Copy(randomBytes, randomOffset, sourcePtr, channelSizeInBytes);

                            var error = buffer.WriteImage(channel, v, sourcePtr, aoiWidth * BytesPerPixel, false);

                            if (error != null)
                            {
                                return $"Error while writing image to buffer: {error}";
                            }
                        }

                        if (cancellationToken.IsCancellationRequested)
                        {
                            return "Acquisition cancelled.";
                        }
                        // The exposure is slept in milliseconds, once per channel, after all of
                        // that channel's views are written.
                        Thread.Sleep(settings.Exposure);
                    }
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(sourcePtr);
            // Because the flag is cleared here, every Acquire, including a cancelled or failed
            // one, needs a new AcquireInitialize before the next call.
            acquisitionStarted = false;
        }
        return null;
    }

    public string? GetJetrawIdentifier(IImmutableList<string> identifiers, ViewOptions? views = null)
    {
        return null;
    }
}
