/*
 * Places in the UI where a component can show a panel, mostly tabs with left and right variants.
 */
namespace MicroscopeCommon.UI.ComponentUIBundle;

public enum PanelLocation
{
  IlluminationModuleTabLeft,

  IlluminationModuleTabRight,

  PhotomanipulationTab,

  IlluminationFilterWheelTab,

  EmissionFilterWheelTabLeft,

  EmissionFilterWheelTabRight,

  AcquisitionControllerTab,

  StageXYZTab,

  ObjectiveBlockTab,

  TimeLapseControllerSection
}
