/*
 * Code-behind for a parameters tab: a group tree, a parameter grid and bit-option and see-also
 * lists, with their item templates built in code. A selection the user makes in the tree collapses
 * the tree card. A short-lived flag, set on tunneled pointer or key input and cleared by a
 * background dispatcher post, tells that apart from selection changes made by code. The view
 * subscribes to its DataContext's property changes to refresh the group header texts and to scroll
 * the selected parameter into view. A right-click menu copies the selected rows' names, values or
 * parameter lines to the clipboard.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenbetix.Core.FpgaFc;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

public partial class ParametersTab : UserControl
{
    /// <summary>
    /// True only from tree input until a Background-priority post runs, so a selection change
    /// handled synchronously for that input sees it set and a change made by the view model does
    /// not.
    /// </summary>
    private bool _userSelecting;
    /// <summary>
    /// The object currently subscribed to, kept so its handler can be removed when DataContext
    /// changes; without this, old view models would keep calling into this view.
    /// </summary>
    private INotifyPropertyChanged? _hooked;

    public ParametersTab()
    {
        InitializeComponent();
        // 트리 머리, 상태·설명 칸, 세부 카드의 비트·함께 볼 목록은 코드로 짓는다.
        ParameterTreeView.ItemTemplate = new FuncTreeDataTemplate<ParameterTreeNodeViewModel>((_, _) => BuildNodeHeader(), n => n.Children);
        ParameterGrid.Columns.Add(new DataGridTemplateColumn { Header = "상태", Width = new DataGridLength(1.2, DataGridLengthUnitType.Star),
            CellTemplate = new FuncDataTemplate<ParameterRowViewModel>((_, _) => BuildStatusCell()) });
        ParameterGrid.Columns.Add(new DataGridTemplateColumn { Header = "설명", Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            CellTemplate = new FuncDataTemplate<ParameterRowViewModel>((_, _) => BuildDescriptionCell()) });
        BitOptionsList.ItemsPanel = new FuncTemplate<Panel?>(BuildSmallGapPanel);
        BitOptionsList.ItemTemplate = new FuncDataTemplate<ParameterBitViewModel>((_, _) => BuildOptionCheckBox());
        SeeAlsoList.ItemsPanel = new FuncTemplate<Panel?>(BuildMediumGapPanel);
        SeeAlsoList.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildPathButton());
        // 열 minWidth 를 px 절대값으로 박는 대신 리소스 비율로 주입한다.
        AttachedToVisualTree += (_, _) => ApplyColumnMinWidths();

        ParameterFilterBox.KeyDown += OnFilterKeyDown;
        // IsChecked of false or null both add the collapsed class.
        TreeToggle.IsCheckedChanged += (_, _) =>
            TreeCard.Classes.Set("collapsed", TreeToggle.IsChecked != true);
        // 트리에서 누르거나 키를 치면 사용자 입력으로 표시한다.
        ParameterTreeView.AddHandler(InputElement.PointerPressedEvent, (_, _) => MarkUserInput(),
            RoutingStrategies.Tunnel, handledEventsToo: true);
        // Tunnel routing with handledEventsToo sets the flag before the tree processes the input,
        // even when a child element has already handled it.
        ParameterTreeView.AddHandler(InputElement.KeyDownEvent, (_, _) => MarkUserInput(),
            RoutingStrategies.Tunnel, handledEventsToo: true);
        // 사용자가 트리에서 직접 고른 경우에만 트리를 접는다.
        ParameterTreeView.SelectionChanged += (_, _) =>
        {
            if (_userSelecting) TreeToggle.IsChecked = false;
        };
        DataContextChanged += (_, _) => HookSelectedNode();

        // Tunnel routing selects the right-clicked row before the grid's own press handling.
        ParameterGrid.AddHandler(InputElement.PointerPressedEvent, OnGridPointerPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        ParameterGridMenu.Opening += (_, e) =>
        {
            // 선택이 없으면 복사 항목을 끈다.
            bool any = SelectedRows().Count > 0;
            CopyNameItem.IsEnabled = any;
            CopyValueItem.IsEnabled = any;
            CopyParamItem.IsEnabled = any;
        };
    }

    private void OnGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // 우클릭한 행이 선택에 없으면 그 행을 선택한다.
        if (!e.GetCurrentPoint(ParameterGrid).Properties.IsRightButtonPressed) return;
        // Passing true lets the search match the source itself when it is the DataGridRow.
        var row = (e.Source as Visual) is { } c
            ? c.FindAncestorOfType<DataGridRow>(true)
            : null;
        if (row?.DataContext is not ParameterRowViewModel vm) return;
        // A row that is already selected keeps the whole multi-selection, so the copy covers every
        // selected row; otherwise the selection becomes that one row.
        if (!ParameterGrid.SelectedItems.Contains(vm)) ParameterGrid.SelectedItem = vm;
    }

    // ── 우클릭 복사 — 선택 전체, 한 칸당 항목 하나 ───────────────

    internal System.Collections.Generic.List<ParameterRowViewModel> SelectedRows() =>
        ParameterGrid.SelectedItems.OfType<ParameterRowViewModel>().ToList();

    /// <summary>
    /// One name per line. An empty selection yields an empty string, which CopyToClipboard ignores.
    /// </summary>
    internal string NamesText() =>
        string.Join('\n', SelectedRows().Select(r => r.Name));

    internal string ValuesText() =>
        string.Join('\n', SelectedRows().Select(r => ParameterFile.FormatValue(r.Value)));

    internal string ParamLinesText() =>
        ParameterFile.FormatLines(SelectedRows().Select(r => r.ToReading()));

    private void OnCopyNameClick(object? sender, RoutedEventArgs e) => CopyToClipboard(NamesText());
    private void OnCopyValueClick(object? sender, RoutedEventArgs e) => CopyToClipboard(ValuesText());
    private void OnCopyParamLinesClick(object? sender, RoutedEventArgs e) => CopyToClipboard(ParamLinesText());

    // 클립보드가 없거나 쓰기에 실패해도 예외를 밖으로 내보내지 않는다.
    private async void CopyToClipboard(string text)
    {
        // Empty text returns early, so the clipboard is not cleared when nothing is selected.
        if (text.Length == 0 || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        try { await clipboard.SetTextAsync(text); } catch (Exception) { }
    }

    private void MarkUserInput()
    {
        _userSelecting = true;
        // Background priority queues the reset behind the input processing that triggered it.
        Dispatcher.UIThread.Post(() => _userSelecting = false, DispatcherPriority.Background);
    }

    private void HookSelectedNode()
    {
        if (_hooked is not null) _hooked.PropertyChanged -= OnViewModelPropertyChanged;
        _hooked = DataContext as INotifyPropertyChanged;
        if (_hooked is not null) _hooked.PropertyChanged += OnViewModelPropertyChanged;
        // Refreshes the labels at once for the new context, without waiting for a change event.
        UpdateTreeToggleText();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Matches by property name only; when DataContext is not a MainViewModel, the casts below
        // yield null and the labels fall back to "전체".
        if (e.PropertyName == nameof(MainViewModel.SelectedParameterNode))
        {
            UpdateTreeToggleText();
        }
        else if (e.PropertyName == nameof(MainViewModel.SelectedParameter))
        {
            // 선택된 행이 화면에 보이도록 스크롤한다.
            if ((DataContext as MainViewModel)?.SelectedParameter is { } p)
                ParameterGrid.ScrollIntoView(p, null);
        }
    }

    private void UpdateTreeToggleText()
    {
        var sel = (DataContext as MainViewModel)?.SelectedParameterNode;
        TreeToggleText.Text = "그룹: " + (sel?.Label ?? "전체");
        GroupTitleText.Text = sel?.Title ?? "전체";
        GroupCountText.Text = sel?.CountText ?? string.Empty;
        // The badge is hidden whenever CountText is null or empty.
        GroupCountBadge.IsVisible = !string.IsNullOrEmpty(GroupCountText.Text);
    }

    public void FocusFilter()
    {
        ParameterFilterBox.Focus();
        ParameterFilterBox.SelectAll();
    }

    private void OnFilterKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a bare Escape is acted on; Escape with any modifier passes through untouched.
        if (e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None) return;
        // 입력이 남아 있으면 입력만 지운다.
        if (string.IsNullOrEmpty(ParameterFilterBox.Text)) return;
        // When the box is already empty, the key is left unhandled so Escape can reach parent
        // handlers.
        ParameterFilterBox.Clear();
        e.Handled = true;
    }

    // 리소스 MinWidthParamGridColumn(px)을 각 열의 폭 비율(별)에 곱해 minWidth 로 넣는다.
    private void ApplyColumnMinWidths()
    {
        // A missing or non-double resource leaves every column's MinWidth unchanged.
        if (!this.TryFindResource("MinWidthParamGridColumn", out var o) || o is not double baseMinWidth)
            return;
        foreach (var column in ParameterGrid.Columns)
        {
            // Only the star weight counts: with a base of 100, the status column at 1.2* gets 120
            // and the description column at 2* gets 200, while pixel or auto columns use a weight
            // of 1.
            double starWeight = column.Width.IsStar ? column.Width.Value : 1.0;
            column.MinWidth = baseMinWidth * starWeight;
        }
    }
}
