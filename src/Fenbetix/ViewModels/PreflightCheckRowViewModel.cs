using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Setup;

namespace Fenbetix.ViewModels;

/// <summary>One row of the confirmation step's check rundown: glyph, title, status, reason.</summary>
public sealed partial class PreflightCheckRowViewModel : ObservableObject
{
    /// <summary>Takes the title from the check and applies its status and reason.</summary>
    public PreflightCheckRowViewModel(PreflightCheck check)
    {
        // Title is read only here; later Apply calls take just the status and reason from the
        // newer check.
        Title = check.Title;
        // Goes through the generated setters, so construction and refresh share one path.
        Apply(check);
    }

    /// <summary>The displayed check name; never changes for a row.</summary>
    public string Title { get; }

    /// <summary>Leading status glyph — one character per <see cref="PreflightStatus"/>, so the list stays
    /// scannable by shape as well as colour.</summary>
    public string Glyph => PreflightCheck.GlyphOf(Status);

    public bool IsOk => Status == PreflightStatus.Ok;
    public bool IsProblem => Status == PreflightStatus.Problem;
    public bool IsUnknown => Status == PreflightStatus.Unknown;

    /// <summary>Whether this row renders at all: every row that is not OK shows; a passing row shows
    /// only while <see cref="ShowPassed"/> is set.</summary>
    public bool IsShown => !IsOk || ShowPassed;

    /// <summary>Whether a passing row shows; otherwise only the rows that are not OK are listed.</summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedForAttribute(nameof(IsShown))]
    private bool _showPassed;

    /// <summary>Refresh in place from a newer probe.</summary>
    internal void Apply(PreflightCheck check)
    {
        Status = check.Status;
        Reason = check.Reason;
    }
    /// <summary>
    /// Glyph and the Is* flags are computed from this field, so each needs its own notification
    /// here. A new derived property needs one too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph))]
    [NotifyPropertyChangedFor(nameof(IsOk))]
    [NotifyPropertyChangedFor(nameof(IsProblem))]
    [NotifyPropertyChangedFor(nameof(IsUnknown))]
    [NotifyPropertyChangedFor(nameof(IsShown))]
    private PreflightStatus _status;

    /// <summary>Detail line shown under the title — empty for rows with nothing to add
    /// beyond their status.</summary>
    [ObservableProperty] private string _reason = string.Empty;
}
