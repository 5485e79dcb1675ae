namespace Fenbetix.ViewModels;

/// <summary>
/// Shared text, so the message every armed write control shows does not
/// duplicate and drift.
/// </summary>
public static class ArmedWriteBlock
{
    /// <summary>Tooltip or disabled-reason text.</summary>
    public const string Message = "시동 중에는 바꿀 수 없습니다.";

    /// <summary>Inline notice in a form.</summary>
    public const string Notice = "시동 중에는 바꿀 수 없습니다. 시동을 끈 뒤 쓰세요.";
}
