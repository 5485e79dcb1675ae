using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Fenbetix.ViewModels.Tuning;

/// <summary>
/// 튜닝 항목 카드의 한 장(롤/피치/요 각속도·각도·고도·필터). 제목과 편집칸 묶음, 그리고 쓰기 버튼
/// 상태를 가진다.
/// </summary>
public sealed partial class TuningCardViewModel : ObservableObject
{
    private readonly MainViewModel _owner;
    private readonly Action? _onParameterWritten;

    public TuningCardViewModel(
        MainViewModel owner,
        string title,
        IReadOnlyList<TuningItemViewModel> items,
        Action? onParameterWritten = null)
    {
        _owner = owner;
        Title = title;
        Items = items;
        _onParameterWritten = onParameterWritten;
    }

    /// <summary>
    /// 한 번에 쓰기 조건 — 카드가 쓰는 중이 아니고, 링크가 서 있고, 다른 명령이 돌고 있지 않고,
    /// 시동 중이 아닐 때.
    /// </summary>
    private bool CanWriteAll() => !IsBusy && _owner.IsConnected && !_owner.IsBusy && !_owner.IsArmed;

    /// <summary>
    /// 링크/접속·비행 상태가 바뀌었을 때 쓰기 버튼 판정을 다시 묻는다 — 편집 칸 값은 건드리지 않는다.
    /// </summary>
    public void RefreshWriteState()
    {
        WriteAllCommand.NotifyCanExecuteChanged();
        // Items re-check their own write buttons as well, so one call covers the card and every
        // field in it.
        foreach (var item in Items)
        {
            item.RefreshWriteState();
        }
    }

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Re-querying here greys out Write All while a write runs, so a second click cannot start an
    /// overlapping batch.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        WriteAllCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _hasError;

    public string Title { get; }
    public IReadOnlyList<TuningItemViewModel> Items { get; }

    /// <summary>
    /// 모든 칸을 FC 값으로 다시 채운다.
    /// </summary>
    public void ReloadFromOwner()
    {
        StatusMessage = null;
        HasError = false;
        foreach (var item in Items)
        {
            item.ReloadFromOwner();
        }
    }

    /// <summary>
    /// 편집을 보존하며 다시 읽는다. FC 값이 바뀌어 편집을 버린 칸이 있으면 그 이름을 카드 소식에 남긴다.
    /// </summary>
    public void ReloadPreservingEdits()
    {
        var preserved = new List<string>();
        foreach (var item in Items)
        {
            // True means the FC value changed and this field's edit was dropped; those names are
            // listed in the status.
            if (item.ReloadFromOwner(preserveEdits: true))
            {
                preserved.Add(item.Name);
            }
        }
        StatusMessage = preserved.Count > 0
            ? "FC 값이 바뀌어 편집을 버렸습니다: " + string.Join(", ", preserved)
            : null;
        HasError = false;
    }

    [RelayCommand(CanExecute = nameof(CanWriteAll))]
    public async Task WriteAllAsync()
    {
        // 1) 고친 칸을 모은다 — 하나라도 숫자가 아니면 단 1개도 쓰지 않고 멈춘다.
        var writes = new List<(string Name, double Value)>();
        // Every field is parsed, modified or not, so one unparseable field blocks the whole batch
        // before anything is sent.
        foreach (var item in Items)
        {
            if (!item.TryParseEdit(out var value))
            {
                StatusMessage = "'" + item.Name + "'에 올바른 숫자를 입력하세요.";
                HasError = true;
                return;
            }
            if (item.IsModified)
            {
                writes.Add((item.Name, value));
            }
        }

        // Nothing modified is a notice, not an error.
        if (writes.Count == 0)
        {
            StatusMessage = "고친 값이 없습니다.";
            HasError = false;
            return;
        }

        // 2) 시동 중이면 쓰지 않는다.
        if (_owner.IsArmedNow)
        {
            StatusMessage = "시동 중에는 바꿀 수 없습니다.";
            HasError = true;
            return;
        }

        // 3) 행별 쓰기.
        IsBusy = true;
        StatusMessage = null;
        HasError = false;
        try
        {
            var failure = await WriteUntilArmedAsync(writes);

            // 쓴 직후 다시 읽어 온다.
            ReloadPreservingEdits();

            // The status is set after the reload because ReloadPreservingEdits overwrites
            // StatusMessage.
            if (failure is not null)
            {
                StatusMessage = failure;
                HasError = true;
            }
            else
            {
                StatusMessage =
                    $"{writes.Count}개 파라미터 모두 반영됨 ({(_owner.IsFlashSaveNeeded ? "플래시 저장 필요" : "FC가 기록")})";
                HasError = false;
            }

            // Runs after a partial failure too, since earlier values may already have been
            // written.
            _onParameterWritten?.Invoke();
        }
        finally
        {
            // Clearing IsBusy in finally keeps the button usable even if a write throws.
            IsBusy = false;
        }
    }

    /// <summary>
    /// 쓰기를 하나씩 돌린다 — 값 쓰기에 실패하거나 시동이 걸리면 그 자리에서 멈춘다.
    /// </summary>
    /// <returns>모두 쓴 경우 <c>null</c>, 멈춘 경우 "N개 중 k개를 쓰고 멈췄습니다"로 시작하는 문장.</returns>
    private async Task<string?> WriteUntilArmedAsync(IReadOnlyList<(string Name, double Value)> writes)
    {
        for (var index = 0; index < writes.Count; index++)
        {
            // Arm state is checked before every write, not once. For 5 writes armed after 2, the
            // message reads "5개 중 2개를 쓰고 멈췄습니다".
            if (_owner.IsArmedNow)
            {
                return $"{writes.Count}개 중 {index}개를 쓰고 멈췄습니다. {"시동 중에는 바꿀 수 없습니다."}";
            }

            var (name, value) = writes[index];
            var result = await _owner.WriteParameterValueAsync(name, value);
            if (result is not null)
            {
                return $"{writes.Count}개 중 {index}개를 쓰고 멈췄습니다. {result}";
            }
        }

        return null;
    }
}
