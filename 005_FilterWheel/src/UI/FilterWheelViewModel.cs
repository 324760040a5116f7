using FilterWheel.Models;
using FilterWheel.Services.Devices;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.SettingsConverter;
using MicroscopeCommon.UI.Core;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;

namespace FilterWheel.UI
{
    /// <summary>
    /// View model of the filter wheel panel: the filter list, the Move command and the current
    /// filter and slot.
    /// </summary>
    public class FilterWheelViewModel : DeviceViewModel
    {
        /// <summary>
        /// Filter lists only need the generic list converter.
        /// </summary>
        private static readonly UserSettingsConversionManager FilterSettingsConversionManager = new([
            new UserSettingsListConverterV2_2_0_0()
        ]);

        private readonly FilterWheelDevice _filterWheelDevice;

        private string? _currentFilter;
        private int? _currentPosition;

        public FilterWheelViewModel(FilterWheelDevice filterWheelDevice, MicroscopeAppServices services) : base(filterWheelDevice, services)
        {
            _filterWheelDevice = filterWheelDevice;

            FilterSettingsListBox = new(filterWheelDevice.FilterSettings, services, FilterSettingsConversionManager);

            MoveCommand = new ViewModelCommand(Move);
        }

        public UserSettingsListBoxViewModel<FilterUserSettings, FilterSettingsViewModel> FilterSettingsListBox { get; }

        public ViewModelCommand MoveCommand { get; }

        public string? CurrentFilter
        {
            get => _currentFilter;
            private set
            {
                if (_currentFilter == value) return;
                SetProperty(ref _currentFilter, value);
            }
        }

        public int? CurrentPosition
        {
            get => _currentPosition;
            private set
            {
                if (_currentPosition == value) return;
                SetProperty(ref _currentPosition, value);
            }
        }

        /// <inheritdoc />
        public override void Update()
        {
            base.Update();
            CurrentFilter = _filterWheelDevice.CurrentFilter;
            CurrentPosition = _filterWheelDevice.CurrentPosition;
            FilterSettingsListBox.Update();
        }

        /// <inheritdoc />
        public override void SelectStartupSettings()
        {
            // Selects the filter the wheel moved to on connect; with none the selection is left as
            // is.
            if (_filterWheelDevice.CurrentFilter != null)
            {
                FilterSettingsListBox.SelectedItem = FilterSettingsListBox.Items.GetItem(_filterWheelDevice.CurrentFilter);
            }
        }

        /// <summary>
        /// Starts the move to the selected filter. Only a refusal at the start is shown; the move
        /// itself reports through the device task state.
        /// </summary>
        private void Move()
        {
            if (FilterSettingsListBox.SelectedItem is null) return;

            var result = _filterWheelDevice.BeginMove(FilterSettingsListBox.SelectedItem.Name);
            if (result.Error != null)
            {
                Services.PromptService.ShowError("Move: " + result.Error);
            }
        }
    }
}
