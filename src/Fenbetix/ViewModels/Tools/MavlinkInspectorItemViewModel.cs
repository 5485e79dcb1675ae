/*
 * Display row for one MAVLink message type whose observable fields are overwritten in place from a
 * MessageItemSnapshot, so a bound list keeps the same row object and only sees the changed values.
 * Update takes the current time from the caller so every row in one refresh measures its age
 * against the same instant.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Mavlink;

namespace Fenbetix.ViewModels.Tools;

/// <summary>MAVLink 검사기의 메시지 한 줄. 같은 줄을 두고 1초마다 <see cref="Update"/>로 값만 바꾼다.</summary>
public sealed partial class MavlinkInspectorItemViewModel : ObservableObject
{
    [ObservableProperty] private uint _messageId;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private long _count;
    [ObservableProperty] private string _frequencyText = string.Empty;
    [ObservableProperty] private string _expectedText = string.Empty;
    [ObservableProperty] private bool _isFrequencyWarning;
    [ObservableProperty] private string _lastSeenText = string.Empty;
    [ObservableProperty] private string _sourceText = string.Empty;
    [ObservableProperty] private int _lastPayloadLength;
    [ObservableProperty] private string _lastPayloadHex = string.Empty;

    public void Update(MessageItemSnapshot item, DateTimeOffset now)
    {
        MessageId = item.MessageId;
        Name = item.Name;
        Count = item.Count;
        FrequencyText = $"{item.FrequencyHz:F1} Hz";
        // A null ExpectedHz means no expected rate is known for this message, shown as a dash.
        ExpectedText = item.ExpectedHz is { } expected ? $"{expected:F0} Hz" : "—";
        IsFrequencyWarning = item.IsFrequencyWarning;
        // Clamped at zero so a snapshot stamped slightly after now shows "0.0초 전" instead of a
        // negative age.
        double ago = Math.Max(0, (now - item.LastReceivedAt).TotalSeconds);
        // Below 60 s the age shows tenths of seconds; from 60 s it switches to whole minutes, e.g.
        // 130 s gives 2.17 and prints "2분 전".
        LastSeenText = ago < 60 ? $"{ago:F1}초 전" : $"{ago / 60:F0}분 전";
        SourceText = $"{item.LastSystemId}/{item.LastComponentId}";
        LastPayloadLength = item.LastPayloadLength;
        LastPayloadHex = item.LastPayloadHex;
    }
}
