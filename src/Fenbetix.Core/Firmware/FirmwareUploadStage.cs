namespace Fenbetix.Core.Firmware;

/// <summary>
/// The steps of a firmware upload, in the order they run.
/// </summary>
public enum FirmwareUploadStage
{
	/// <summary>
	/// Values start at 1, so a default-initialised stage names no step.
	/// </summary>
	EnterBootloader = 1,
	UploadImage = 2,
	WriteFlash = 3,
	StartApplication = 4,
	FlashBlob = 5,
	ParameterMetadata = 6,
	Done = 7,
}
