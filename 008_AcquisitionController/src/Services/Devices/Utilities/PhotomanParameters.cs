/*
 * Groups four scanner offsets into one internal record.
 */
namespace AcquisitionController.Services.Devices.Utilities;

internal record PhotomanParameters(
	double Scanner1Offset,
	double Scanner2Offset,
	double Scanner3Offset,
	double Scanner4Offset);
