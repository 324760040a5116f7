/*
 * Presents the ObjectiveBlockComponent to the UI as display strings and commands. Update is meant
 * to be called repeatedly: it refreshes the immersion medium list box every time, and copies the
 * component's values again only when its ModifiedVersion differs from the one last seen.
 * SetMediumCommand passes the list box selection to the component and shows any error it returns,
 * while ExchangeBlockCommand hands off to the block exchange service. Each immersion medium list
 * entry is wrapped in a settings view model that also receives the component's available views.
 */
using System.Collections.Immutable;
using MicroscopeCommon.Models;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.UserSettings.ListBox;
using ObjectiveBlock.Models.Settings;
using ObjectiveBlock.Services.BlockExchangeService;
using SoftwareCommon.UI.Core;

namespace ObjectiveBlock.UI;

public class ObjectiveBlockViewModel : BaseViewModel
{
    /// <summary>
    /// Built once, with an empty converter list, and shared by every instance.
    /// </summary>
    private static readonly UserSettingsConversionManager ImmersionMediumSettingsConversionManager =
        new(ImmutableList.Create<IUserSettingsConverter>());
    
    private readonly MicroscopeCommon.Services.MicroscopeAppServices _services;
    private readonly ObjectiveBlockComponent _objectiveBlock;
    private readonly IBlockExchangeService _blockExchangeService;
    private string _illuminationMagnification;
    private string _detectionMagnification;
    private string _detectionNumericalAperture;
    private string _activeCurrentImmersionMedium;
    private string _pendingCurrentImmersionMedium;
    private string _refractiveIndex;
    /// <summary>
    /// Starts at -1 so the first Update copies the component's values, as long as ModifiedVersion
    /// is not -1 at that moment.
    /// </summary>
    private int _objectiveBlockVersion = -1;

    public ObjectiveBlockViewModel(ObjectiveBlockComponent objectiveBlock, IBlockExchangeService blockExchangeService, MicroscopeCommon.Services.MicroscopeAppServices services)
    {
        _services = services;
        _objectiveBlock = objectiveBlock;
        _blockExchangeService = blockExchangeService;
        ImmersionMediumSettingsListBox =
            new UserSettingsListBoxViewModel<
                ImmersionMediumUserSettings, ImmersionMediumSettingsViewModel>(objectiveBlock.ImmersionMediumSettings,
                services, ImmersionMediumSettingsConversionManager, CreateImmersionMediumSettingsViewModel);
        SetMediumCommand = new ViewModelCommand(SetMedium);
        ExchangeBlockCommand = new ViewModelCommand(ExchangeBlock);
    }

    public UserSettingsListBoxViewModel<ImmersionMediumUserSettings, ImmersionMediumSettingsViewModel> ImmersionMediumSettingsListBox { get; }

    public string ObjectiveBlock => _objectiveBlock.ObjectiveBlock;
    
    public string Objective => _objectiveBlock.Objective;
    
    public bool IsMultiImmersion => _objectiveBlock.IsMultiImmersion;
    
    public string IlluminationMagnification
    {
        get => _illuminationMagnification;
        private set
        {
            // Returns early when the string is unchanged, so SetProperty is not called; the
            // setters below do the same.
            if (_illuminationMagnification == value) return;
            SetProperty(ref _illuminationMagnification, value);
        }
    }

    public string DetectionMagnification
    {
        get => _detectionMagnification;
        private set
        {
            if (_detectionMagnification == value) return;
            SetProperty(ref _detectionMagnification, value);
        }
    }
    
    public string DetectionNumericalAperture
    {
        get => _detectionNumericalAperture;
        private set
        {
            if (_detectionNumericalAperture == value) return;
            SetProperty(ref _detectionNumericalAperture, value);
        }
    }
    
    public string ActiveCurrentImmersionMedium
    {
        get => _activeCurrentImmersionMedium;
        private set
        {
            if (_activeCurrentImmersionMedium == value) return;
            SetProperty(ref _activeCurrentImmersionMedium, value);
        }
    }
    
    public string PendingCurrentImmersionMedium
    {
        get => _pendingCurrentImmersionMedium;
        private set
        {
            if (_pendingCurrentImmersionMedium == value) return;
            SetProperty(ref _pendingCurrentImmersionMedium, value);
        }
    }

    public string RefractiveIndex
    {
        get => _refractiveIndex;
        set
        {
            if (_refractiveIndex == value) return;
            SetProperty(ref _refractiveIndex, value);
        }
    }

    /// <summary>
    /// Label text for the component's view options, produced by ViewOptionsExtensions.
    /// </summary>
    public string AvailableViews => ViewOptionsExtensions.ViewOptionsToLabel(_objectiveBlock.AvailableViews);

    public ViewModelCommand SetMediumCommand { get; }
    
    public ViewModelCommand ExchangeBlockCommand { get; }

    /// <summary>
    /// Selects the first medium in the list, or null when the list is empty.
    /// </summary>
    public void SelectStartupSettings()
    {
        ImmersionMediumSettingsListBox.SelectedItem = ImmersionMediumSettingsListBox.Items.FirstOrDefault();
    }

    public void Update()
    {
        // The list box is refreshed on every call, whatever the version check finds.
        ImmersionMediumSettingsListBox.Update();
        if (_objectiveBlock.ModifiedVersion != _objectiveBlockVersion)
        {
            _objectiveBlockVersion = _objectiveBlock.ModifiedVersion;
            // Unset values stay null. Otherwise "0.#X" keeps at most one decimal, using the
            // current culture's separator: for example 10 gives "10X" and 12.5 gives "12.5X".
            IlluminationMagnification = _objectiveBlock.IlluminationMagnification?.ToString("0.#X");
            DetectionMagnification = _objectiveBlock.DetectionMagnification?.ToString("0.#X");
            // "0.##" keeps up to two decimals, so 0.8 gives "0.8".
            DetectionNumericalAperture = _objectiveBlock.DetectionNumericalAperture?.ToString("0.##");
            ActiveCurrentImmersionMedium = _objectiveBlock.ActiveCurrentImmersionMedium;
            PendingCurrentImmersionMedium = _objectiveBlock.PendingCurrentImmersionMedium;
            // "0.###" keeps up to three decimals, so 1.4567 becomes "1.457".
            RefractiveIndex = _objectiveBlock.RefractiveIndex?.ToString("0.###");
        }
    }

    private void SetMedium()
    {
        // When no item is selected, nothing is sent to the component.
        var immersionMedium = ImmersionMediumSettingsListBox.SelectedItem?.Name;
        if (immersionMedium != null)
        {
            var error = _objectiveBlock.SetCurrentImmersionMedium(immersionMedium);
            if (error != null)
            {
                _services.PromptService.ShowError(error);
            }
        }
    }

    private void ExchangeBlock()
    {
        _blockExchangeService.ExchangeBlock();
    }

    /// <summary>
    /// Factory the list box uses to wrap each ImmersionMediumUserSettings entry, passing in the
    /// component's available views.
    /// </summary>
    private ImmersionMediumSettingsViewModel CreateImmersionMediumSettingsViewModel(ImmersionMediumUserSettings model) => 
        new ImmersionMediumSettingsViewModel(model, _services, _objectiveBlock.AvailableViews);
}
