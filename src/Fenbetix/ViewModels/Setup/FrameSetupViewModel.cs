using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Core.Outputs;
using Fenbetix.Core.Setup;

namespace Fenbetix.ViewModels.Setup;

/// <summary>One tile in a <see cref="FrameChoiceGroupViewModel"/>'s picker.</summary>
/// <remarks>
/// <para>
/// Exposes its own command, which asks the owning
/// <see cref="FrameChoiceGroupViewModel"/> to write this tile's value and
/// is enabled only while the group can write. <see cref="IsSelected"/>/
/// <see cref="Layout"/> are plain observable properties the tile binds to.
/// </para>
/// </remarks>
public sealed partial class FrameChoiceCardViewModel : ObservableObject
{
    public FrameChoiceCardViewModel(FrameChoiceGroupViewModel group, FrameChoiceOption option)
    {
        Option = option;
        // The card keeps no reference to the group except through these closures. CanExecute only
        // re-evaluates when the group calls NotifyCanWriteChanged.
        Command = new AsyncRelayCommand(() => group.SelectAsync(this), () => group.CanWrite);
    }

    public FrameChoiceOption Option { get; }
    public string Label => Option.Label;
    public string? Caption => Option.Caption;
    public ChoiceIconKind Icon => Option.Icon;
    public int YawDegrees => Option.YawDegrees;
    public AsyncRelayCommand Command { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The rotor layout drawn on this tile's icon -
    /// <see cref="MotorLayoutInfo.Unknown"/> until the owning group resolves
    /// it, so an unresolved state shows no rotor rather than a default that
    /// could be wrong.
    /// </summary>
    [ObservableProperty]
    private MotorLayoutInfo _layout = MotorLayoutInfo.Unknown;
}

/// <summary>One reusable active-item picker, built from a <see cref="FrameChoiceGroup"/>.</summary>
/// <remarks>
/// <para>
/// Caller-provided <c>canWrite</c>/<c>onWritten</c> rather than a fixed
/// lookup, so one class serves several pickers: each caller decides when
/// writes are allowed and what happens after a successful write.
/// </para>
/// </remarks>
public sealed partial class FrameChoiceGroupViewModel : ObservableObject
{
    private readonly FrameChoiceGroup _group;
    private readonly SetupItemViewModel _item;
    private readonly Func<bool> _canWrite;
    private readonly Action? _onWritten;
    /// <summary>
    /// Both stay null until SetSelectedClass/SetProtocolRevision is called, and layouts are
    /// resolved with null until then.
    /// </summary>
    private int? _selectedClass;
    private int? _protocolRevision;

    public FrameChoiceGroupViewModel(
        FrameChoiceGroup group,
        SetupItemViewModel item,
        string title,
        Func<bool> canWrite,
        Action? onWritten = null)
    {
        _group = group;
        _item = item;
        _canWrite = canWrite;
        _onWritten = onWritten;
        Title = title;
        List<FrameChoiceCardViewModel> cards = new(group.Options.Count);
        foreach (FrameChoiceOption option in group.Options)
        {
            cards.Add(new FrameChoiceCardViewModel(this, option));
        }

        Cards = cards;
        // Must follow the Cards assignment, because Refresh and RefreshIcons iterate Cards.
        Refresh();
    }

    public string Title { get; }
    public IReadOnlyList<FrameChoiceCardViewModel> Cards { get; }

    /// <summary>
    /// False while the caller disallows writes or the item is still busy
    /// with a write, so two commands can't race on the same parameter.
    /// </summary>
    public bool CanWrite => _canWrite() && !_item.IsBusy;

    /// <summary>True while the resolved state carries a note.</summary>
    public bool HasUnlistedNote => !string.IsNullOrEmpty(UnlistedNote);

    /// <summary>
    /// Re-resolves <see cref="Cards"/> selection and note from
    /// <see cref="SetupItemViewModel.Value"/> - call after anything that
    /// might have changed it (initial load, a rebind, or a write's reload).
    /// </summary>
    public void Refresh()
    {
        FrameChoiceState state = _group.Resolve(_item.Value);
        foreach (FrameChoiceCardViewModel card in Cards)
        {
            // A null SelectedValue leaves every tile unselected.
            card.IsSelected = state.SelectedValue == card.Option.Value;
        }

        UnlistedNote = state.Note;
        RefreshIcons();
    }

    /// <summary>
    /// Pushes the selected frame class into this group and recomputes the
    /// tile icons for it.
    /// </summary>
    public void SetSelectedClass(int? selectedClass)
    {
        // Unlike SetProtocolRevision, there is no equality check, so every call recomputes the
        // icons.
        _selectedClass = selectedClass;
        RefreshIcons();
    }

    /// <summary>
    /// Recomputes every tile's <see cref="FrameChoiceCardViewModel.Layout"/> for
    /// the given firmware protocol revision. No-op when the revision is
    /// unchanged, so repeated calls are cheap.
    /// </summary>
    public void SetProtocolRevision(int? protocolRevision)
    {
        // A null-to-null call also counts as unchanged.
        if (_protocolRevision == protocolRevision)
        {
            return;
        }

        _protocolRevision = protocolRevision;
        RefreshIcons();
    }

    /// <summary>
    /// Re-raises <see cref="CanWrite"/> and
    /// re-evaluates every card's own command, for when the write
    /// permission changes while this picker is on screen.
    /// </summary>
    public void NotifyCanWriteChanged()
    {
        OnPropertyChanged(nameof(CanWrite));
        foreach (FrameChoiceCardViewModel card in Cards)
        {
            card.Command.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Resolved again on each read and never raised by Refresh, so bindings to it don't update on
    /// their own.
    /// </summary>
    public int? SelectedValue => _group.Resolve(_item.Value).SelectedValue;

    internal async Task SelectAsync(FrameChoiceCardViewModel card)
    {
        // Checked again here because the command's CanExecute may be stale by the time it runs.
        if (!CanWrite)
        {
            return;
        }

        // Invariant culture keeps the written text independent of the user's locale.
        _item.EditText = card.Option.Value.ToString(CultureInfo.InvariantCulture);
        await _item.WriteAsync();
        // Status is copied before Refresh, which re-resolves selection from the value just
        // reloaded.
        StatusMessage = _item.StatusMessage;
        HasError = _item.HasError;
        Refresh();
        if (!_item.HasError)
        {
            // Runs only after a write that ended without error.
            _onWritten?.Invoke();
        }

        // The item's busy state has ended, so every tile's command is re-evaluated to enable it
        // again.
        NotifyCanWriteChanged();
    }

    private void RefreshIcons()
    {
        foreach (FrameChoiceCardViewModel card in Cards)
        {
            card.Layout = FrameChoices.LayoutFor(card.Icon, _selectedClass, _protocolRevision);
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnlistedNote))]
    private string? _unlistedNote;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _hasError;
}
