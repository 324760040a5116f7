/*
 * Groups an illumination flag, X and Z translation and rotation, optional X rotation bounds and
 * four scanner offsets.
 */
namespace AcquisitionController.Services.Devices.Utilities;

internal record IlluminationParameters(
	bool IsIllum1,
	double TranslationX,
	double RotationX,
	double? MinRotationX,
	double? MaxRotationX,
	double TranslationZ,
	double RotationZ,
	double Scanner1Offset,
	double Scanner2Offset,
	double Scanner3Offset,
	double Scanner4Offset);
