/*
 * Ten tabs valued zero to nine in order, with Overview as the default.
 */
namespace Fenbetix.ViewModels;

public enum MainTab
{
    Overview,
    Navigation,
    Telemetry,
    Parameters,
    Setup,
    Calibration,
    Outputs,
    Tuning,
    Tools,
    Sitl
}
