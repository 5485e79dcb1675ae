/*
 * Describes a firmware upload to its callers: a progress record per stage, an exception that pairs
 * a failure with its stage and recovery text, the adjustable waits between steps, and the advice
 * shown when an upload is cut short. The advice texts are Korean user messages, and only
 * AfterInterruption exposes them outside the assembly, choosing one by the furthest stage reached.
 */
namespace Fenbetix.Core.Firmware;

/// <summary>
/// Fraction is optional and stays null when a step is reported with text alone.
/// </summary>
public sealed record FirmwareUploadProgress(FirmwareUploadStage Stage, string Message, double? Fraction = null)
{
	/// <summary>Only the wait for the bootloader can be cancelled.</summary>
	public bool CanCancel => Stage == FirmwareUploadStage.EnterBootloader;
}

public sealed class FirmwareUploadException : Exception
{
	/// <summary>
	/// The message becomes the exception's Message, while the recovery text is kept apart so what
	/// to do next can be shown separately from what went wrong.
	/// </summary>
	public FirmwareUploadException(FirmwareUploadStage stage, string message, string recovery)
		: base(message)
	{
		Stage = stage;
		Recovery = recovery;
	}

	public FirmwareUploadStage Stage { get; }
	public string Recovery { get; }
}

/// <summary>The waits between steps.</summary>
public sealed record FirmwareUploadTimings
{
	/// <summary>
	/// Every property is init-only, so individual waits can be overridden with an initializer or a
	/// with-expression while the rest keep their defaults.
	/// </summary>
	public TimeSpan ExitSettle { get; init; } = TimeSpan.FromMilliseconds(300);

	public TimeSpan BootloaderWait { get; init; } = TimeSpan.FromSeconds(15);

	/// <summary>
	/// At the defaults, a 15 s BootloaderWait spans 60 intervals of 250 ms.
	/// </summary>
	public TimeSpan PokeEvery { get; init; } = TimeSpan.FromMilliseconds(250);
	public TimeSpan BeforeImage { get; init; } = TimeSpan.FromMilliseconds(100);
	public TimeSpan ImageAck { get; init; } = TimeSpan.FromSeconds(15);
	public TimeSpan FlashPrompt { get; init; } = TimeSpan.FromSeconds(5);
	public TimeSpan FlashWrite { get; init; } = TimeSpan.FromSeconds(20);
	public TimeSpan AppBanner { get; init; } = TimeSpan.FromSeconds(10);
	public TimeSpan AfterBanner { get; init; } = TimeSpan.FromMilliseconds(300);
	public TimeSpan Ready { get; init; } = TimeSpan.FromSeconds(20);
	public TimeSpan ChunkGap { get; init; } = TimeSpan.FromMilliseconds(20);
	public TimeSpan TransferResult { get; init; } = TimeSpan.FromSeconds(10);
	public TimeSpan AfterBlob { get; init; } = TimeSpan.FromMilliseconds(1500);
}

/// <summary>What the wizard tells a user whose upload was interrupted, by the stage it had
/// reached.</summary>
public static class FirmwareUploadRecovery
{
	internal const string BootloaderNoResponse =
		"FC가 시동(ARM) 상태이거나 다른 프로그램이 포트를 쓰고 있을 수 있습니다. 시동을 끄고 포트를 비운 뒤 다시 하세요. FC는 그대로 돌고 있습니다.";

	internal const string BootloaderPromptNoResponse =
		"부트로더가 Awaiting으로 답하지 않았습니다. 자동 부팅(8초)으로 이미 이전 펌웨어가 시작됐거나 부트로더가 멈췄을 수 있습니다. FC 전원을 껐다 켜고 다시 연결한 뒤 다시 하세요. 플래시는 바뀌지 않았습니다.";

	internal const string BootloaderAutoBoot =
		"부트로더에 들어갔다면 8초 뒤 플래시의 이전 펌웨어로 스스로 부팅합니다. 아무것도 바뀌지 않았습니다.";

	internal const string ImageStalled =
		"부트로더가 이미지 바이트를 기다리며 멈췄을 수 있습니다. FC 전원을 껐다 켠 뒤 처음부터 하세요. 플래시의 이전 펌웨어는 그대로입니다.";

	internal const string AtPromptFlashIntact =
		"부트로더 프롬프트에 있고 플래시의 이전 펌웨어는 그대로입니다. 다시 하세요.";

	/// <summary>
	/// Of the texts AfterInterruption returns, only this one, for WriteFlash, warns that flash may
	/// hold a partly written image.
	/// </summary>
	internal const string FlashMayBePartial =
		"플래시에 이전 또는 일부만 쓴 이미지가 있을 수 있습니다. FC를 리셋하기 전에 다시 하세요.";

	internal const string NewImageInFlash =
		"새 이미지는 플래시에 있습니다. FC 전원을 껐다 켠 뒤 처음부터 다시 하세요.";

	internal const string BlobMismatch =
		"새 이미지와 이전 블롭이 섞여 SAFE MODE일 수 있습니다. 세 파일이 같은 빌드인지 확인하고 다시 하세요.";

	internal const string MetaRejected =
		"펌웨어는 돌지만 파라미터 프로토콜을 거부합니다. 세 파일이 같은 빌드인지 확인하고 다시 하세요.";

	internal const string MetaIncomplete =
		"새 펌웨어는 돌지만 파라미터 메타가 다 들어가지 않았을 수 있습니다. 다시 연결해 처음부터 다시 하세요.";

	/// <summary>
	/// A null stage means the port was never opened, and any stage without its own arm gets the
	/// finished-upload message.
	/// </summary>
	public static string AfterInterruption(FirmwareUploadStage? reached) => reached switch
	{
		FirmwareUploadStage.EnterBootloader => BootloaderAutoBoot,
		FirmwareUploadStage.UploadImage => ImageStalled,
		FirmwareUploadStage.WriteFlash => FlashMayBePartial,
		FirmwareUploadStage.StartApplication => NewImageInFlash,
		FirmwareUploadStage.FlashBlob => BlobMismatch,
		FirmwareUploadStage.ParameterMetadata => MetaIncomplete,
		null => "포트를 열기 전에 멈췄습니다. FC에는 아무것도 보내지 않았습니다.",
		_ => "업로드는 끝났습니다. 다시 연결해 판을 확인하세요.",
	};
}
