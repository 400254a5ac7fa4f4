/*
 * Switches the page from its current canvases to a new set of canvas states with a timed crossfade
 * instead of a hard reload. RouteCrossfadeAsync pairs each incoming state with an existing canvas
 * view model to morph in place, builds view models for unpaired states, and fades out old canvases
 * left without a partner, running the render work as background tasks. After those tasks finish or
 * time out, it swaps view models in Canvases, chooses and previews the active canvas, and
 * reapplies parameters while isReloadingScene is set. A CrossfadePlan instance carries the shared
 * render service, fade time, morphed ids and active id into the predicates and callbacks.
 * UngroupFixturesCommonInternal ungroups one group and reports an analytics event.
 */
using DynamicData;
using DynamicData.Binding;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Rendering.Abstractions;
using RALBENOR.ViewModels.Controls.LedMapping;
using RALBENOR.ViewModels.Dialogs;
using RALBENOR.Data.Services;
using RALBENOR.Merge;
using RALBENOR.Models;
using RALBENOR.Models.LedMapping;
using RALBENOR.ViewModels.Show;
using RALBENOR.Utils;
using RALBENOR.Utils.LedMapping;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Diagnostics;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Avalonia.Controls;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using OxyPlot;

namespace RALBENOR.ViewModels;

/// <summary>
/// ViewModel for the LED Canvas Mapping page.
/// Manages project canvases, LED fixtures, and spatial mapping operations.
/// </summary>
public sealed partial class LedMappingPageViewModel : RalbenorBaseViewModel,
        RALBENOR.ViewModels.ILedMappingPageViewModel,
        RALBENOR.ViewModels.Show.IGroupMultiSelectActions,
    IAddStripAssistant, IShowSessionParticipant
{
        private async void UngroupFixturesCommonInternal(IFixtureLogicalGroupWithPoints group)
        {
            // Works on the wrapped Group rather than the point-carrying wrapper, then reports
            // GroupUngrouped with "groups" and no extra data.
            this.ej(group.Group);
            ReportLedMappingEvent(AnalyticsEvents.GroupUngrouped, "groups", null);
        }

        /// <summary>
        /// Returns true only when the whole crossfade path completes. It returns false when a guard
        /// fails, the fade time rounds to zero or below, either canvas list is empty, ag_ is null
        /// while building a view model, or an exception is caught.
        /// </summary>
        public async Task<bool> RouteCrossfadeAsync(IReadOnlyList<CanvasState> newStates)
    {
        var input = new CrossfadeInput();
        input.jux = this;
        if (!this.allowWithoutCanvas)
            return false;
        if (this.multiCanvasRenderService == null)
            return false;
        if (this.ko == null)
            return false;
        var activeProgram = this.ag_?.Current.ActiveProgram;
        // FadeIn is in seconds and is rounded to whole milliseconds. For example, 0.25 becomes 250
        // ms and 0.0004 becomes 0. A missing active program counts as 0 and takes the zero-fade
        // branch.
        int fadeMs = (int)Math.Round((activeProgram != null ? activeProgram.FadeIn : 0.0) * 1000.0);
        if (fadeMs <= 0)
        {
            if (this.multiCanvasRenderService != null)
            {
                // Collects the non-empty render ids of the current view models using ordinal
                // comparison. Any canvas the render service still holds outside that set is
                // removed, and the method then returns false regardless.
                HashSet<string> hashSet = new HashSet<string>(this.Canvases.OfType<CanvasViewModel>().Select(c => c.RenderCanvasId).Where(id => !string.IsNullOrEmpty(id)), StringComparer.Ordinal);
                foreach (string current in this.multiCanvasRenderService.GetCanvasIds())
                {
                    if (!hashSet.Contains(current))
                        this.multiCanvasRenderService.RemoveCanvasRenderingAsync(current);
                }
            }
            return false;
        }
        // Old canvases and new states are both sorted by DisplayOrder, so pairing below walks them
        // in display order.
        input.juy = this.Canvases.OfType<CanvasViewModel>().OrderBy(c => c.DisplayOrder).ToList();
        List<CanvasState> list = newStates.OrderBy(s => s.DisplayOrder).ToList();
        // An empty side leaves nothing to route, and this check runs before any trace session or
        // plan state is created.
        if (input.juy.Count == 0 || list.Count == 0)
            return false;
        Dictionary<string, object> data = new Dictionary<string, object>()
        {
            ["oldCount"] = input.juy.Count,
            ["newCount"] = list.Count,
            ["fadeMs"] = fadeMs,
            [nameof (activeProgram)] = this.ag_?.Current.ActiveProgram?.Name ?? "<none>"
        };
        TraceSession session = ClaudeFrameTrace.StartSession("program-switch", TimeSpan.FromMilliseconds(fadeMs), data);
        session?.RecordEvent("Crossfade.Route.Eligible", new
        {
            oldCount = input.juy.Count,
            newCount = list.Count,
            fadeMs = fadeMs
        });
        try
        {
            CrossfadePlan plan = new CrossfadePlan();
            plan.i = input;
            // kr stays raised for the whole routing attempt, and the finally block lowers it on
            // every exit.
            this.kr = true;
            plan.jvb = this.aw();
            plan.juz = this.multiCanvasRenderService;
            List<CanvasViewModel> constructedVms = new List<CanvasViewModel>(list.Count);
            List<Task> initTasks = new List<Task>(list.Count);
            List<(CanvasViewModel, CanvasState)> morphPairs = new List<(CanvasViewModel, CanvasState)>();
            List<(CanvasViewModel, CanvasState)> unmatchedNew = new List<(CanvasViewModel, CanvasState)>();
            // The working copy loses each old canvas as it is matched, so an old canvas pairs with
            // at most one new state. Whatever remains becomes the orphans. For example, old A, B,
            // C against new states 1 and 2, where only 1 matches B, gives morph=1, cross=1 and
            // orphan=2 (A, C).
            List<CanvasViewModel> list1 = new List<CanvasViewModel>(plan.i.juy);
            foreach (CanvasState canvasState in list)
            {
                MorphPairing pairing = new MorphPairing();
                pairing.b = plan;
                pairing.jve = canvasState;
                // The first old canvas accepted by pairing.a is taken, so the order from the
                // DisplayOrder sort decides ties.
                CanvasViewModel key = list1.FirstOrDefault(new Func<CanvasViewModel, bool>(pairing.a));
                if (key != null)
                {
                    list1.Remove(key);
                    morphPairs.Add((key, pairing.jve));
                }
                else
                    unmatchedNew.Add((null, pairing.jve));
            }
            List<CanvasViewModel> orphanOlds = list1;
            session?.RecordEvent("Crossfade.Route.Pair", new
            {
                morph = morphPairs.Count,
                cross = unmatchedNew.Count,
                orphan = orphanOlds.Count
            });
            Breadcrumbs.Drop("UI", "Crossfade.Routed", $"morph={morphPairs.Count} cross={unmatchedNew.Count} orphan={orphanOlds.Count}");
            // plan.g holds the render ids of morphed canvases and excludes empty ids. It is
            // consulted after the parameter restore so that morphed canvases are not pushed again.
            plan.g = new HashSet<string>(morphPairs.Select(pair => pair.Item1.RenderCanvasId).Where(id => !string.IsNullOrEmpty(id)), StringComparer.Ordinal);
            plan.jva = fadeMs;
            foreach ((CanvasViewModel oldVm, CanvasState canvasState) in morphPairs)
            {
                PairRenderer renderer = new PairRenderer();
                renderer.c = plan;
                string renderCanvasId = oldVm.RenderCanvasId;
                // A matched canvas with no render id cannot be morphed in place, so it is moved to
                // the crossfade list with its old view model kept. Because that id is empty, no
                // restore.c task is queued for it later.
                if (string.IsNullOrEmpty(renderCanvasId))
                    unmatchedNew.Add((oldVm, canvasState));
                else
                {
                    var bags = this.co(canvasState).Item2;
                    // co is evaluated against the new state before the view model is rebound, and
                    // the existing render canvas is repointed to the new state's Id before its
                    // background task is queued.
                    oldVm.RebindTo(canvasState);
                    constructedVms.Add(oldVm);
                    renderer.c.juz.SetCanvasConfigStoreId(renderCanvasId, canvasState.Id);
                    renderer.jvf = renderCanvasId;
                    renderer.b = bags;
                    initTasks.Add(this.Services.BackgroundWork.Run(new Func<Task>(renderer.a)));
                }
            }
            foreach ((CanvasViewModel oldVm, CanvasState canvasState) in unmatchedNew)
            {
                CanvasRestore restore = new CanvasRestore();
                restore.m = plan;
                CanvasViewModel newVm = new CanvasViewModel(canvasState, this.ag_, this.Services.Dispatcher);
                if (this.ag_ == null)
                    return false;
                // The render id prefers the new view model's own Id. It falls back to a fresh GUID
                // when restore.a finds an old view model using that Id or the render service
                // already has it in use.
                restore.jvg = newVm.Id.ToString();
                bool idTaken = restore.m.i.juy.Any(new Func<CanvasViewModel, bool>(restore.a));
                bool idInUse = restore.m.juz.IsCanvasIdInUse(restore.jvg);
                string canvasId;
                if (!(idTaken | idInUse))
                    canvasId = restore.jvg;
                else
                    canvasId = Guid.NewGuid().ToString();
                newVm.RenderCanvasId = canvasId;
                constructedVms.Add(newVm);
                RALBENOR.Rendering.Abstractions.IContentSource contentSource = this.cn(newVm, canvasState);
                var dictionary = this.co(canvasState).Item2;
                // An empty dictionary is passed on as null rather than as an empty collection.
                var dictionary1 = dictionary.Count > 0 ? dictionary : null;
                restore.e = contentSource;
                restore.jvh = canvasId;
                restore.jvi = newVm;
                // Elapsed content time and the paused flag are captured from the new view model,
                // and fadeMs is copied into both restore.i and restore.k.
                restore.h = newVm.ContentElapsedTime;
                restore.g = newVm.IsPaused;
                restore.i = fadeMs;
                restore.k = fadeMs;
                restore.l = restore.m.juz;
                restore.jvj = canvasState.Id;
                restore.f = dictionary1;
                initTasks.Add(this.Services.BackgroundWork.Run(new Func<Task>(restore.b)));
                // restore.c is queued only when the pair carried an old view model with a
                // non-empty render id, which happens only for morph pairs that were moved here.
                restore.j = oldVm?.RenderCanvasId;
                if (!string.IsNullOrEmpty(restore.j))
                    initTasks.Add(this.Services.BackgroundWork.Run(new Func<Task>(restore.c)));
            }
            plan.jvc = fadeMs;
            foreach (CanvasViewModel se in orphanOlds)
            {
                OrphanRender orphan = new OrphanRender();
                orphan.c = plan;
                string renderCanvasId = se.RenderCanvasId;
                // Old canvases without a render id have nothing to fade out, so they queue no
                // task.
                if (!string.IsNullOrEmpty(renderCanvasId))
                {
                    orphan.jvl = renderCanvasId;
                    orphan.jvk = orphan.c.juz;
                    initTasks.Add(this.Services.BackgroundWork.Run(new Func<Task>(orphan.a)));
                }
            }
            Breadcrumbs.Drop("UI", "Crossfade.AwaitInit", $"tasks={initTasks.Count}");
            // Waits for every queued task but no longer than qv on the service clock. On timeout,
            // only a warning is logged: the tasks keep running and the view model swap proceeds.
            Task materialiseTask = Task.WhenAll(initTasks);
            Task timeoutTask = Task.Delay(LedMappingPageViewModel.qv, this.Services.Clock);
            Task finished = await Task.WhenAny(materialiseTask, timeoutTask).ConfigureAwait(true);
            if (ReferenceEquals(finished, timeoutTask))
                this.UiLogger.LogInfo($"[WARNING] Crossfade routing timed out after {LedMappingPageViewModel.qv.TotalSeconds}s");
            Breadcrumbs.Drop("UI", "Crossfade.AfterAwaitInit");
            // plan.jvd and plan.f are filled before the plan.b and plan.i.a predicates below
            // decide which view models leave and which enter Canvases.
            plan.jvd = new HashSet<CanvasViewModel>(constructedVms);
            plan.f = plan.i.juy.Where(new Func<CanvasViewModel, bool>(plan.a)).ToList();
            // ActiveCanvas is cleared before the collection is edited and is reassigned only after
            // both the removals and the additions are done.
            this.ActiveCanvas = null;
            List<CanvasViewModel> list2 = plan.i.juy.Where(new Func<CanvasViewModel, bool>(plan.b)).ToList();
            List<CanvasViewModel> list3 = constructedVms.Where(new Func<CanvasViewModel, bool>(plan.i.a)).ToList();
            foreach (CanvasViewModel canvasViewModel1 in list2)
                this.Canvases.Remove(canvasViewModel1);
            foreach (CanvasViewModel canvasViewModel2 in list3)
                this.Canvases.Add(canvasViewModel2);
            // The last constructed view model already flagged IsActive wins, and the first
            // constructed one is the fallback. The loop that follows corrects the flags so that
            // only the chosen canvas reports IsActive.
            foreach (CanvasViewModel canvasViewModel3 in constructedVms)
            {
                if (canvasViewModel3.IsActive)
                    this.ActiveCanvas = canvasViewModel3;
            }
            if (this.ActiveCanvas == null)
                this.ActiveCanvas = constructedVms.FirstOrDefault();
            foreach (CanvasViewModel canvasViewModel6 in constructedVms)
            {
                bool isActive = ReferenceEquals(canvasViewModel6, this.ActiveCanvas);
                if (canvasViewModel6.IsActive != isActive)
                    canvasViewModel6.IsActive = isActive;
            }
            Breadcrumbs.Drop("UI", "Crossfade.VmSwapDone");
            // Preview activation and et run only when the active canvas has a non-empty render id.
            plan.h = (this.ActiveCanvas as CanvasViewModel)?.RenderCanvasId;
            if (!string.IsNullOrEmpty(plan.h))
            {
                this.multiCanvasRenderService.SetActiveForPreview(plan.h);
                this.et(plan.h);
            }
            Breadcrumbs.Drop("UI", "Crossfade.PreviewActivated");
            // plan.c is started in the background and is not awaited.
            this.Services.BackgroundWork.Run(new Action(plan.c));
            this.allowWithoutCanvas = true;
            this.fa();
            this.d();
            // The restoration list and the non-active canvas list are taken before
            // ResetOnUiThreadAsync. The restorations are filtered through plan.d only after the
            // reset finishes.
            List<ParamRestoration> restorations = this.eu();
            List<CanvasViewModel> nonActiveCanvases = this.Canvases.OfType<CanvasViewModel>().Where(new Func<CanvasViewModel, bool>(plan.i.b)).ToList();
            string trc1 = "UI";
            string task3 = "Crossfade.ParamPlanBuilt";
            Breadcrumbs.Drop(trc1, task3, $"restorations={restorations?.Count ?? 0} nonActive={nonActiveCanvases.Count}");
            Breadcrumbs.Drop("UI", "Crossfade.AwaitReloadFixtures");
            await this.ResetOnUiThreadAsync().ConfigureAwait(true);
            List<ParamRestoration> list4 = restorations.Where(new Func<ParamRestoration, bool>(plan.d)).ToList();
            // isReloadingScene is raised only around ev and is lowered in finally even if ev
            // throws.
            this.isReloadingScene = true;
            try
            {
                this.ev(list4);
            }
            finally
            {
                this.isReloadingScene = false;
            }
            Breadcrumbs.Drop("UI", "Crossfade.ParamRestoreApplied", $"applied={list4.Count}");
            foreach (CanvasViewModel canvasViewModel7 in nonActiveCanvases)
            {
                string str = canvasViewModel7.RenderCanvasId;
                // Non-active canvases that were morphed are skipped. A canvas with a null or empty
                // render id is never in plan.g, so ex still receives it.
                if (str == null || !plan.g.Contains(str))
                    this.ex(canvasViewModel7);
            }
            Breadcrumbs.Drop("UI", "Crossfade.NonActivePushDone", $"canvases={nonActiveCanvases.Count}");
            if (!string.IsNullOrEmpty(plan.h))
            {
                // Forces the active canvas to full alpha when it is below 1.0 and either no
                // transition is in flight or plan.e matches a morph pair. For example, alpha 0.400
                // with no transition in flight is set to 1.0, while an in-flight fade on a canvas
                // that plan.e does not match is left alone. The breadcrumb logs at most the first
                // 8 characters of the id.
                bool flag = morphPairs.Any(new Func<(CanvasViewModel, CanvasState), bool>(plan.e));
                double alpha = plan.juz.GetCanvasAlpha(plan.h);
                if (alpha < 1.0)
                {
                    bool morphInFlight = plan.juz.IsTransitionInFlight(plan.h);
                    if (!morphInFlight | flag)
                    {
                        Breadcrumbs.Drop("UI", "Crossfade.AlphaWedgeRecovery", $"id={plan.h.Substring(0, Math.Min(8, plan.h.Length))} alpha={alpha:F3} morph={flag} inFlight={morphInFlight}");
                        plan.juz.SetCanvasAlpha(plan.h, 1.0);
                    }
                }
            }
            session?.RecordEvent("Crossfade.Route.Complete", new
            {
                canvasCount = list.Count
            });
            Breadcrumbs.Drop("UI", "LoadCanvases.Crossfade.Complete");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception after the trace session starts is logged, recorded with its message
            // and reported as false. Changes already applied to Canvases or the render service
            // stay in place.
            this.UiLogger.LogException(ex);
            session?.RecordEvent("Crossfade.Route.Failed", new
            {
                reason = ex.Message
            });
            return false;
        }
        finally
        {
            // Also runs on the early return inside the construction loop, so kr is lowered and the
            // thread state reads Idle after every attempt that reached the try block.
            this.kr = false;
            CrashDetection.ThreadState("Idle");
        }
    }
}
