/*
 * Holds one analog output step: a duration, a start voltage and a VoltageDerivative that defaults
 * to zero.
 */
namespace AcquisitionController.Services.Devices.Models;

public record AcquisitionAOCommand(int Duration, double StartVoltage, double VoltageDerivative = 0);
