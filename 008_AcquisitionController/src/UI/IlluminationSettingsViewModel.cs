using AcquisitionController.Models.Settings;
using System.Collections.Immutable;
using SoftwareCommon.Extensions;
using SoftwareCommon.Services;
using SoftwareCommon.Services.ViewModels;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;

namespace AcquisitionController.UI
{
	/// <summary>
	///   Presents an illumination settings.
	/// </summary>
	public class IlluminationSettingsViewModel : UserSettingsItemViewModel<IlluminationUserSettings>
	{
		/// <summary>
		///   Creates a new instance of <see cref="IlluminationSettingsViewModel" />.
		/// </summary>
		/// <param name="model">Illumination settings to present and to edit in edition mode.</param>
		/// <param name="services">Application services provider.</param>
		/// <param name="illuminationNames">Illumination names available for editing.</param>
		/// <param name="illuminationLabels">Illumination labels by name.</param>
		public IlluminationSettingsViewModel(IlluminationUserSettings model, AppServices services,
			IImmutableList<string> illuminationNames, IImmutableDictionary<string, string> illuminationLabels) :
			base(model, services)
		{
			var illuminationIntensities = ImmutableArray.CreateBuilder<IlluminationIntensityViewModel>();
			foreach (var name in illuminationNames)
			{
				// Every name in illuminationNames must have a label, or the dictionary indexer
				// throws and construction fails.
				var illuminationIntensity = new IlluminationIntensityViewModel(name, illuminationLabels[name]);
				// Registered with the property name so that an invalid child editor is reported
				// against IlluminationIntensities, using its label.
				RegisterChildEditor(illuminationIntensity, nameof(IlluminationIntensities), $"Invalid illumination: '{illuminationIntensity.Label}'.");
				illuminationIntensities.Add(illuminationIntensity);
			}

			IlluminationIntensities = illuminationIntensities.ToImmutable();
		}

		/// <summary>
		///   Gets intensities for all illuminations shown in the UI.
		/// </summary>
		public IImmutableList<IlluminationIntensityViewModel> IlluminationIntensities { get; }

		/// <summary>
		///   Saves edition values to the <see cref="UserSettingsItemViewModel{TSettings}.Model" />.
		/// </summary>
		protected override void SaveToModel()
		{
			var intensities = ImmutableDictionary.CreateBuilder<string, double>();
			foreach (var illuminationIntensity in IlluminationIntensities)
			{
				// The edit text must parse here, since the null-forgiving operator and parse
				// failure are not handled; a duplicate name would overwrite the earlier entry.
				intensities[illuminationIntensity.Name] = Number.ParseDoubleArithmetic(illuminationIntensity.IntensityEdit!);
			}

			// The whole dictionary is replaced, so intensities stored for names not shown in the
			// UI are dropped on save.
			Model.IlluminIntensities = intensities.ToImmutable();

			base.SaveToModel();
		}

		/// <summary>
		///   Loads the <see cref="UserSettingsItemViewModel{TSettings}.Model" /> to edition values.
		/// </summary>
		protected override void LoadModelToEdition()
		{
			foreach (var illuminationIntensity in IlluminationIntensities)
			{
				if (Model.IlluminIntensities.TryGetValue(illuminationIntensity.Name, out var intensity))
				{
					// The "0.#" format keeps at most one decimal, so 12.37 loads as "12.4" and
					// saving without edits rounds the stored value.
					illuminationIntensity.IntensityEdit = $"{intensity:0.#}";
				}
				else
				{
					// Illuminations without a stored intensity are shown as zero.
					illuminationIntensity.IntensityEdit = "0";
				}
			}

			base.LoadModelToEdition();
		}
	}
}
