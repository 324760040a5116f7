/*
 * Per-user storage settings: output folder, image format, compression method, and switches for
 * project, autosave and pyramid saving. The constructor supplies a default for every required
 * property. Format and compression go to JSON by enum name. Clone copies each property and the
 * modified version while holding the object lock.
 */
using ImageIO.Models;
using SoftwareCommon.Models.Settings.UserSettings;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Camera.Models.Settings;

public class StorageUserSettings : UserSettingsItem
{
    #region Public Constructors

    /// <summary>
    /// Lets new StorageUserSettings(name) satisfy the required members; SavePyramid is not set here
    /// and keeps the true from its field initializer.
    /// </summary>
    [SetsRequiredMembers]
    public StorageUserSettings(string name) : base(name)
    {
        Path = @"C:\Temp";
        Format = ImageFormat.Png;
        Compression = CompressionMethod.Lzw;
        Project = false;
        Autosave = false;
    }

    #endregion Public Constructors

    #region Public Properties

    public required string Path
    {
        get => GetProperty(ref _path);
        set => SetProperty(ref _path, value);
    }

    /// <summary>
    /// Serialized as the enum member name rather than its numeric value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ImageFormat Format
    {
        get => GetProperty(ref _format);
        set => SetProperty(ref _format, value);
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required CompressionMethod Compression
    {
        get => GetProperty(ref _compression);
        set => SetProperty(ref _compression, value);
    }

    /// <summary>
    /// Optional, unlike most neighbouring properties; the false here matches the constructor
    /// default.
    /// </summary>
    [DefaultValue(false)]
    public bool Project
    {
        get => GetProperty(ref _project);
        set => SetProperty(ref _project, value);
    }

    public required bool Autosave
    {
        get => GetProperty(ref _autosave);
        set => SetProperty(ref _autosave, value);
    }

    [DefaultValue(true)]
    public bool SavePyramid
    {
        get => GetProperty(ref _savePyramid);
        set => SetProperty(ref _savePyramid, value);
    }

    #endregion Public Properties

    #region Public Methods

    public override object Clone()
    {
        lock (ObjectLock)
        {
            // Initializer values replace the constructor defaults, so the copy mirrors this
            // instance, including ModifiedVersion.
            return new StorageUserSettings(Name)
            {
                Path = Path,
                Format = Format,
                Compression = Compression,
                Project = Project,
                Autosave = Autosave,
                SavePyramid = SavePyramid,
                ModifiedVersion = ModifiedVersion
            };
        }
    }

    #endregion Public Methods

    #region Private Fields

    private string _path;
    private ImageFormat _format;
    private CompressionMethod _compression;
    private bool _project;
    private bool _autosave;
    /// <summary>
    /// Set here rather than in the constructor, giving the true default that the attribute on
    /// SavePyramid declares.
    /// </summary>
    private bool _savePyramid = true;

    #endregion Private Fields
}
