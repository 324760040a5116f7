/*
 * Builds the view model for the base offsets window. It creates one row view model per
 * illumination settings item of the device, in the order GetItems returns them, and gives each row
 * the device, the settings name and the branch. Every row is registered as a child editor under
 * the IlluminationBaseOffsets property with an error message. The rows are exposed as an immutable
 * list.
 */
using IlluminationModule.Models;
using IlluminationModule.Models.Settings;
using IlluminationModule.Services.Devices;
using SoftwareCommon.UI.Core;
using System.Collections.Immutable;

namespace IlluminationModule.UI.BaseOffsetsWindow
{
    public class BaseOffsetsViewModel : BaseEditionViewModel<IlluminationModuleDevice>
    {
        public BaseOffsetsViewModel(IlluminationModuleComponent illuminationModuleComponent) : base(illuminationModuleComponent.Device)
        {
            // For example, label "Left" and device name "IM1" give "Left (IM1)".
            IlluminationModuleName = $"{illuminationModuleComponent.Label} ({illuminationModuleComponent.Device.Name})";

            ImmutableArray<IlluminationBaseOffsetsViewModel>.Builder builder = ImmutableArray.CreateBuilder<IlluminationBaseOffsetsViewModel>();
            foreach (IlluminationUserSettings illuminationSettings in illuminationModuleComponent.Device.IlluminationSettings.GetItems())
            {
                IlluminationBaseOffsetsViewModel illuminationBaseOffsetsViewModel = new IlluminationBaseOffsetsViewModel(illuminationModuleComponent.Device, illuminationSettings.Name, illuminationSettings.Branch);
                RegisterChildEditor(illuminationBaseOffsetsViewModel, nameof(IlluminationBaseOffsets), "Invalid illumination base offsets.");
                builder.Add(illuminationBaseOffsetsViewModel);
            }
            IlluminationBaseOffsets = builder.ToImmutable();
        }

        public string IlluminationModuleName { get; }

        public IImmutableList<IlluminationBaseOffsetsViewModel> IlluminationBaseOffsets { get; }
    }
}
