/*
 * Keeps the order and collapsed state of the dock groups in a column in step with the page layout
 * stored by the layout service. The constructor reads the saved layout, reconciles it against the
 * groups now in the column and applies it. It then saves again whenever a group is shown or
 * hidden, moved through its header or context menu, moved by the reorder behavior, or reset. A
 * shared suspended flag stops show-state changes made while applying a layout from each triggering
 * their own save. Every save also refreshes which context-menu items are enabled.
 */
using System.ComponentModel;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RALBENOR.Avalonia.Views;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data.Models.Store.DockLayout;
using RALBENOR.Data.Services;
using Projektanker.Icons.Avalonia;

namespace RALBENOR.Views;

/// <summary>Main 우측 컬럼의 그룹 순서와 context menu를 패널 정의에 맞춰 관리한다.</summary>
public sealed class MainRightColumnLayout : IDisposable
{
    /// <summary>Main 페이지의 우측 레이아웃 저장 키다.</summary>
    public const string PageId = "Main";
    private readonly IDockLayoutService _service;
    private readonly StackPanel _column;
    /// <summary>
    /// The DockIds in the column's child order at construction, before any saved layout is applied;
    /// Reset and IsDefault compare against this.
    /// </summary>
    private readonly IReadOnlyList<string> _defaultOrder;
    private readonly List<IDisposable> _subscriptions = [];
    /// <summary>
    /// While true, show-state changes skip saving. Apply and Reset set it so that one layout change
    /// produces at most one explicit save.
    /// </summary>
    private bool _suspended;
    private readonly Func<string, string> _text;
    private const string ProgramsDockId = "Programs";
    private readonly List<Action> _contextMenuRefreshes = [];

    /// <summary>레이아웃 서비스, 대상 컨테이너, 이동 동작을 연결한다.</summary>
    public MainRightColumnLayout(
        IDockLayoutService service,
        StackPanel column,
        PanelColumnReorderBehavior? reorder = null,
        Func<string, string>? text = null)
    {
        // With no text lookup, each key is shown as its own header text.
        _service = service; _column = column; _text = text ?? (key => key); _defaultOrder = Groups().Select(g => g.DockId).ToList();
        // The saved state is applied before the show-state subscriptions exist, so restoring it
        // triggers no save.
        Initialize(Reconcile(_service.GetPageLayout(PageId).RightZone.Panels, _defaultOrder));
        foreach (var group in Groups())
        {
            // Skip(1) drops the current value that the observable emits on subscription, so only
            // later toggles save.
            _subscriptions.Add(group.GetObservable(RalbenorInteractiveGroup.ShowContentProperty).Skip(1).Subscribe(_ => { if (!_suspended) Save(); }));
            if (group.DockId == ProgramsDockId) BindProgramsSave(group);
        }
        foreach (var group in Groups())
        {
            group.HeaderFocusable = true;
            group.HeaderContextMenu = CreateMenu(group);
        }
        RefreshMenus();
        _column.AddHandler(RalbenorInteractiveGroup.HeaderMoveRequestedEvent, OnMove);
        // Removing the handler is stored as a subscription, so Dispose detaches it with the rest.
        _subscriptions.Add(new ActionDisposable(() => _column.RemoveHandler(RalbenorInteractiveGroup.HeaderMoveRequestedEvent, OnMove)));
        if (reorder is not null)
        {
            reorder.ReorderRequested += ReorderPortal;
            _subscriptions.Add(new ActionDisposable(() => reorder.ReorderRequested -= ReorderPortal));
        }
    }
    /// <summary>
    /// Built fresh on each call from the live children, so it always reflects the latest moves.
    /// </summary>
    public IReadOnlyList<string> Order => Groups().Select(g => g.DockId).ToList();
    /// <summary>현재 순서와 표시 상태가 모두 정의 순서와 일치하는지 여부를 반환한다.</summary>
    public bool IsDefault => Order.SequenceEqual(_defaultOrder) && Groups().All(g => !g.CanHideContent || g.ShowContent);
    /// <summary>
    /// Checks that the group exists, that delta is non-zero and that the target stays inside Order.
    /// For example, with [A,B,C], CanMove("C",1) targets 3 and fails, while CanMove("C",-2) targets
    /// 0 and passes.
    /// </summary>
    public bool CanMove(string dockId, int delta) { var order=Order; var index=new List<string>(order).IndexOf(dockId); return index>=0 && index+delta>=0 && index+delta<order.Count && delta!=0; }
    /// <summary>그룹 컨트롤이 존재하고 delta가 0이 아닌지 확인한 뒤 이동을 시도한다.</summary>
    public bool Move(string dockId, int delta) => CanMove(dockId, delta) && MoveTo(dockId, new List<string>(Order).IndexOf(dockId) + delta);
    /// <summary>
    /// The target index is clamped to the column, so a drop past the end lands last. Indexes are
    /// positions in Order, which counts only groups with a DockId, and are mapped to column children.
    /// </summary>
    public bool MoveTo(string dockId, int index) { var order=Order; var from=new List<string>(order).IndexOf(dockId); if(from<0)return false; index=Math.Clamp(index,0,order.Count-1); if(from==index)return false; var groups=Groups().ToList(); var control=groups[from]; _column.Children.Move(_column.Children.IndexOf(control),_column.Children.IndexOf(groups[index])); Save(); _column.UpdateLayout(); control.BringIntoView(); return true; }
    /// <summary>정의 순서를 복원하고 기본 표시 상태를 다시 적용한다.</summary>
    public void Reset() { _suspended=true; try { Apply(_defaultOrder.Select(id=>new DockPanelState{PanelId=id}).ToList()); } finally { _suspended=false; } Save(); }
    /// <summary>알려진 ID 기준으로 저장 순서를 바로잡고 누락 ID를 정의 순서로 이어 붙인다.</summary>
    public static IReadOnlyList<DockPanelState> Reconcile(IEnumerable<DockPanelState> saved, IReadOnlyList<string> pageIds)
    {
        // For example, with saved [C,X,A,C] and pageIds [A,B,C], the result is [C,A,B]. Unknown X
        // and the duplicate C are dropped, and missing B is appended with a default state.
        var result = new List<DockPanelState>();
        foreach (var state in saved) if (pageIds.Contains(state.PanelId) && result.All(s => s.PanelId != state.PanelId)) result.Add(new DockPanelState { PanelId = state.PanelId, Collapsed = state.Collapsed });
        foreach (var id in pageIds) if (result.All(s => s.PanelId != id)) result.Add(new DockPanelState { PanelId = id });
        return result;
    }
    private void Initialize(IReadOnlyList<DockPanelState> states) => Apply(states);
    private void ReorderPortal(string dockId, int targetIndex) => MoveTo(dockId,targetIndex);
    /// <summary>
    /// Only header events raised by a group with a non-empty DockId are handled.
    /// </summary>
    private void OnMove(object? sender, HeaderMoveRequestedEventArgs e) { if (e.Source is RalbenorInteractiveGroup { DockId: { Length: > 0 } id }) Move(id, e.Delta); }
    /// <summary>메뉴가 열릴 때마다 항목 텍스트를 다시 읽고, 저장 시 항목 사용 가능 상태를 갱신한다.</summary>
    private ContextMenu CreateMenu(RalbenorInteractiveGroup group)
    {
        var menuUp = Item("fa-solid fa-arrow-up","Main.Panel.MoveUp",()=>Move(group.DockId,-1));
        var menuDown = Item("fa-solid fa-arrow-down","Main.Panel.MoveDown",()=>Move(group.DockId,1));
        var reset = Item("fa-solid fa-rotate-left","Main.Panel.ResetOrder",Reset);
        var menu = new ContextMenu { Items = { menuUp, menuDown, new Separator(), reset } };
        // Header text is read again each time the menu opens, so a changed text lookup shows
        // without rebuilding the menu.
        void Refresh(object? s, CancelEventArgs e)
        {
            menuUp.Header = _text("RightColumnMoveUp");
            menuDown.Header = _text("RightColumnMoveDown");
            reset.Header = _text("RightColumnResetOrder");
        }
        // Called once at once to set the initial headers; the arguments are never read.
        Refresh(null, null!);
        menu.Opening += Refresh;
        // Enabled states are set by RefreshMenus, which runs at construction and on every Save,
        // rather than when the menu opens.
        _contextMenuRefreshes.Add(() =>
        {
            menuUp.IsEnabled = CanMove(group.DockId, -1);
            menuDown.IsEnabled = CanMove(group.DockId, 1);
            reset.IsEnabled = !IsDefault;
        });
        return menu;
    }
    private void RefreshMenus()
    {
        foreach (var refresh in _contextMenuRefreshes) refresh();
    }
    private static MenuItem Item(string icon,string id,Action action)
    {
        // The automation id is set on the item, and a click runs the given action.
        var item=new MenuItem { Icon=new Icon { Value=icon } }; AutomationProperties.SetAutomationId(item,id); item.Click+=(_,_)=>action(); return item;
    }
    private IEnumerable<RalbenorInteractiveGroup> Groups() => _column.Children.OfType<RalbenorInteractiveGroup>().Where(g => !string.IsNullOrEmpty(g.DockId));
    private void Apply(IReadOnlyList<DockPanelState> states)
    {
        // The previous flag value is restored afterward, so a call from inside Reset leaves the
        // suspension in place until Reset ends it.
        var preserve = _suspended; _suspended = true;
        try
        {
            for (var i = 0; i < states.Count; i++)
            {
                // Searches all children rather than only groups, so the state at position i is
                // moved to child index i.
                var from = _column.Children.ToList().FindIndex(c => c is RalbenorInteractiveGroup g && g.DockId == states[i].PanelId);
                if (from >= 0 && from != i) _column.Children.Move(from, i);
            }
            foreach (var state in states)
            {
                var group = Groups().FirstOrDefault(g=>g.DockId==state.PanelId);
                // Groups that cannot hide content keep their current display.
                if (group is { CanHideContent: true }) group.ShowContent = !state.Collapsed;
            }
        }
        finally { _suspended = preserve; }
    }
    private void Save()
    {
        // Menus are refreshed first, so the enabled items match the order being saved.
        RefreshMenus();
        // Collapsed is recorded only for a group that can hide content and is hidden.
        var page = _service.GetPageLayout(PageId); page.RightZone.Panels = Groups().Select(g => new DockPanelState { PanelId = g.DockId, Collapsed = g.CanHideContent && !g.ShowContent }).ToList(); _service.SavePageLayout(page);
    }
    private void BindProgramsSave(RalbenorInteractiveGroup group)
    {
        var save = group.HeaderButtons.FirstOrDefault(button => button.AutomationId == "Main.Panel.Programs.Save");
        if (save is null) return;
        // Without Skip, the current value sets the button at once. The save button is visible only
        // while the Programs content is hidden.
        _subscriptions.Add(group.GetObservable(RalbenorInteractiveGroup.ShowContentProperty).Subscribe(shown => save.IsVisible = !shown));
    }
    /// <summary>
    /// Clearing the list makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() { _subscriptions.ForEach(s => s.Dispose()); _subscriptions.Clear(); }
    private sealed class ActionDisposable(Action action) : IDisposable { public void Dispose() => action(); }
}
