/*
 * Decides whether a firmware upload may start by checking conditions in a fixed order, returning
 * false with the first failing condition's message in reason, or true with reason set to null.
 * Because the order is fixed, a caller sees only one message at a time.
 */
namespace Fenbetix.Core.Firmware;

public static class FirmwareUploadPreconditions
{
    public static bool CanStart(
        bool canUseSerial,
        bool isUploading,
        bool isConnected,
        bool isArmed,
        bool hasBundle,
        bool hasPort,
        bool isDisarmedConfirmed,
        bool isPropsRemovedConfirmed,
        out string? reason)
    {
        if (!canUseSerial)
        {
            reason = "이 기기에서는 직렬 포트를 쓸 수 없습니다.";
            return false;
        }
        if (isUploading)
        {
            reason = "펌웨어 업로드가 진행 중입니다.";
            return false;
        }
        // The armed check applies only while connected, so a disconnected board never fails here
        // whatever isArmed says.
        if (isConnected && isArmed)
        {
            reason = "FC가 시동(ARM) 상태입니다. 먼저 시동을 끄세요.";
            return false;
        }
        if (!hasBundle)
        {
            reason = "펌웨어 build 폴더를 먼저 선택하세요.";
            return false;
        }
        if (!hasPort)
        {
            reason = "대상 직렬 포트가 없습니다.";
            return false;
        }
        if (!isDisarmedConfirmed || !isPropsRemovedConfirmed)
        {
            reason = "시동 꺼짐 상태와 프롭 제거를 모두 확인해야 합니다.";
            return false;
        }
        reason = null;
        return true;
    }
}
