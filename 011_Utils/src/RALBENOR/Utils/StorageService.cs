using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Store;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Interfaces;
using RALBENOR.Utils.RecycleBin;
using Serilog;

namespace RALBENOR.Utils
{
    using Program = RALBENOR.Data.Models.Program;

    /// <summary>
    /// Storage service for loading and saving data.
    /// </summary>
    public class StorageService : IStorageService, IService, IDisposable
    {
        // Serialises every serializer touch (deserialize, write, commit) so that
        // concurrent save and load paths wait their turn instead of colliding on
        // the same Show files.
        private static readonly object _busLock = new();

        private readonly IRecycleBinQueue _recycleBin;
        private readonly IRalbenorLogger _logger;

        private readonly IFilesystemProvider _filesystemProvider;

        private readonly bool _isInitialized;

        private System.Xml.XmlWriterSettings _xmlWriterSettings;

        private readonly IShowStateSanitizer _sanitizer;

        // Folder name where deleted Shows wait for the Recycle Bin once their files
        // on disk have been set aside. Hidden from the Show lists the same way the
        // "_backups" folder is.
        internal const string TrashFolderName = ".ralbenor-trash";

        public StorageService(IShowStateSanitizer sanitizer,
                IFilesystemProvider filesystemProvider,
                IRalbenorLogger logger,
                IRecycleBinQueue recycleBin)
            {
                Guard.IsNotNull(sanitizer);
                Guard.IsNotNull(filesystemProvider);
                Guard.IsNotNull(logger);
                Guard.IsNotNull(recycleBin);

                _sanitizer = sanitizer;
                _filesystemProvider = filesystemProvider;
                _logger = logger;
                _recycleBin = recycleBin;
            }

        private IRecycleBinQueue RecycleBin => _recycleBin;

        /// <summary>
        /// Stops the save pipeline from writing to — or moving a folder onto — a
        /// Show that is on its way to the Recycle Bin.
        /// </summary>
        private void GuardShelvedBank(string path, string operation)
        {
            // Only a path the Recycle Bin queue reports as pending is blocked. Every other path
            // returns at once.
            if (!RecycleBin.IsPending(path))
            {
                return;
            }

            var detail = operation + ": '" + path +
                         "' is on its way to the Recycle Bin, so nothing was written to it.";
            // The stray write is logged as an exception and then thrown as an IOException, so
            // callers that already handle I/O failures catch it like any other failed save.
            _logger.LogException(new InvalidOperationException("Bug: " + detail));
            throw new IOException(detail);
        }

        private IRalbenorLogger Logger => _logger;
        private IFilesystemProvider FilesystemProvider => _filesystemProvider;

        public bool IsInitialized => _isInitialized;

        private XmlWriterSettings XmlWriterSettings
        {
            get => _xmlWriterSettings;
            set => _xmlWriterSettings = value;
        }
        public IShowStateSanitizer Sanitizer { get => _sanitizer; }

        /// <summary>
        /// Initializes the storage service.
        /// </summary>
        public void Initialize()
        {
            XmlWriterSettings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 };
        }

        /// <summary>
        /// Loads bank states for the specified show.
        /// </summary>
        /// <param name="showName">The show name to load banks from</param>
        /// <param name="logger">Logger instance</param>
        /// <returns>Collection of bank states</returns>
        public List<BankState> LoadBanks(string showName, IRalbenorLogger logger)
        {
            return LoadBanksCore(showName, logger)
                .Select(b => ConvertToBankState(b, logger))
            .ToList();
        }

        private List<Bank> LoadBanksCore(string showName, IRalbenorLogger logger)
        {
            var result = new List<Bank>();
            var showFile = Path.Combine(AppConstraints.ShowsPath, showName);
            Log.Debug("LoadBanks check folder=" + showFile);

            // A Show folder that has vanished (moved, renamed or deleted outside
            // RALBENOR) must say so loudly rather than report "no banks".
            if (!Directory.Exists(showFile))
            {
                // Windows cannot open a folder name with a leading or trailing space by path, so
                // Directory.Exists is false even though the folder is visible.
                var missing = $"Show folder for '{showName}' could not be opened at '{showFile}'. " +
                              "It may have been moved, renamed or deleted outside RALBENOR. If the folder is " +
                              "visible on disk, check for a leading or trailing space in its name — " +
                              "Windows cannot open such a folder by path.";
                logger?.LogInfo(missing);
                Log.Debug(missing);
                throw new DirectoryNotFoundException(missing);
            }

            // Only direct subfolders holding a bank.xml are Banks. Nested folders are not
            // searched, and other subfolders are ignored.
            foreach (var directory in Directory.GetDirectories(showFile))
            {
                var bankPath = Path.Combine(directory, "bank.xml");
                logger?.LogInfo("bankPath: " + bankPath);
                if (File.Exists(bankPath))
                {
                    // The folder name overrides any Name stored in the file, so a folder renamed
                    // on disk renames the Bank.
                    result.Add(DeserializeOrThrow<Bank>(bankPath) with { Name = Path.GetFileName(directory) });
                    Log.Debug("LoadBank path=" + bankPath);
                }
            }

            return result;
        }

        /// <summary>
        /// Makes sure a Bank's folder is spelled exactly as the Bank's name.
        /// </summary>
        /// <remarks>
        /// Folder names that differ only in letter case resolve to the same folder,
        /// so an existing folder whose name matches the Bank's only up to case is
        /// renamed to the Bank's exact spelling.
        /// </remarks>
        private static void NormalizeDuplicateNamedBankFolder(string bankFolderPath)
        {
            var parent = Path.GetDirectoryName(bankFolderPath);
            var canonicalName = Path.GetFileName(bankFolderPath);

            // A missing Show folder is left for CreateDirectory in the caller to create.
            if (parent == null || !Directory.Exists(parent))
            {
                return;
            }

            // Only ever fix a case difference.
            var existing = Directory.GetDirectories(parent)
                .Select(Path.GetFileName)
                .FirstOrDefault(name => FolderNames.Comparer.Equals(name, canonicalName)
                                        && !string.Equals(name, canonicalName, StringComparison.Ordinal));

            if (existing != null)
            {
                // The move targets the Bank's exact spelling. When the names differ only by case,
                // this is a case rename of the same folder.
                Directory.Move(Path.Combine(parent, existing), bankFolderPath);
            }
        }

        /// <summary>
        /// Saves a bank state for the specified show.
        /// </summary>
        /// <param name="bankState">The bank state to save</param>
        /// <param name="showName">The show name</param>
        public void SaveBank(BankState bankState, string showName)
        {
            var bank = ConvertToBank(bankState);

            var showFolder = Path.Combine(AppConstraints.ShowsPath, showName);
            // The check runs on the Show folder before any Bank folder is normalised or created
            // inside it.
            GuardShelvedBank(showFolder, nameof(SaveBank));

            var bankFolder = Path.Combine(AppConstraints.ShowsPath, showName, bank.Name);
            // Normalisation must run before CreateDirectory. Otherwise CreateDirectory would reuse
            // the differently cased folder and leave its spelling unchanged.
            NormalizeDuplicateNamedBankFolder(bankFolder);
            Directory.CreateDirectory(bankFolder);

            var bankPath = Path.Combine(bankFolder, "bank.xml");

            Log.Debug("SaveBank Show path: " + bankPath);
            var tempDir = Path.Combine(GetTempFolderPath(), "bank.xml");

            // The bank is written into a fresh temp folder first and then copied
            // over, so a partial write is never observed by another caller.
            lock (_busLock)
            {
                Serialize(bank, tempDir);
                System.IO.File.Copy(tempDir, bankPath, overwrite: true);
            }
        }

        #region Show Getters And Setters

        private static Oscillator ConvertToOscillator(OscillatorState oscillator)
        {
            Guard.IsNotNull(oscillator);

            var fadersIds = oscillator.FadersIds.ToArray();

            return new Oscillator
            {
                Id = oscillator.Id,
                Amount = oscillator.Amount,
                Chase = oscillator.Chase,
                FadersIds = fadersIds,
                Func = oscillator.Func,
                IsRunning = oscillator.IsRunning,
                Name = oscillator.Name,
                Phase = oscillator.Phase,
                Shape = oscillator.Shape,
                Speed = oscillator.Speed,
                BaseName = oscillator.BaseName,
            };
        }

        private static OscillationManager ConvertToOscillationManager(OscillationManagerState oscillationManager)
        {
            Guard.IsNotNull(oscillationManager);

            var oscillators = oscillationManager.Oscillators.Select(ConvertToOscillator).ToArray();

            return new OscillationManager
            {
                Oscillators = oscillators
            };
        }

        private Program ConvertToProgram(ProgramState program)
        {
            Guard.IsNotNull(program);

            var canvasStates = program.CanvasStates.Select(CanvasStore.FromState).ToArray();
            var automations = program.ProgramAutomations.Select(AutomationMappingStore.FromMapping).ToArray();

            return new Program
            {
                FadeIn = program.FadeIn,
                GroupManager = ConvertToOscillationManager(program.GroupManager),
                Name = program.Name,
                Order = program.Order,
                States = program.States.ToArray(),
                VirtualDimmerValues = program.VirtualDimmerValues.Select(kvp => new VirtualDimmerStore
                {
                    FixtureId = kvp.Key,
                    Value = kvp.Value
                }).ToArray(),
                Canvases = canvasStates,
                Automations = automations,
                MidiEventType = program.MidiEventType,
                MidiEventChannel = program.MidiEventChannel,
                MidiEventId = program.MidiEventId,
                PaletteLinks = PaletteLinkStore.FromState(program.PaletteLinks),
            };
        }

        private ProgramState ConvertToProgramState(Program program)
        {
            Guard.IsNotNull(program);
            return new ProgramState(program);
        }

        private Bank ConvertToBank(BankState bank)
        {
            Guard.IsNotNull(bank);

            var programs = bank.Programs.Select(ConvertToProgram).ToArray();

            return new Bank
            {
                Autorun = bank.Autorun,
                Looped = bank.Looped,
                Name = bank.Name,
                Order = bank.Order,
                Patching = bank.Patching,
                Programs = programs
            };
        }

        private BankState ConvertToBankState(Bank bank, IRalbenorLogger? logger)
        {
            Guard.IsNotNull(bank);

            logger?.LogInfo("ConvertToBankState. Bank: " + bank.Name);

            var programs = bank.Programs.Select(ConvertToProgramState).ToImmutableList().WithValueSemantics();

            return new BankState
            {
                Autorun = bank.Autorun,
                Looped = bank.Looped,
                Name = bank.Name,
                Order = bank.Order,
                Patching = bank.Patching,
                Programs = programs
            };
        }

        private FixtureFaderState ConvertToFaderState(Fader fader)
        {
            Guard.IsNotNull(fader);

            return new FixtureFaderState()
            {
                BandIndex = fader.BandIndex,
                DmxAddress = fader.DmxAddress,
                Id = fader.Id,
                Inverted = fader.Inverted,
                IsLocked = fader.IsLocked,
                MappingName = fader.MappingName,
                Maximum = fader.Maximum,
                MidiEventChannel = fader.MidiEventChannel,
                MidiEventId = fader.MidiEventId,
                MidiEventType = fader.MidiEventType,
                Minimum = fader.Minimum,
                Settings = DmxChannelConfigState.ConvertToState(fader.Settings),
                SoundAttack = fader.SoundAttack,
                SoundLevel = fader.SoundLevel,
                SoundRelease = fader.SoundRelease,
                UserValue = fader.UserValue,
                Value = fader.Value,
                VstId = fader.VstId,
            };
        }

        private Fader ConvertToFader(FixtureFaderState fader)
        {
            Guard.IsNotNull(fader);

            return new Fader()
            {
                BandIndex = fader.BandIndex,
                DmxAddress = fader.DmxAddress,
                Id = fader.Id,
                Inverted = fader.Inverted,
                IsLocked = fader.IsLocked,
                MappingName = fader.MappingName,
                Maximum = fader.Maximum,
                MidiEventChannel = fader.MidiEventChannel,
                MidiEventId = fader.MidiEventId,
                MidiEventType = fader.MidiEventType,
                Minimum = fader.Minimum,
                Settings = DmxChannelConfigState.ConvertToModel(fader.Settings),
                SoundAttack = fader.SoundAttack,
                SoundLevel = fader.SoundLevel,
                SoundRelease = fader.SoundRelease,
                UserValue = fader.UserValue,
                Value = fader.Value,
                VstId = fader.VstId,
            };
        }

        /// <summary>
        /// Converts FixtureGroup to FixtureGroupState.
        /// </summary>
        /// <param name="fixtureGroup">The fixture group to convert</param>
        /// <param name="logger">Logger instance</param>
        /// <returns>Fixture group state</returns>
        public FixtureGroupState ConvertToFixtureGroupState(FixtureGroup fixtureGroup, IRalbenorLogger logger)
        {
            Guard.IsNotNull(fixtureGroup);

            var faders = fixtureGroup.Faders.Select(ConvertToFaderState)
                .ToImmutableList().WithValueSemantics();

            return new FixtureGroupState()
            {
                Color = fixtureGroup.Color,
                DmxAddress = fixtureGroup.DmxAddress,
                DmxAddressTitle = fixtureGroup.DmxAddressTitle,
                Faders = faders,
                FixtureName = fixtureGroup.FixtureName,
                FixtureOriginalName = fixtureGroup.FixtureOriginalName,
                FixtureSize = fixtureGroup.FixtureSize,
                Guid = fixtureGroup.Guid,
                Id = fixtureGroup.Id,
                DatabaseId = fixtureGroup.DatabaseId,
                IsFavourite = fixtureGroup.IsFavourite,
                Manufacturer = fixtureGroup.Manufacturer,
                Mode = fixtureGroup.Mode,
                LedStripId = fixtureGroup.LedStripId,
            };
        }

        /// <summary>
        /// Converts FixtureGroupState to FixtureGroup.
        /// </summary>
        /// <param name="fixtureGroupState">The fixture group state to convert</param>
        /// <returns>Fixture group</returns>
        public FixtureGroup ConvertToFixtureGroup(FixtureGroupState fixtureGroupState)
        {
            Guard.IsNotNull(fixtureGroupState);

            var faders = fixtureGroupState.Faders.Select(ConvertToFader).ToArray();

            // A Fixture with no Faders makes the whole save throw before any file is moved into
            // the Show.
            if (faders.Length == 0)
                throw new InvalidDataException("Saving Fixture Group with empty Faders");

            return new FixtureGroup()
            {
                Color = fixtureGroupState.Color,
                DmxAddress = fixtureGroupState.DmxAddress,
                DmxAddressTitle = fixtureGroupState.DmxAddressTitle,
                Faders = faders,
                FixtureName = fixtureGroupState.FixtureName,
                FixtureOriginalName = fixtureGroupState.FixtureOriginalName,
                FixtureSize = fixtureGroupState.FixtureSize,
                Guid = fixtureGroupState.Guid,
                DatabaseId = fixtureGroupState.DatabaseId,
                Id = fixtureGroupState.Id,
                IsFavourite = fixtureGroupState.IsFavourite,
                Manufacturer = fixtureGroupState.Manufacturer,
                Mode = fixtureGroupState.Mode,
                LedStripId = fixtureGroupState.LedStripId,
            };
        }

        private FixturesLogicalGroupState ConvertToFixturesLogicalGroupState(FixturesLogicalGroup fixturesLogicalGroup)
        {
            Guard.IsNotNull(fixturesLogicalGroup);
            var fixtures = fixturesLogicalGroup.Fixtures.ToImmutableList().WithValueSemantics();

            return new FixturesLogicalGroupState()
            {
                Fixtures = fixtures,
                Id = fixturesLogicalGroup.Id,
                Name = fixturesLogicalGroup.Name,
                IsSelected = fixturesLogicalGroup.IsSelected,
                GroupColor = fixturesLogicalGroup.GroupColor,
                OrderPicked = fixturesLogicalGroup.OrderPicked
            };
        }

        private FixturesLogicalGroup ConvertToFixturesLogicalGroup(FixturesLogicalGroupState fixturesLogicalGroupState)
        {
            Guard.IsNotNull(fixturesLogicalGroupState);

            return new FixturesLogicalGroup()
            {
                Fixtures = fixturesLogicalGroupState.Fixtures.ToArray(),
                Id = fixturesLogicalGroupState.Id,
                Name = fixturesLogicalGroupState.Name,
                IsSelected = fixturesLogicalGroupState.IsSelected,
                GroupColor = fixturesLogicalGroupState.GroupColor,
                OrderPicked = fixturesLogicalGroupState.OrderPicked
            };
        }

        #endregion

        #region Top Level Show Management

        /// <summary>
        /// Loads a complete show by name.
        /// </summary>
        /// <param name="showName">The show name to load</param>
        /// <param name="logger">Optional logger instance</param>
        /// <returns>The loaded Show</returns>
        public Show LoadShow(string showName, IRalbenorLogger? logger = null)
        {
            var showFolderPath = AppConstraints.ShowsPath;

            var path = FilesystemProvider.CombinePath(showFolderPath, showName);

            // Initial show
            var result = new Show
            {
                Name = showName
            };

            result = LoadFixtures(result, logger, path);
            result = LoadGroups(result, path);
            result = LoadOutputSettings(result, path);
            result = LoadVideoScenes(result, path);
            result = Sanitizer.SanitizeShow(result);

            return result;
        }

        /// <summary>
        /// Loads output settings for a show from the specified path.
        /// Returns an immutable record with output settings if the file exists, otherwise returns the original show unchanged.
        /// </summary>
        /// <param name="show">The original show</param>
        /// <param name="showPath">The path to the show folder</param>
        /// <returns>Immutable record with output settings, or original if no file exists</returns>
        public Show LoadOutputSettings(Show show, string showPath)
        {
            var result = show;
            var outputSettingsPath = GetOutputSettingsPath(showPath);

            if (FilesystemProvider.CheckFileExists(outputSettingsPath))
            {
                var importedOutputSettings = DeserializeOrThrow<OutputConfig[]>(outputSettingsPath);
                if (importedOutputSettings != null)
                {
                    result = show with { OutputSettings = importedOutputSettings.ToImmutableList().WithValueSemantics() };
                }
            }

            return result;
        }

        /// <summary>
        /// Loads video scenes for a show from the specified path.
        /// Returns an immutable record with video scenes if the file exists, otherwise returns the original show unchanged.
        /// </summary>
        /// <param name="show">The original show</param>
        /// <param name="showPath">The path to the show folder</param>
        /// <returns>Immutable record with video scenes, or original if no file exists</returns>
        public Show LoadVideoScenes(Show show, string showPath)
        {
            var result = show;
            var videoScenesPath = GetVideoScenesPath(showPath);

            if (FilesystemProvider.CheckFileExists(videoScenesPath))
            {
                var importedVideoScenes = DeserializeOrThrow<VideoSceneDescriptionStore[]>(videoScenesPath);
                if (importedVideoScenes != null)
                {
                    result = show with { VideoScenes = importedVideoScenes.ToImmutableList().WithValueSemantics() };
                }
            }

            return result;
        }

        /// <summary>
        /// Loads fixtures for a show from the specified path.
        /// Returns an immutable record with fixtures if the fixtures file exists, otherwise returns the original show unchanged.
        /// </summary>
        /// <param name="result">The original show</param>
        /// <param name="logger">Logger instance</param>
        /// <param name="showPath">The path to the show folder</param>
        /// <returns>Immutable record with fixtures, or original if no fixtures file exists</returns>
        public Show LoadFixtures(Show result, IRalbenorLogger? logger, string showPath)
        {
            var loadFixturesPath = GetFixturesStoragePath(showPath);

            var isExistsFixtures = FilesystemProvider.CheckFileExists(loadFixturesPath);

            logger?.LogInfo($"{nameof(LoadShow)}: {result.Name}. {loadFixturesPath}");

            if (isExistsFixtures)
            {
                // A missing file leaves Fixtures as they were. An existing file always replaces
                // them, even with an empty list.
                var fixtures = DeserializeOrThrow<List<FixtureGroup>>(loadFixturesPath)
                    ?.Select(f => ConvertToFixtureGroupState(f, logger))
                    .ToArray() ?? Array.Empty<FixtureGroupState>();

                result = result with { Fixtures = fixtures.ToImmutableList().WithValueSemantics() };
            }

            return result;
        }

        /// <summary>
        /// Loads groups for a show from the specified path.
        /// Returns an immutable record with groups if the groups file exists, otherwise returns the original show unchanged.
        /// </summary>
        /// <param name="result">The original show</param>
        /// <param name="showPath">The path to the show folder</param>
        /// <returns>Immutable record with groups, or original if no groups file exists</returns>
        public Show LoadGroups(Show result, string showPath)
        {
            var groupsStoragePath = GetGroupsStoragePath(showPath);

            var isExistsGroups = FilesystemProvider.CheckFileExists(groupsStoragePath);

            if (isExistsGroups)
            {
                var groups = DeserializeOrThrow<List<FixturesLogicalGroup>>(groupsStoragePath)
                    .Select(ConvertToFixturesLogicalGroupState);

                // Select never returns null, so this branch is taken whenever the groups file
                // exists. DeserializeOrThrow throws for an unreadable file.
                if (groups is not null)
                {
                    result = result with { Groups = groups.ToImmutableList().WithValueSemantics() };
                }
            }

            return result;
        }

        /// <summary>
        /// Loads the exact automation mappings for a show.
        /// </summary>
        private ImmutableListWithValueSemantics<AutomationMapping> LoadAutomations(string showPath)
        {
            var storagePath = GetAutomationStoragePath(showPath);
            if (!FilesystemProvider.CheckFileExists(storagePath))
            {
                // A Show without an automation file loads with no mappings rather than failing.
                return new ImmutableListWithValueSemantics<AutomationMapping>();
            }

            // The root element tells the current format apart from the legacy one.
            bool isNewFormat;
            try
            {
                using (var fileStream = new System.IO.FileStream(storagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                using (var reader = System.Xml.XmlReader.Create(fileStream))
                {
                    // MoveToContent skips the XML declaration and leading whitespace, so LocalName
                    // is the root element's name. Any other root is read as the legacy route
                    // array.
                    isNewFormat = reader.MoveToContent() == System.Xml.XmlNodeType.Element
                                 && reader.LocalName == "ArrayOfAutomationMappingStore";
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be probed fails the load the same way an undeserializable one
                // does.
                throw new ShowFileUnreadableException(storagePath, ex);
            }

            if (isNewFormat)
            {
                var stores = DeserializeOrThrow<AutomationMappingStore[]>(storagePath);
                Log.Debug($"Loaded {stores.Length} automation mappings (new format)");
                return stores.Select(static s => s.ToMapping()).ToImmutableList().WithValueSemantics();
            }

            // Migration from legacy AutomationRoute format
            var legacyRoutes = DeserializeOrThrow<AutomationRouteState[]>(storagePath);
            Log.Debug($"Migrating {legacyRoutes.Length} legacy automation routes to new format");
            var migrated = legacyRoutes
                .Select(MigrateLegacyRoute)
                .Where(m => m != null)
                .Cast<AutomationMapping>()
                .ToImmutableList()
                .WithValueSemantics();
            return migrated;
        }

        /// <summary>
        /// Migrates a legacy AutomationRouteState to the new AutomationMapping record format.
        /// Only migrates MIDI-sourced routes (legacy format was MIDI-only).
        /// </summary>
        private static AutomationMapping? MigrateLegacyRoute(AutomationRouteState route)
        {
            // Skip non-MIDI routes (legacy format was MIDI-only)
            if (route.EventType != AutomationRouteEventType.Midi)
            {
                return null;
            }

            // Parse MIDI channel (legacy used 1-based string)
            byte midiChannel = 0;
            if (!byte.TryParse(route.Channel, out midiChannel))
            {
                midiChannel = 0;
            }
            else
            {
                // Legacy channels were 1-based strings, so "1" becomes 0 and "16" becomes 15. A
                // stored "0" would give -1, which Math.Max raises back to 0. Text that is not a
                // byte, such as "abc", "-1" or "300", falls to channel 0 through the branch above.
                midiChannel = (byte)Math.Max(0, midiChannel - 1);
            }

            // Parse MIDI event from NoteControl string (e.g., "CC 21", "Note 60")
            var midiEventType = MidiEventType.None;
            byte midiEventId = 0;

            var noteControl = route.NoteControl?.Trim() ?? "";
            if (noteControl.StartsWith("CC ", StringComparison.OrdinalIgnoreCase))
            {
                midiEventType = MidiEventType.ControlChange;
                // byte.TryParse sets the id to 0 when it fails, so "CC x" or "CC 300" still
                // migrates as ControlChange with id 0. Only the prefix decides the event type. "CC
                // 21" gives ControlChange 21.
                byte.TryParse(noteControl.AsSpan(3), out midiEventId);
            }
            else if (noteControl.StartsWith("Note ", StringComparison.OrdinalIgnoreCase))
            {
                midiEventType = MidiEventType.Note;
                // The same applies here: "Note 60" gives Note 60, and an unparsable number after
                // "Note " leaves the id at 0.
                byte.TryParse(noteControl.AsSpan(5), out midiEventId);
            }

            // A route whose NoteControl has neither prefix, including an empty or null one, is
            // dropped. The Where clause in LoadAutomations then filters out the null.
            if (midiEventType == MidiEventType.None)
            {
                return null;
            }

            var targetKind = AutomatableKind.Unknown;
            var actionPath = route.ActionPath ?? "";
            // Group is tested first, so a path that contains both "Group" and "Control" becomes a
            // Group target. A path matching neither word stays Unknown and is still migrated.
            if (actionPath.Contains("Group", StringComparison.OrdinalIgnoreCase))
                targetKind = AutomatableKind.Group;
            else if (actionPath.Contains("Knob", StringComparison.OrdinalIgnoreCase) ||
                     actionPath.Contains("Control", StringComparison.OrdinalIgnoreCase))
                targetKind = AutomatableKind.Knob;

            return new AutomationMapping
            {
                TargetId = Guid.NewGuid(), // New GUID for migrated target
                TargetKind = targetKind,
                TargetName = route.ActionName ?? "Migrated",
                TargetPath = route.ActionPath ?? "Legacy",
                SourceType = AutomationSourceType.Midi,
                Midi = new MidiMappingData(midiEventType, midiChannel, midiEventId)
            };
        }

        /// <summary>
        /// Gets the fixtures storage path for a show.
        /// </summary>
        /// <param name="showPath">The show folder path</param>
        /// <returns>Full path to the fixtures file</returns>
        public string GetFixturesStoragePath(string showPath)
        {
            return Path.Combine(showPath, AppConstraints.ShowFixturesFilename);
        }

        public string GetGroupsStoragePath(string showPath)
        {
            return Path.Combine(showPath, AppConstraints.ShowGroupsFilename);
        }

        private static string GetAutomationStoragePath(string showPath)
        {
            return Path.Combine(showPath, AppConstraints.AutomationStorageFilename);
        }

        #region Rig layout

        private static string GetRigLayoutStoragePath(string showPath)
        {
            return Path.Combine(showPath, AppConstraints.RigLayoutFilename);
        }

        /// <summary>
        /// Reads the Show's rig-layout file, or returns null when the Show does not have one yet.
        /// </summary>
        private RigLayoutStore? LoadRigLayoutStore(string showPath)
        {
            var path = GetRigLayoutStoragePath(showPath);
            return FilesystemProvider.CheckFileExists(path)
                ? DeserializeOrThrow<RigLayoutStore>(path)
                : null;
        }

        /// <summary>
        /// Writes the rig-layout file into <paramref name="targetFolder"/> and returns its path.
        /// </summary>
        private string SaveRigLayout(bool useSharedRigLayout, RigLayoutState rigLayout, string targetFolder)
        {
            var path = GetRigLayoutStoragePath(targetFolder);
            Serialize(RigLayoutStore.FromState(useSharedRigLayout, rigLayout), path);
            return path;
        }

        #endregion

        #region Masters

        private static string GetMastersStoragePath(string showPath)
        {
            return Path.Combine(showPath, AppConstraints.MastersFilename);
        }

        /// <summary>
        /// Reads the Show's masters file, or returns null when there is not one.
        /// </summary>
        private MastersStore? LoadMastersStore(string showPath)
        {
            var path = GetMastersStoragePath(showPath);
            return FilesystemProvider.CheckFileExists(path)
                ? DeserializeOrThrow<MastersStore>(path)
                : null;
        }

        /// <summary>
        /// Saves the Show's masters into an existing Show folder.
        /// </summary>
        /// <param name="showName">The name of an existing Show.</param>
        /// <param name="masters">The state to save.</param>
        /// <remarks>
        /// A Show whose folder does not exist is left alone; no folder is created for it.
        /// </remarks>
        public void SaveShowMasters(string showName, MastersState masters)
        {
            ArgumentNullException.ThrowIfNull(masters);

            var showFolder = Path.Combine(AppConstraints.ShowsPath, showName);
            // Masters are only written into an existing Show. A missing folder returns before the
            // shelved check, so no folder is ever recreated here.
            if (!Directory.Exists(showFolder))
            {
                return;
            }

            GuardShelvedBank(showFolder, nameof(SaveShowMasters));

            var tempFolder = GetTempFolderPath();
            var tempFile = SaveMasters(masters, tempFolder);

            // The masters file is written to a temp folder first and then moved over the Show's
            // file.
            FilesystemProvider.Move(tempFile, GetMastersStoragePath(showFolder));
        }

        private string SaveMasters(MastersState masters, string targetFolder)
        {
            var path = GetMastersStoragePath(targetFolder);
            Serialize(MastersStore.FromState(masters), path);
            return path;
        }

        #endregion

        #region Visualiser layout

        private static string GetVisualiserLayoutStoragePath(string showPath)
        {
            return Path.Combine(showPath, AppConstraints.VisualiserLayoutFilename);
        }

        /// <summary>
        /// Reads the Show's visualiser-layout file, or returns null when it does not have one.
        /// </summary>
        private VisualiserLayoutStore? LoadVisualiserLayoutStore(string showPath)
        {
            var path = GetVisualiserLayoutStoragePath(showPath);
            return FilesystemProvider.CheckFileExists(path)
                ? DeserializeOrThrow<VisualiserLayoutStore>(path)
                : null;
        }

        /// <summary>
        /// Writes the visualiser-layout file into <paramref name="targetFolder"/> and returns its path.
        /// </summary>
        /// <returns>The written file, or null when the layout is empty and the Show has no such file yet.</returns>
        private string? SaveVisualiserLayout(VisualiserLayout layout, string showPath, string targetFolder)
        {
            // An empty layout only creates a file when the Show already has one. That lets an
            // existing file be cleared while a Show that never had a layout gets no file.
            if (layout.IsEmpty && !File.Exists(GetVisualiserLayoutStoragePath(showPath)))
            {
                return null;
            }

            var path = GetVisualiserLayoutStoragePath(targetFolder);
            Serialize(VisualiserLayoutStore.FromState(layout), path);
            return path;
        }

        #endregion

        #region Palettes

        private static string GetPaletteStoragePath(string showPath)
        {
            return Path.Combine(showPath, AppConstraints.PalettesFileName);
        }

        /// <summary>
        /// Reads a Show's palettes, or null when the Show has never had one saved.
        /// </summary>
        /// <remarks>
        /// Null is NOT an empty list: the caller resolves a missing file differently
        /// from one saved with no palettes.
        /// </remarks>
        private PaletteStore? LoadPaletteStore(string showPath)
        {
            var path = GetPaletteStoragePath(showPath);
            return FilesystemProvider.CheckFileExists(path)
                ? DeserializeOrThrow<PaletteStore>(path)
                : null;
        }

        /// <summary>
        /// Writes the Show's palettes into <paramref name="targetFolder"/>, which
        /// the caller then moves over the real Show folder.
        /// </summary>
        /// <returns>The written file, or null when there is nothing for it to hold.</returns>
        private string? SavePalettes(IReadOnlyList<PaletteState> palettes, string showPath, string targetFolder)
        {
            // The same rule applies as for the visualiser layout. With no palettes and no existing
            // file, nothing is written, which keeps the null-versus-empty distinction that
            // LoadPaletteStore relies on.
            if (palettes.Count == 0 && !File.Exists(GetPaletteStoragePath(showPath)))
            {
                return null;
            }

            var path = GetPaletteStoragePath(targetFolder);
            Serialize(PaletteStore.FromState(palettes), path);
            return path;
        }

        #endregion

        /// <summary>
        /// Gets the output settings storage path for a show.
        /// </summary>
        /// <param name="showPath">The show folder path</param>
        /// <returns>Full path to the output settings file</returns>
        public string GetOutputSettingsPath(string showPath)
        {
            return FilesystemProvider.CombinePath(showPath, AppConstraints.OutputSettingsFilename);
        }

        public string GetLedMappingScenesPath(string showPath)
        {
            return FilesystemProvider.CombinePath(showPath, AppConstraints.LedMappingScenesFilename);
        }

        /// <summary>
        /// Gets the video scenes storage path for a show.
        /// </summary>
        /// <param name="showPath">The show folder path</param>
        /// <returns>Full path to the video scenes file</returns>
        public string GetVideoScenesPath(string showPath)
        {
            return FilesystemProvider.CombinePath(showPath, AppConstraints.VideoScenesFilename);
        }

        /// <summary>
        /// Cheap Show read that only loads each bank's name, order and program
        /// roster — never the fixtures, LED mapping, automation or canvases — so a
        /// Show's banks and programs can be listed without a full load.
        /// Runs off the calling thread.
        /// </summary>
        /// <param name="showName">The Show's folder name.</param>
        /// <param name="cancellationToken">Stops reading further banks once cancelled.</param>
        public Task<ShowOutline> LoadShowOutlineAsync(string showName, CancellationToken cancellationToken)
        {
            // The token only stops the Task from starting and ends the per-bank loop. A bank.xml
            // that is half read finishes through the break in ReadBankOutline.
            return Task.Run(() => LoadShowOutline(showName, cancellationToken), cancellationToken);
        }

        private ShowOutline LoadShowOutline(string showName, CancellationToken cancellationToken)
        {
            var showFolderPath = Path.Combine(AppConstraints.ShowsPath, showName);
            if (!Directory.Exists(showFolderPath))
            {
                Log.Debug("LoadShowOutline could not open show folder '" + showFolderPath + "'");
                // A missing Show folder is reported as ReadFailed with no Banks, whereas
                // LoadBanksCore throws in the same case.
                return new ShowOutline { ReadFailed = true };
            }

            var banks = new List<BankOutline>();
            var anyBankUnreadable = false;

            foreach (var directory in Directory.GetDirectories(showFolderPath))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation ends the outline with the Banks read so far. ReadFailed then
                    // reflects only the Banks actually attempted.
                    break;
                }

                var bankPath = Path.Combine(directory, "bank.xml");
                // Subfolders without a bank.xml, such as other app folders, are not Banks and are
                // not counted as unreadable.
                if (!File.Exists(bankPath))
                {
                    continue;
                }

                try
                {
                    banks.Add(ReadBankOutline(bankPath, cancellationToken));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not treated as a damaged Bank. It reaches the caller of the
                    // Task.
                    throw;
                }
                catch (Exception ex)
                {
                    // A partial outline flags the damaged bank rather than
                    // blaming the whole Show.
                    anyBankUnreadable = true;
                    Log.Debug($"LoadShowOutline skipped unreadable bank '{bankPath}': {ex.Message}");
                }
            }

            // The Banks are sorted by the Order attribute, not by folder enumeration order.
            banks.Sort(static (a, b) => a.Order.CompareTo(b.Order));
            return new ShowOutline { Banks = banks, ReadFailed = anyBankUnreadable };
        }

        private static BankOutline ReadBankOutline(string bankPath, CancellationToken cancellationToken)
        {
            // The folder name stands in for the Bank Name when the root
            // element's own Name attribute is absent.
            var fallbackName = Path.GetFileName(Path.GetDirectoryName(bankPath)) ?? string.Empty;

            var readerSettings = new XmlReaderSettings
            {
                IgnoreComments = true,
                IgnoreWhitespace = true,
                IgnoreProcessingInstructions = true,
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };

            var bankName = fallbackName;
            var bankOrder = 0;
            var programs = new List<ProgramOutline>();

            using (var fileStream = File.OpenRead(bankPath))
            using (var reader = XmlReader.Create(fileStream, readerSettings))
            {
                // This positions the reader on the first node. The loop then walks the file with
                // Read and Skip and never calls Read twice on the same node.
                reader.Read();
                while (!reader.EOF)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // A cancelled read stops early and returns the programs read so far,
                        // without throwing.
                        break;
                    }

                    // Text, end tags and the declaration are stepped over one node at a time.
                    // Comments, whitespace and processing instructions are already removed by the
                    // settings.
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        reader.Read();
                        continue;
                    }

                    // Depth 0 is the bank's root element. Its Name and Order are read, then the
                    // loop moves into its children.
                    if (reader.Depth == 0)
                    {
                        // When the root has no Name attribute, the folder name chosen above is
                        // kept.
                        bankName = reader.GetAttribute("Name") ?? bankName;
                        bankOrder = ParseIntOrZero(reader.GetAttribute("Order"));
                        reader.Read();
                        continue;
                    }

                    // Depth 2 is one Program element under the bank's programs list (root, list,
                    // Program). Deeper elements are never reached because Skip jumps over the
                    // whole Program.
                    if (reader.Depth == 2)
                    {
                        programs.Add(new ProgramOutline
                        {
                            Name = reader.GetAttribute("Name") ?? string.Empty,
                            Order = ParseIntOrZero(reader.GetAttribute("Order")),
                        });

                        // Skip the whole <Program>...</Program> subtree; only
                        // the direct attributes above are read.
                        reader.Skip();
                        // Skip already leaves the reader on the next sibling, so calling Read here
                        // would skip one Program.
                        continue;
                    }

                    reader.Read();
                }
            }

            // A missing or unparsable Order sorts as 0. List.Sort is not stable, so Programs with
            // equal Order may come back in any order.
            programs.Sort(static (a, b) => a.Order.CompareTo(b.Order));
            return new BankOutline { Name = bankName, Order = bankOrder, Programs = programs };
        }

        private static int ParseIntOrZero(string? raw)
        {
            // The invariant culture and Integer style accept "+5" and " 7 ". Decimal, grouped or
            // out-of-range text such as "1.5", "1,000" or "99999999999" gives 0.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0;
        }

        private static bool IsInUseFailure(Exception ex) => ShowFileUnreadableException.IsInUseCause(ex);

        /// <summary>
        /// Loads a complete <see cref="ShowWithBanksState"/> by name — Show
        /// metadata plus every Bank fully loaded.
        /// </summary>
        /// <param name="showName">The show name to load</param>
        /// <param name="logger">Logger instance (used for per-bank diagnostics)</param>
        public ShowWithBanksState LoadShowState(string showName, IRalbenorLogger logger)
        {
            Guard.IsNotNull(logger);

            var show = LoadShow(showName, logger);
            var banks = LoadBanksCore(showName, logger);
            var bankStates = banks.Select(b => ConvertToBankState(b, logger)).ToList();

            var showFolder = FilesystemProvider.CombinePath(AppConstraints.ShowsPath, showName);
            var automations = LoadAutomations(showFolder);
            var rigLayoutStore = LoadRigLayoutStore(showFolder);
            // The raw Banks, not the converted states, are passed to Resolve along with the
            // masters file, which is null when the Show has none.
            var masters = MastersStore.Resolve(LoadMastersStore(showFolder), banks);
            var visualiserLayout = VisualiserLayoutStore.Resolve(LoadVisualiserLayoutStore(showFolder));

            var palettes = PaletteStore
                .Resolve(LoadPaletteStore(showFolder))
                .ToImmutableList()
                .WithValueSemantics();

            var result = new ShowWithBanksState
            {
                Show = show,
                Banks = bankStates.ToImmutableList().WithValueSemantics(),
                ShowAutomations = automations,
                UseSharedRigLayout = rigLayoutStore?.UseSharedRigLayout ?? false,
                RigLayout = rigLayoutStore?.ToState() ?? new RigLayoutState(),
                Masters = masters,
                VisualiserLayout = visualiserLayout,
                Palettes = palettes,
            };

            // LED positions are recovered before canvas Ids are deduplicated, so the deduplicated
            // copies carry the recovered points. Each step catches its own failures and returns
            // its input.
            result = LoadLedMappingScenes(result, showFolder);
            result = DeduplicateCanvasIds(result);

            return result;
        }

        /// <summary>
        /// Walks every loaded program's canvases and replaces any canvas
        /// whose <see cref="CanvasState.Id"/> already appeared earlier in
        /// the same Show (across all Banks and Programs) with a fresh GUID,
        /// so <see cref="CanvasState.Id"/> is unique Show-wide on every load.
        /// </summary>
        private ShowWithBanksState DeduplicateCanvasIds(ShowWithBanksState result)
        {
            try
            {
                var seen = new HashSet<Guid>();
                var dedupeCount = 0;

                var dedupedBanks = result.Banks.Select(bank => bank with
                {
                    Programs = bank.Programs.Select(program => program with
                    {
                        CanvasStates = program.CanvasStates.Select(canvas =>
                        {
                            // HashSet.Add returns false for an Id already seen, so the first
                            // canvas in Bank, Program and canvas order keeps its Id. Every later
                            // canvas with that Id is rewritten. Three canvases sharing one Id keep
                            // the first and rewrite two, so dedupeCount is 2.
                            if (seen.Add(canvas.Id))
                            {
                                return canvas;
                            }
                            dedupeCount++;
                            var fresh = Guid.NewGuid();
                            // The fresh Id is recorded too, so no later canvas can be matched
                            // against it.
                            seen.Add(fresh);
                            return canvas with { Id = fresh };
                        }).ToImmutableList().WithValueSemantics()
                    }).ToImmutableList().WithValueSemantics()
                }).ToImmutableList().WithValueSemantics();

                // When nothing was rewritten, the original record is returned unchanged rather
                // than the rebuilt copy.
                if (dedupeCount > 0)
                {
                    Logger.LogInfo($"[Migration] DeduplicateCanvasIds rewrote {dedupeCount} canvas Id(s) to resolve cross-program collisions (legacy DuplicateProgram bug).");
                    return result with { Banks = dedupedBanks };
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"[Migration] DeduplicateCanvasIds failed unexpectedly: {ex.Message}");
                return result;
            }
        }

        /// <summary>
        /// Top-level try/catch envelope around <see cref="TryMigrateLedMappingScenes"/>,
        /// so a failing migration never fails the whole Show load.
        /// </summary>
        private ShowWithBanksState LoadLedMappingScenes(ShowWithBanksState result, string showFolder)
        {
            try
            {
                return TryMigrateLedMappingScenes(result, showFolder);
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"[Migration] led-mapping.xml migration failed unexpectedly: {ex.Message}");
                return result;
            }
        }

        private ShowWithBanksState TryMigrateLedMappingScenes(ShowWithBanksState result, string showFolder)
        {
            var ledMappingPath = Path.Combine(showFolder, "led-mapping.xml");
            if (!File.Exists(ledMappingPath))
            {
                return result;
            }

            var stores = DeserializeLedMappingMigrationStoreArray(ledMappingPath);
            if (stores == null || stores.Length == 0)
            {
                return result;
            }

            var recovered = new Dictionary<Guid, ImmutableListWithValueSemantics<LedPointState>>();
            foreach (var store in stores)
            {
                // A fixture whose LED points all sit at the centre has nothing to recover, so it
                // is left out of the lookup.
                if (!store.LedPoints.Any(HasOffsetCenter))
                {
                    continue;
                }
                // When two stores share a FixtureInstanceId, the later one in the file wins.
                recovered[store.FixtureInstanceId] = store.LedPoints.Select(s => s.ToState()).ToImmutableList().WithValueSemantics();
            }

            if (recovered.Count == 0)
            {
                return result;
            }

            // This counts fixture mappings, not canvases. A mapping counts when every one of its
            // points is at the origin and its fixture has recovered points. All() is true on an
            // empty list, so a mapping with no LED points counts as well.
            var totalCanvases = result.Banks
                .SelectMany(b => b.Programs)
                .SelectMany(p => p.CanvasStates)
                .SelectMany(c => c.FixtureMappings)
                .Count(m => m.LedPoints.All(IsAtOrigin) && recovered.ContainsKey(m.FixtureInstanceId));

            // Nothing to recover means the Banks are not rebuilt and the input record is returned
            // as is.
            if (totalCanvases == 0)
            {
                return result;
            }

            var updatedBanks = result.Banks.Select(bank => bank with
            {
                Programs = bank.Programs.Select(program => program with
                {
                    CanvasStates = program.CanvasStates.Select(canvas => canvas with
                    {
                        FixtureMappings = canvas.FixtureMappings.Select(mapping =>
                        {
                            // A mapping with even one point off the origin was already positioned
                            // in bank.xml and keeps its own points. Only all-origin or empty
                            // mappings take the recovered ones.
                            if (!mapping.LedPoints.All(IsAtOrigin))
                            {
                                return mapping;
                            }
                            return recovered.TryGetValue(mapping.FixtureInstanceId, out var points)
                                ? mapping with { LedPoints = points }
                                : mapping;
                        }).ToImmutableList().WithValueSemantics()
                    }).ToImmutableList().WithValueSemantics()
                }).ToImmutableList().WithValueSemantics()
            }).ToImmutableList().WithValueSemantics();

            if (totalCanvases > 0)
            {
                Logger.LogInfo($"[Migration] Recovered {totalCanvases} fixture positions from legacy led-mapping.xml");
                ClaudeDebugLog.Write($"[Migration] Recovered {totalCanvases} fixture positions from led-mapping.xml → bank.xml (per-fixture)");
            }

            return result with { Banks = updatedBanks };
        }

        private static bool HasOffsetCenter(LedPointStore point)
        {
            // The 0.0001 tolerance absorbs floating-point noise. A point counts as offset when
            // either axis is more than 0.0001 away from zero.
            return Math.Abs(point.HorizontalRelativeCenter) > 0.0001 || Math.Abs(point.VerticalRelativeCenter) > 0.0001;
        }

        private static bool IsAtOrigin(LedPointState point)
        {
            // This is the mirror test. Both axes must be within 0.0001 of zero. A coordinate of
            // exactly 0.0001 is neither offset nor at the origin.
            return Math.Abs(point.HorizontalRelativeCenter) < 0.0001 && Math.Abs(point.VerticalRelativeCenter) < 0.0001;
        }

        private FixtureLedMappingStore[]? DeserializeLedMappingMigrationStoreArray(string filePath)
        {
            // Two passes are used. The first only reads the root element name, which decides the
            // type to deserialize in the second.
            string? rootElementName = null;
            try
            {
                // The probe reads the file under the same lock as every other serializer access.
                lock (_busLock)
                {
                    using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                    using var reader = XmlReader.Create(fileStream, new XmlReaderSettings { IgnoreWhitespace = true });
                    if (reader.MoveToContent() == XmlNodeType.Element)
                    {
                        rootElementName = reader.LocalName;
                    }
                }
            }
            catch (Exception ex)
            {
                // A file that cannot even be opened is left in place and not quarantined, so the
                // next load tries again.
                Logger.LogInfo($"[Migration] led-mapping.xml could not be opened: {ex.Message}");
                return null;
            }

            // A file with no root element, such as an empty one, is skipped and left where it is.
            if (string.IsNullOrEmpty(rootElementName))
            {
                return null;
            }

            try
            {
                lock (_busLock)
                {
                    // A new stream is opened because the serializer must start reading at the
                    // beginning of the file, not after the probe.
                    using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);

                    if (string.Equals(rootElementName, "ArrayOfFixtureLedMappingStore", StringComparison.Ordinal))
                    {
                        var serializer = new XmlSerializer(typeof(FixtureLedMappingStore[]));
                        var stores = serializer.Deserialize(fileStream) as FixtureLedMappingStore[];
                        // An empty array is treated the same as no file.
                        return stores is { Length: > 0 } ? stores : null;
                    }

                    if (string.Equals(rootElementName, "LedMappingDataStore", StringComparison.Ordinal))
                    {
                        var serializer = new XmlSerializer(typeof(LedMappingDataDocument));
                        if (serializer.Deserialize(fileStream) is LedMappingDataDocument wrapper)
                        {
                            if (wrapper.Mappings is { Length: > 0 })
                            {
                                Logger.LogInfo($"[Migration] Deserialized {wrapper.Mappings.Length} fixtures from legacy LedMappingDataStore format");
                                return wrapper.Mappings;
                            }
                        }
                        return null;
                    }
                }

                // A root element that is neither known format is moved aside as .bak, so later
                // loads stop trying to read it.
                Logger.LogInfo($"[Migration] led-mapping.xml has unknown root element '{rootElementName}' — quarantining as .bak");
                QuarantineLedMappingFile(filePath);
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"[Migration] led-mapping.xml (root='{rootElementName}') could not be read: {ex.Message}");
                // A file whose known root cannot be deserialized is also moved aside, so the
                // failure is logged only once.
                QuarantineLedMappingFile(filePath);
                return null;
            }
        }

        private static void QuarantineLedMappingFile(string filePath)
        {
            try
            {
                // Quarantining runs in a catch path and during load, so any failure to move the
                // file must not escape.
                var bakPath = filePath + ".bak";
                if (File.Exists(bakPath))
                {
                    // An existing .bak is never overwritten. A second quarantine gets a UTC
                    // timestamp in its name, for example led-mapping.xml.20240101120000.bak.
                    bakPath = $"{filePath}.{DateTime.UtcNow:yyyyMMddHHmmss}.bak";
                }
                File.Move(filePath, bakPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Async tier of <see cref="LoadShowState(string, IRalbenorLogger)"/> —
        /// identical semantics, just run off the calling thread.
        /// </summary>
        public Task<ShowWithBanksState> LoadShowStateAsync(string showName, IRalbenorLogger logger, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(logger);
            // The token only prevents the work from starting. Once LoadShowState runs, it goes to
            // completion.
            return Task.Run(() => LoadShowState(showName, logger), cancellationToken);
        }

        /// <summary>
        /// Saves a show to storage.
        /// </summary>
        /// <param name="show">The Show to save</param>
        public void SaveShow(Show show)
        {
            // This overload writes an empty automation list, since SaveShow turns null automations
            // into an empty array. Every optional file is left as it is on disk.
            SaveShow(show,
                showAutomations: null,
                useSharedRigLayout: null,
                rigLayout: null,
                masters: null,
                visualiserLayout: null,
                palettes: null);
        }

        public void SaveShow(Show show, IEnumerable<AutomationMapping>? showAutomations,
            bool? useSharedRigLayout = null, RigLayoutState? rigLayout = null, MastersState? masters = null,
            VisualiserLayout? visualiserLayout = null, IReadOnlyList<PaletteState>? palettes = null)
        {
            var showPath = FilesystemProvider.CombinePath(AppConstraints.ShowsPath, show.Name);

            // A Show that is on its way to the Recycle Bin must not be written to,
            // or the save would recreate the folder being set aside.
            GuardShelvedBank(showPath, nameof(SaveShow));

            if (!Directory.Exists(showPath))
            {
                Directory.CreateDirectory(showPath);
            }

            // Every file is written into a temp folder first and then moved over
            // the real one.
            var tempFolder = GetTempFolderPath();

            // All three temp files are written before any is moved. A serialization failure here,
            // such as a Fixture with no Faders, leaves the real Show untouched.
            var fixturesPath = SaveFixtures(show, tempFolder);
            var groupsPath = SaveGroups(show, tempFolder);
            var automationPath = SaveAutomations(showAutomations ?? Array.Empty<AutomationMapping>(), tempFolder);

            System.IO.File.Move(fixturesPath, GetFixturesStoragePath(showPath), overwrite: true);
            System.IO.File.Move(groupsPath, GetGroupsStoragePath(showPath), overwrite: true);
            System.IO.File.Move(automationPath, GetAutomationStoragePath(showPath), overwrite: true);

            var outputConfigsPath = SaveOutputSettings(show, tempFolder);
            FilesystemProvider.Move(outputConfigsPath, GetOutputSettingsPath(showPath));

            var videoScenesPath = SaveVideoScenes(show, tempFolder);
            FilesystemProvider.Move(videoScenesPath, GetVideoScenesPath(showPath));

            // The rig layout is written only when the caller passes the shared-layout flag. A flag
            // without a layout saves an empty RigLayoutState.
            if (useSharedRigLayout is { } useShared)
            {
                var rigLayoutPath = SaveRigLayout(useShared, rigLayout ?? new RigLayoutState(), tempFolder);
                FilesystemProvider.Move(rigLayoutPath, GetRigLayoutStoragePath(showPath));
            }

            // Null masters, layout or palettes leave the Show's existing files as they are. The
            // one-argument overload relies on this.
            if (masters is not null)
            {
                var mastersPath = SaveMasters(masters, tempFolder);
                FilesystemProvider.Move(mastersPath, GetMastersStoragePath(showPath));
            }

            if (visualiserLayout is not null)
            {
                var visualiserLayoutPath = SaveVisualiserLayout(visualiserLayout, showPath, tempFolder);
                if (visualiserLayoutPath is not null)
                {
                    FilesystemProvider.Move(visualiserLayoutPath, GetVisualiserLayoutStoragePath(showPath));
                }
            }

            if (palettes is not null)
            {
                var palettesPath = SavePalettes(palettes, showPath, tempFolder);
                if (palettesPath is not null)
                {
                    FilesystemProvider.Move(palettesPath, GetPaletteStoragePath(showPath));
                }
            }
        }

        private string SaveAutomations(IEnumerable<AutomationMapping> showAutomations, string targetFolder)
        {
            var storagePath = GetAutomationStoragePath(targetFolder);
            var mappings = showAutomations.Select(AutomationMappingStore.FromMapping).ToArray();
            Serialize(mappings, storagePath);
            Log.Debug($"Saved {mappings.Length} automation mappings to: {storagePath}");
            return storagePath;
        }

        /// <summary>
        /// Saves groups to the specified folder.
        /// </summary>
        /// <param name="show">The show to save</param>
        /// <param name="showPath">The path to save to</param>
        /// <returns>The save path</returns>
        private string SaveGroups(Show show, string showPath)
        {
            var saveGroupsPath = GetGroupsStoragePath(showPath);

            var groups = show.Groups.Select(ConvertToFixturesLogicalGroup).ToArray();

            Serialize(groups, saveGroupsPath);
            Log.Debug($"Save groups path: {saveGroupsPath}");

            return saveGroupsPath;
        }

        /// <summary>
        /// Writes a Show's output settings into <paramref name="targetFolder"/>
        /// and returns the written file's path, ready to be moved over
        /// the real Show folder.
        /// </summary>
        public string SaveOutputSettings(Show show, string targetFolder)
        {
            var saveOutputSettings = GetOutputSettingsPath(targetFolder);
            var settings = show.OutputSettings;
            Serialize(settings, saveOutputSettings);
            Log.Debug($"Save output settings path: {saveOutputSettings}");
            return saveOutputSettings;
        }

        /// <summary>
        /// Writes a Show's video scenes metadata into
        /// <paramref name="targetFolder"/> and returns the written file's
        /// path, ready to be moved over the real Show folder.
        /// </summary>
        public string SaveVideoScenes(Show show, string targetFolder)
        {
            var savePath = GetVideoScenesPath(targetFolder);
            var scenes = show.VideoScenes.ToArray();
            Serialize(scenes, savePath);
            Log.Debug($"Save video scenes path: {savePath}");
            return savePath;
        }

        /// <summary>
        /// Saves fixtures to the specified folder.
        /// </summary>
        /// <param name="show">The show to save</param>
        /// <param name="showPath">The path to save to</param>
        /// <returns>The save path</returns>
        private string SaveFixtures(Show show, string showPath)
        {
            var saveFixturesPath = GetFixturesStoragePath(showPath);

            var fixtureGroups = show.Fixtures.Select(ConvertToFixtureGroup).ToArray();
            Serialize(fixtureGroups, saveFixturesPath);
            Log.Debug("Save fixtures path: " + saveFixturesPath);
            return saveFixturesPath;
        }

        /// <summary>
        /// Serializes an object to XML.
        /// </summary>
        /// <typeparam name="T">The type to serialize</typeparam>
        /// <param name="obj">The object to serialize</param>
        /// <param name="path">The path to save to</param>
        public void Serialize<T>(T obj, string path)
        {
            var serializer = new XmlSerializer(typeof(T));
            // Utf8StringWriter is used so the declaration names UTF-8, which matches the encoding
            // set in Initialize.
            using (var strWriter = new Utf8StringWriter())
            {
                // XmlWriterSettings stays null until Initialize runs. XmlWriter.Create then uses
                // default settings and the output is not indented.
                using (var xmlWriter = XmlWriter.Create(strWriter, this.XmlWriterSettings))
                {
                    serializer.Serialize(xmlWriter, obj);
                    var xml = strWriter.ToString();

                    // The XML is built fully in memory and only then written. A serializer
                    // exception therefore never leaves a partial file at the path.
                    FilesystemProvider.WriteAllText(path, xml);
                }
            }
        }

        /// <summary>
        /// Like <see cref="Deserialize{T}(string)"/>, but lets the caller see
        /// the failure: any failure to read the file, or a file that holds
        /// nothing of the requested type, is thrown as a
        /// <see cref="ShowFileUnreadableException"/>.
        /// </summary>
        private static T DeserializeOrThrow<T>(string filePath) where T : class
        {
            try
            {
                lock (_busLock)
                {
                    var serializer = new XmlSerializer(typeof(T));
                    using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                    // The "as" cast turns a root of another type into null, and that null is
                    // reported below as unreadable.
                    var result = serializer.Deserialize(fileStream) as T;
                    if (result is null)
                    {
                        throw new InvalidDataException("it holds no " + typeof(T).Name + ".");
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the InvalidDataException just above, reaches the caller
                // wrapped with the file's path.
                throw new ShowFileUnreadableException(filePath, ex);
            }
        }

        /// <summary>
        /// Deserializes an XML file to the specified type.
        /// </summary>
        /// <typeparam name="T">The type to deserialize to (must be a reference type)</typeparam>
        /// <param name="filePath">The file path to deserialize from</param>
        /// <returns>The deserialized object, or null if deserialization fails</returns>
        /// <remarks>
        /// A file that is merely in use by another process is logged as
        /// information; every other failure is logged as an exception.
        /// </remarks>
        public T? Deserialize<T>(string filePath) where T : class
        {
            // Every failure yields null. Callers cannot tell a missing file from a corrupt one.
            T? result = null;

            try
            {
                lock (_busLock)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        result = serializer.Deserialize(fileStream) as T;
                    }
                }
            }
            catch (Exception xmlErr)
            {
                Logger.LogInfo("Can't deserialize file: " + filePath + " to " + typeof(T).Name);

                // A file locked by another process is expected during concurrent access, so it is
                // logged only as information without a stack trace.
                if (IsInUseFailure(xmlErr))
                {
                    Logger.LogInfo(xmlErr.Message);
                }
                else
                {
                    Logger.LogException(xmlErr);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a new show.
        /// </summary>
        /// <param name="name">The show name</param>
        public void CreateShow(string name)
        {
            var showPath = Path.Combine(AppConstraints.ShowsPath, name);
            GuardShelvedBank(showPath, nameof(CreateShow));
            Directory.CreateDirectory(showPath);

            // A new Show starts on the shared rig layout.
            Serialize(RigLayoutStore.FromState(true, new RigLayoutState()), GetRigLayoutStoragePath(showPath));
        }

        /// <summary>
        /// The folder one Show's files live in.
        /// </summary>
        /// <param name="name">The Show's own folder name, exactly as listed.</param>
        /// <returns>The folder's absolute path, guaranteed to sit directly under <see cref="AppConstraints.ShowsPath"/>.</returns>
        /// <exception cref="ArgumentException">The name does not name a folder directly under the Shows folder (a separator, a drive root, or a relative path were in it).</exception>
        public string ShowFolderFor(string name)
        {
            // A trailing separator is trimmed so that the path compares equal to the
            // separator-free result of GetDirectoryName.
            var shows = Path.GetFullPath(AppConstraints.ShowsPath).TrimEnd(Path.DirectorySeparatorChar);
            var combined = Path.GetFullPath(Path.Combine(shows, name));

            // The resolved path must have the Shows folder as its direct parent, and its last
            // segment must equal the name exactly. "Show1" passes. "a\b" has parent Shows\a and is
            // rejected. "..\x" resolves outside the Shows folder. A rooted name such as "C:\x"
            // replaces the base in Path.Combine. A name that GetFullPath rewrites fails the second
            // test.
            if (Path.GetDirectoryName(combined) != shows || Path.GetFileName(combined) != name)
            {
                throw new ArgumentException($"'{name}' is not a show folder of its own", nameof(name));
            }

            return combined;
        }

        private static string TrashPath => Path.Combine(AppConstraints.ShowsPath, TrashFolderName);

        /// <summary>
        /// Puts back, at startup, the work of a save that was set aside but never
        /// finished because the app closed first.
        /// </summary>
        public void RecoverInterruptedSaves()
        {
            // This runs over the Shows folder and the trash folder, the same pair every
            // FolderTransaction in SaveShowWithBanks is built with.
            FolderTransaction.RecoverInterrupted(AppConstraints.ShowsPath, TrashPath);
        }

        /// <inheritdoc cref="IStorageService.RepairUnopenableFolderNames"/>
        public IReadOnlyList<RenamedFolder> RepairUnopenableFolderNames()
        {
            if (!OperatingSystem.IsWindows())
            {
                // On other platforms no folder name needs repair, so nothing is renamed.
                IReadOnlyList<RenamedFolder> renamed = Array.Empty<RenamedFolder>();
                return renamed;
            }

            return FolderNameRepair.GetRenamedFolders(AppConstraints.ShowsPath);
        }

        /// <summary>
        /// Saves a complete show with all banks.
        /// </summary>
        /// <param name="show">The Show to save</param>
        /// <param name="banks">The Banks to save</param>
        /// <param name="showAutomations">The Automation Mappings to save</param>
        public void SaveShowWithBanks(Show show, IReadOnlyList<BankState> banks, IEnumerable<AutomationMapping> showAutomations,
            bool useSharedRigLayout, RigLayoutState rigLayout, MastersState masters, VisualiserLayout visualiserLayout,
            IReadOnlyList<PaletteState> palettes)
        {
            // Only these two arguments are checked up front. They are dereferenced inside
            // SaveVisualiserLayout and SavePalettes only after the other files have been written
            // to the temp folder.
            ArgumentNullException.ThrowIfNull(visualiserLayout);
            ArgumentNullException.ThrowIfNull(palettes);

            var showPath = Path.Combine(AppConstraints.ShowsPath, show.Name);
            GuardShelvedBank(showPath, nameof(SaveShowWithBanks));
            // The Show folder exists before the snapshot and the transaction, so a first save of a
            // new Show lists no existing Bank folders.
            Directory.CreateDirectory(showPath);

            // The whole save is built in a temp folder and then committed as one
            // transaction, so it lands together or not at all.
            var tempFolder = GetTempFolderPath();
            var transaction = new FolderTransaction(showPath, TrashPath);

            // The existing folder names are captured before anything is queued. Both the
            // case-rename test and the backup step below work from this snapshot, not from the
            // disk after earlier moves.
            var existingFolderNames = Directory.GetDirectories(showPath)
                .Select(Path.GetFileName)
                .OfType<string>()
                .ToList();

            // Bank folder names this save produces; any other bank folder is
            // set aside at the end.
            var keptBankFolderNames = new HashSet<string>(FolderNames.Comparer);

            for (int i = 0; i < banks.Count; i++)
            {
                var bank = ConvertToBank(banks[i]);
                // Temp Bank files are keyed by list index, not by Bank name. Each Bank in one save
                // gets its own folder whatever its name holds, for example banks\0\bank.xml and
                // banks\1\bank.xml.
                var bankXmlPath = Path.Combine(tempFolder, "banks", i.ToString(CultureInfo.InvariantCulture), "bank.xml");
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(bankXmlPath)!);
                Serialize(bank, bankXmlPath);

                // A folder whose name differs from the Bank's only by letter case
                // is renamed to the Bank's exact spelling first.
                var existingBankFolder = existingFolderNames
                    .FirstOrDefault(existing => FolderNames.Comparer.Equals(existing, bank.Name)
                                                && !string.Equals(existing, bank.Name, StringComparison.Ordinal));

                if (existingBankFolder is not null)
                {
                    transaction.QueueDirectoryMove(Path.Combine(showPath, existingBankFolder), Path.Combine(showPath, bank.Name));
                }

                // The folder is keyed by the Bank's name.
                transaction.QueueFileMove(bankXmlPath, Path.Combine(showPath, bank.Name, "bank.xml"));
                keptBankFolderNames.Add(bank.Name);
            }

            transaction.QueueFileMove(SaveFixtures(show, tempFolder), GetFixturesStoragePath(showPath));
            transaction.QueueFileMove(SaveGroups(show, tempFolder), GetGroupsStoragePath(showPath));
            transaction.QueueFileMove(SaveAutomations(showAutomations, tempFolder), GetAutomationStoragePath(showPath));
            transaction.QueueFileMove(SaveOutputSettings(show, tempFolder), GetOutputSettingsPath(showPath));
            transaction.QueueFileMove(SaveVideoScenes(show, tempFolder), GetVideoScenesPath(showPath));
            transaction.QueueFileMove(SaveRigLayout(useSharedRigLayout, rigLayout, tempFolder), GetRigLayoutStoragePath(showPath));
            transaction.QueueFileMove(SaveMasters(masters, tempFolder), GetMastersStoragePath(showPath));

            // The visualiser layout and palettes are queued only when they have something to write
            // or a file already exists to overwrite. The other files are always queued.
            var tempVisualiserLayout = SaveVisualiserLayout(visualiserLayout, showPath, tempFolder);
            if (tempVisualiserLayout is not null)
            {
                transaction.QueueFileMove(tempVisualiserLayout, GetVisualiserLayoutStoragePath(showPath));
            }

            var tempPalettes = SavePalettes(palettes, showPath, tempFolder);
            if (tempPalettes is not null)
            {
                transaction.QueueFileMove(tempPalettes, GetPaletteStoragePath(showPath));
            }

            // Bank folders this save no longer produces (deleted or renamed
            // Banks) are backed up out of the Show.
            foreach (var folderName in existingFolderNames)
            {
                // The comparer is the same one that built the kept set, so a folder that differs
                // from a saved Bank only by case counts as kept. Subfolders without a bank.xml are
                // never backed up.
                if (!keptBankFolderNames.Contains(folderName)
                    && File.Exists(Path.Combine(showPath, folderName, "bank.xml")))
                {
                    transaction.QueueFolderBackup(Path.Combine(showPath, folderName));
                }
            }

            // Commit runs under the shared lock, so no load can read the Show's files while they
            // are being moved into place.
            lock (_busLock)
            {
                transaction.Commit();
            }
        }

        /// <summary>
        /// Gets all show names in the shows directory.
        /// </summary>
        /// <returns>Enumerable of show names</returns>
        public IEnumerable<string> GetShowNames()
        {
            var showPath = AppConstraints.ShowsPath;

            if (!Directory.Exists(showPath))
                Directory.CreateDirectory(showPath);

            // Hides a Show folder that is on its way to the Recycle Bin, and the
            // app-managed "_backups" and trash folders, from the Show list.
            return _filesystemProvider.EnumerateDirectories(AppConstraints.ShowsPath)
                .Where(path => ShouldKeepInVisibleShowList(path))
                .Select(_filesystemProvider.GetFilename)
                .Where(name => !IsAppManagedFolder(name))
                .ToArray();
        }

        /// <summary>
        /// The comparison ignores case, so "_Backups" and ".RALBENOR-TRASH" are hidden as well.
        /// </summary>
        private static bool IsAppManagedFolder(string folderName) =>
            string.Equals(folderName, "_backups", StringComparison.OrdinalIgnoreCase)
            || string.Equals(folderName, TrashFolderName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A pending path is dropped before names are taken, so a Show on its way to the Recycle
        /// Bin never appears in the list.
        /// </summary>
        private bool ShouldKeepInVisibleShowList(string path) => !RecycleBin.IsPending(path);

        /// <summary>
        /// Duplicates an existing show with a new name.
        /// </summary>
        /// <param name="showName">The source show name</param>
        /// <param name="newShowName">The new show name</param>
        public void DuplicateShow(string showName, string newShowName)
        {
            var sourcePath = Path.Combine(AppConstraints.ShowsPath, showName);
            var destPath = Path.Combine(AppConstraints.ShowsPath, newShowName);
            GuardShelvedBank(destPath, nameof(DuplicateShow));
            Directory.CreateDirectory(destPath);

            // All subfolders are created before any file is copied, so every copy target's
            // directory already exists.
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destPath));

            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
                System.IO.File.Copy(newPath, newPath.Replace(sourcePath, destPath), true);
        }

        /// <summary>
        /// Renames a show.
        /// </summary>
        /// <param name="name">The current show name</param>
        /// <param name="newName">The new show name</param>
        public void RenameShow(string name, string newName)
        {
            var oldPath = Path.Combine(AppConstraints.ShowsPath, name);
            var newPath = Path.Combine(AppConstraints.ShowsPath, newName);
            GuardShelvedBank(oldPath, nameof(RenameShow));
            GuardShelvedBank(newPath, nameof(RenameShow));
            // The check covers both the source and the target, so neither a shelved Show nor a
            // folder being set aside under the new name is moved.
            Directory.Move(oldPath, newPath);
        }

        /// <summary>
        /// Imports a show from a zip file.
        /// </summary>
        /// <param name="nameCheck">Callback that returns true if name is valid</param>
        /// <param name="pathToZip">The path to the zip file</param>
        /// <returns>The imported Show or null if import failed</returns>
        public async Task<Show> ImportShowAsync(Func<string, Task<bool>> nameCheck, string pathToZip)
        {
            Logger.LogInfo("ImportShow.Start: path=" + pathToZip);
            Breadcrumbs.Drop("IO", "Show.Import.Start", pathToZip);

            var tempFolder = GetTempFolderPath();

            var extractedCount = ZipSafe.ExtractToDirectory(pathToZip, tempFolder);
            Logger.LogInfo($"ImportShow.Extracted: entries={extractedCount}, tempDir={tempFolder}");

            // Only the first top-level folder of the archive is imported. Any other top-level
            // folders and loose files are ignored.
            var directory = Directory.EnumerateDirectories(tempFolder).FirstOrDefault();
            if (directory == null)
            {
                Logger.LogInfo($"ImportShow.Failed: archive has no top-level folder (entries={extractedCount})");
                Breadcrumbs.Drop("IO", "Show.Import.Done", "no-top-folder");
                return null;
            }

            // The imported show takes the name of the archive's first top-level folder.
            var showName = Path.GetFileName(directory);
            Logger.LogInfo($"ImportShow.TopFolder: name='{showName}'");

            var sourcePath = directory;
            var destPath = Path.Combine(AppConstraints.ShowsPath, showName);

            // Ask the caller whether the name is acceptable.
            var validShowName = await nameCheck(showName);

            if (!validShowName)
            {
                Logger.LogInfo($"ImportShow.Failed: name check rejected '{showName}'");
                Breadcrumbs.Drop("IO", "Show.Import.Done", $"name-rejected:{showName}");
                return null;
            }

            // The shelved check comes after the name check, on the final destination.
            GuardShelvedBank(destPath, nameof(ImportShowAsync));
            Directory.CreateDirectory(destPath);

            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourcePath, destPath));

            int filesCopied = 0;
            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                // Existing files at the destination are overwritten, so importing over an existing
                // Show replaces matching files and keeps the others.
                System.IO.File.Copy(newPath, newPath.Replace(sourcePath, destPath), true);
                filesCopied++;
            }

            Logger.LogInfo($"ImportShow.Done: name='{showName}', files={filesCopied}, dest={destPath}");
            Breadcrumbs.Drop("IO", "Show.Import.Done", $"ok:{showName}");
            return new Show() { Name = showName };
        }

        /// <summary>
        /// Exports a show to a zip file.
        /// </summary>
        /// <param name="selectedShowName">The show name to export</param>
        /// <param name="path">The path to save the zip file</param>
        /// <returns>The path to the exported zip file</returns>
        public string ExportShow(string selectedShowName, string path)
        {
            Logger.LogInfo("ExportShow.Start: name='" + selectedShowName + "', dest=" + path);
            Breadcrumbs.Drop("IO", "Show.Export.Start", selectedShowName);

            var tempDir = GetTempFolderPath();

            //Make a tempFolder which will then be compressed.
            var tempFolder = Path.Combine(tempDir, selectedShowName);
            Directory.CreateDirectory(tempFolder);

            var showPath = Path.Combine(AppConstraints.ShowsPath, selectedShowName);
            //tempFolder is temporally used path
            var targetRootPath = tempFolder;
            foreach (string dirPath in Directory.GetDirectories(showPath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(showPath, targetRootPath));

            int filesCopied = 0;
            foreach (string newPath in Directory.GetFiles(showPath, "*.*", SearchOption.AllDirectories))
            {
                System.IO.File.Copy(newPath, newPath.Replace(showPath, targetRootPath), true);
                filesCopied++;
            }

            if (File.Exists(path))
                File.Delete(path);

            // The picked file keeps its name; the .ralbenor extension is appended only
            // when it is missing.
            var keepFile = path.EndsWith(".ralbenor") ? path : path + ".ralbenor";
            if (File.Exists(keepFile))
                File.Delete(keepFile);
            // The archive is built from the temp root, not the Show copy, so every entry sits
            // under the Show's folder name.
            System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, keepFile);
            Logger.LogInfo($"ExportShow.Done: name='{selectedShowName}', files={filesCopied}, zip={keepFile}");
            Breadcrumbs.Drop("IO", "Show.Export.Done", keepFile);
            return keepFile;
        }

        #endregion

        public void Dispose() => GC.SuppressFinalize(this);

        /// <summary>
        /// Gets a fresh, uniquely named temp folder for one save, import or export,
        /// so that concurrent operations never share working files.
        /// </summary>
        private static string GetTempFolderPath()
        {
            // GetRandomFileName gives a fresh random name for each call, so each save, import or
            // export gets its own folder under the system temp path.
            var folderPath = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            Directory.CreateDirectory(folderPath);

            return folderPath;
        }

        /// <summary>
        /// Legacy root of led-mapping.xml, which wrapped the per-fixture mappings.
        /// </summary>
        [XmlRoot("LedMappingDataStore")]
        public sealed class LedMappingDataDocument
        {
            /// <summary>
            /// This property is part of the serialized legacy document shape. The migration reads
            /// only Mappings.
            /// </summary>
            public int FormatVersion { get; set; }

            [XmlArray]
            public FixtureLedMappingStore[] Mappings { get; set; } = Array.Empty<FixtureLedMappingStore>();
        }
    }
}
