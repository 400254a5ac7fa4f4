/*
 * Deletes, duplicates and lock-toggles patched fixtures, and builds the custom fixture dialog and
 * node list. Deleting drops locked fixtures and reports them, unsubscribes the rest, then runs an
 * unpatch bundle through the command manager so it can be undone. Duplicating measures the
 * selection's address footprint and finds free space for each copy in turn. It clones the records
 * with new ids, addresses, colours and LED strip ids, then patches them as one undoable bundle and
 * selects the new fixtures. Both delete and duplicate call SaveBanksAndFixtures only after their
 * command has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Diagnostics;
using RALBENOR.Commands.Mutations;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Services;
using RALBENOR.Data.Utils;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Rendering;
using RALBENOR.Utils;
using RALBENOR.ViewModels.Show;
using Avalonia.Threading;
using System.Reactive;
using FixturePresenter = RALBENOR.ViewModels.Show.FixturePresenter;
using CustomFixtureDialogViewModel = RALBENOR.Dialogs.CustomFixtureDialogViewModel;
using RalvoVo.Contracts.Analytics;
using ReactiveUI;

namespace RALBENOR.ViewModels
{
    public partial class FixturesViewModel : RalbenorBaseViewModel, IFixturesViewModel, IFixturePatcher
    {
        /// <summary>
        /// An empty list returns true without any check. Otherwise the locks are toggled only when
        /// CanChangeFixtureLocksAsync allows it. The input is turned into a list once, so the check
        /// and the toggle see the same fixtures.
        /// </summary>
        private async Task<bool> CanChangeLockForFixturesAsync(IEnumerable<FixturePresenter> fixtures)
        {
            Guard.IsNotNull(fixtures, nameof(fixtures));
            var entries = fixtures.ToList();
            if (entries.Count == 0)
            {
                return true;
            }

            var canChange = await CanChangeFixtureLocksAsync(entries);

            if (!canChange)
            {
                return false;
            }

            // Off the UI thread, the toggle is sent to the UI thread, and a TaskCompletionSource
            // passes its completion or exception back. This lets the caller still await the toggle
            // and see any failure it raises.
            if (!TimingProvider.CheckUiThread())
            {
                var completion = new TaskCompletionSource<bool>();
                TimingProvider.ExecuteInUIThread(async () =>
                {
                    try
                    {
                        await ToggleFixtureLocksAsync(entries);
                        completion.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        completion.SetException(ex);
                    }
                });
                await completion.Task.ConfigureAwait(false);
            }
            else
            {
                await ToggleFixtureLocksAsync(entries);
            }

            return true;
        }

        public async Task DeleteSelectedFixturesPressedAsync(List<FixturePresenter> fixtures)
        {
            var store = Services.FixtureStore;
            // Locked fixtures are never deleted. They are reported with a one or many message and
            // filtered out, and if nothing remains the method returns before any unsubscribe,
            // command or save.
            var lockedFixtures = GetLockedFixtures(fixtures);
            if (lockedFixtures.Count > 0)
            {
                var messageKey = lockedFixtures.Count == 1
                    ? "DeleteLockedFixturesMessageOne"
                    : "DeleteLockedFixturesMessageMany";

                Services.NotificationService.Notify(new AppNotification(
                    Localization.FindLocalizedStringOrReturnTheKey("DeleteLockedFixturesTitle"),
                    string.Format(
                        Localization.FindLocalizedStringOrReturnTheKey(messageKey),
                        lockedFixtures.Count
                    ),
                    NotificationLevel.Error));

                // This assigns a new list, so the list the caller passed in is not changed.
                fixtures = fixtures.Where(f => !lockedFixtures.Contains(f)).ToList();
                if (fixtures.Count == 0)
                {
                    return;
                }
            }

            foreach (var fixture in fixtures)
            {
                UnsubscribeFixtureForDelete(fixture);
            }

            // The unpatch is built from the store's current state and runs as a BundleUndoCommand,
            // so the deletion is undoable. Saving waits until the command completes.
            var bundle = UnpatchFixturesBundle.For(
                store.Current,
                fixtures.Select(f => f.FixtureId)
            );

            await _commandManager.ExecuteAsync(new BundleUndoCommand(Services.Dispatcher, bundle));
            SaveBanksAndFixtures();
        }

        public async Task DuplicateSelectedFixturesPressedAsync(int amount)
        {
            var sourceUnsorted = SelectedFixtures.ToArray();
            if (sourceUnsorted.Length == 0)
            {
                return;
            }

            // Requested amounts are clamped to the range 1 to 99, for example 0 becomes 1 and 150
            // becomes 99.
            amount = Math.Clamp(amount, 1, 99);

            var minAddress = sourceUnsorted.Min(f => f.Record.AbsoluteStartAddress);
            var maxAddress = sourceUnsorted.Max(f => f.Record.AbsoluteEndAddress);
            // Footprint spans the selection from its first start to its last end address, e.g. a
            // fixture at 10 and a 4-channel one at 40 give 34 channels.
            var groupFootprint = maxAddress - minAddress + 1;

            var newRecords = new List<FixtureRecord>();
            var newFixtureIds = new List<Guid>();
            var clonePairs = new List<(FixtureRecord source, FixtureRecord clone)>();
            // Each copy searches onward from the highest end of the previous block, so copies
            // are placed after the originals and after one another rather than reusing earlier
            // gaps.
            int searchFrom = maxAddress;

            for (int copyIndex = 0; copyIndex < amount; copyIndex++)
            {
                // A result of -1 means no free block of the footprint's size was found. The loop
                // stops and keeps the copies already placed, so fewer copies than requested may be
                // made.
                int freeStart = FindFreeSpaceOffset(groupFootprint, searchFrom);
                if (freeStart == -1)
                {
                    break;
                }

                var copyRecords = new List<FixtureRecord>();
                foreach (var source in sourceUnsorted)
                {
                    // Each fixture keeps its offset within the group. With minAddress 10 and
                    // freeStart 40, a fixture starting at 13 has relative 3 and lands at absolute
                    // 44.
                    int relative = source.Record.AbsoluteStartAddress - minAddress;
                    int newAbsoluteStart = freeStart + relative + 1;

                    // Absolute addresses are 1-based, and subtracting 1 before dividing keeps a
                    // universe's last channel in that universe. With a universe size of 512,
                    // address 512 gives universe 1 channel 512, and 513 gives universe 2 channel
                    // 1.
                    ushort newUniverse = (ushort)((newAbsoluteStart - 1) / AppConstraints.UniverseSize + 1);
                    ushort newStartChannel = (ushort)((newAbsoluteStart - 1) % AppConstraints.UniverseSize + 1);

                    var color = ConstColors.Instance.GetRandomColor();
                    // The clone gets fresh ids from CloneWithNewIds, and the with expression then
                    // sets its new universe, channel and a random colour.
                    var recordWithNewIds = source.Record.CloneWithNewIds() with
                    {
                        Universe = newUniverse,
                        StartChannel = newStartChannel,
                        Color = color.ToUInt32()
                    };

                    copyRecords.Add(recordWithNewIds);
                }

                // Records in this copy that carry the same non-empty strip id are given one shared
                // new id. The map is rebuilt for every copy block, so each copy gets strip ids of
                // its own. Records with an empty strip id are left unchanged.
                var clonedStripForSource = new Dictionary<Guid, Guid>();
                for (int sourceIndex = 0; sourceIndex < copyRecords.Count; sourceIndex++)
                {
                    var originalStripId = copyRecords[sourceIndex].LedStripId;
                    if (originalStripId != Guid.Empty)
                    {
                        if (!clonedStripForSource.TryGetValue(originalStripId, out var clonedStripId))
                        {
                            clonedStripId = Guid.NewGuid();
                            clonedStripForSource[originalStripId] = clonedStripId;
                        }

                        copyRecords[sourceIndex] = copyRecords[sourceIndex] with { LedStripId = clonedStripId };
                    }

                    // The indexes match because copyRecords was filled in sourceUnsorted order.
                    // Each pair links a source record to its clone for the clone map and placement
                    // below.
                    clonePairs.Add((sourceUnsorted[sourceIndex].Record, copyRecords[sourceIndex]));
                }

                newRecords.AddRange(copyRecords);
                newFixtureIds.AddRange(copyRecords.Select(r => r.Id));
                searchFrom = copyRecords.Max(r => r.AbsoluteEndAddress);
            }

            // If even the first copy found no space, nothing is patched, selected, saved or
            // tracked.
            if (newRecords.Count == 0)
            {
                return;
            }

            var fixtureClonePlacesMap = FixtureCloneMapBuilder.Build(
                clonePairs,
                Services.VisualiserWidthOf);
            // Positions stay null when no VisualiserPlacing service is set, and the bundle
            // receives that null.
            var positions = Services.VisualiserPlacing?.PlacesForCopies(clonePairs);

            await _commandManager.ExecuteAsync(new BundleUndoCommand(Services.Dispatcher,
                new PatchFixturesBundle(newRecords, null, fixtureClonePlacesMap, positions)));

            // The new fixtures become the selection and DuplicateAmount resets to 1. The duplicate
            // command's can-execute state is then refreshed.
            ApplyFixtureSelection(newFixtureIds, false);

            DuplicateAmount = 1;
            
            SaveBanksAndFixtures();
            
            RaiseDuplicateSelectedFixturesCommandCanExecute();
            
            // total_created can be lower than source_count times amount when free space ran out
            // partway.
            TrackFaderGroupEvent(AnalyticsEvents.FixtureDuplicated, "patch", new Dictionary<string, object>
            {
                ["source_count"] = sourceUnsorted.Length,
                ["amount"] = amount,
                ["total_created"] = newFixtureIds.Count
            });
        }

        /// <summary>
        /// The dialog opens with the fixtures found by name for this definition, and its result is
        /// handled with true as the second argument. ConfigureAwait(true) resumes on the captured
        /// context.
        /// </summary>
        private async Task OpenCustomFixtureDialogAsync(CustomFixtureV2 fixture, CancellationToken cancellationToken)
        {
            var dialogVm = await Services.DialogManager.ShowCustomFixtureDialogAsync(
                CustomFixtureProvider,
                FindFixturesByName(fixture),
                cancellationToken
            ).ConfigureAwait(true);

            await HandleCustomFixtureDialogResultAsync(
                dialogVm,
                true,
                cancellationToken
            ).ConfigureAwait(true);
        }

        /// <summary>
        /// Older custom fixtures come first, each as its own node from the async provider call. The
        /// version 2 groups are appended after them.
        /// </summary>
        private async Task<IEnumerable<Node>> GetCustomFixtureNodesAsync(CancellationToken cancellationToken)
        {
            var nodes = new List<Node>();

            var customFixtures = await CustomFixtureProvider.GetAllFixturesAsync(cancellationToken).ConfigureAwait(false);
            foreach (var fixture in customFixtures)
            {
                var node = CustomFixtureProvider.CreateCustomFixtureNode(fixture);
                nodes.Add(node);
            }

            var customFixturesV2 = CustomFixtureProvider.GetAllFixturesV2();
            // Version 2 definitions sharing a name (the modes of one family) are grouped under
            // one node named by it, while older definitions each get their own node.
            var groupedNodes = customFixturesV2
                .GroupBy(f => f.Name)
                .Select(g => new Node(g.ToList())
                {
                    Name = g.Key
                });

            nodes.AddRange(groupedNodes);

            return nodes;
        }
    }
}
