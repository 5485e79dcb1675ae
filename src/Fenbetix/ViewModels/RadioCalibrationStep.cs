/*
 * Four steps with rising values; Idle is zero, so an unset value reads as Idle.
 */
namespace Fenbetix.ViewModels;

public enum RadioCalibrationStep
{
    Idle,
    StepCenter,
    StepMove,
    StepResult
}
