/*
 * Stores user-defined fixtures in a LiteDB file inside the given folder, in two collections
 * (CustomFixture and CustomFixtureV2), and builds tree nodes and FixturePresenter objects from
 * them for the UI. Every database call opens a new LiteDatabase on the same path while holding one
 * static lock, so calls from all instances in the process run one at a time and no connection is
 * kept between calls. The async methods run the same synchronous work on the thread pool. Saving a
 * presenter converts its memento to a CustomFixture and stores it through the assistant provider.
 * Loading one builds a FixtureRecord with one ChannelRecord per fader or channel.
 */
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Utils.Interfaces;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using LiteDB;
using Splat;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils
{
    public sealed class CustomFixtureProvider : ICustomFixtureProvider, ICustomFixtureV2Lookup
    {
        /// <summary>
        /// Static, so the lock is shared by every instance in the process; each open of the
        /// database file happens only while it is held.
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Receives the converted fixture in AddOrReplaceAsync(FixturePresenter), so storage can be
        /// routed to another provider.
        /// </summary>
        private readonly ICustomFixtureProvider assistant;
        private readonly IRalbenorDataConverter ralbenorDataConverter;
        /// <summary>
        /// Id given to the root node from CreateCustomFixturesNode; IsCustomFixturesNode checks for
        /// it.
        /// </summary>
        const int customFixturesId = -123;
        private readonly string databasePath;
        public CustomFixtureProvider(
            IFilesystemProvider filesystemProvider,
            string dbFolder,
            IRalbenorDataConverter ralbenorDataConverter,
            ICustomFixtureProvider assistant)
        {
            Guard.IsNotNull(filesystemProvider);
            Guard.IsNotNullOrEmpty(dbFolder);
            Guard.IsNotNull(ralbenorDataConverter);

            // With no assistant given, AddOrReplaceAsync(FixturePresenter) stores through this
            // instance's own AddOrReplaceAsync(CustomFixture).
            this.assistant = assistant ?? this;
            this.ralbenorDataConverter = ralbenorDataConverter;
            databasePath = filesystemProvider.CombinePath(dbFolder, "CustomFixtures.litedb");
            // Creates the folder so LiteDB can create the database file there on first open; an
            // existing folder is left as is.
            Directory.CreateDirectory(dbFolder);
        }
        private ICustomFixtureProvider Assistant => this.assistant;
        private IRalbenorDataConverter Converter => this.ralbenorDataConverter;
        private string DatabasePath => this.databasePath;
        public async Task DeleteAsync(CustomFixture customFixture, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(customFixture);
            // The token only stops the work if it is already cancelled before the task starts; a
            // delete that has begun runs to the end.
            await Task.Run(() =>
            {
                Guard.IsNotNull(customFixture);
                lock (syncRoot)
                {
                    using var db = new LiteDatabase(DatabasePath);
                    var col = db.GetCollection<CustomFixture>();
                    // Fixtures are keyed by Id, so the Id is the document key; deleting an Id that
                    // is not stored removes nothing, and the result is ignored.
                    var bv = new BsonValue(customFixture.Id);
                    col.Delete(bv);
                }

            }, cancellationToken).ConfigureAwait(false);
        }
        public async Task<bool> FixtureExistsAsync(CustomFixture customFixture, CancellationToken cancellationToken)
        {
            // Set inside the lambda and read after the await; it stays false if FixtureExists
            // failed and logged an error.
            bool result = false;
            Guard.IsNotNull(customFixture);
            await Task.Run(() =>
            {
                result = this.FixtureExists(customFixture.Id);
            }, cancellationToken).ConfigureAwait(false);
            return result;
        }
        public async Task<CustomFixture> AddOrReplaceAsync(FixturePresenter fixture, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(fixture);

            // Takes a snapshot of the presenter's state and converts it before storing, so later
            // edits to the presenter do not change what is saved.
            var customFixture = this.Converter.ConvertToCustomFixture(fixture.CreateMemento());
            await this.Assistant.AddOrReplaceAsync(customFixture, cancellationToken).ConfigureAwait(false);
            // Returns the converted fixture so the caller has the stored object, including its Id.
            return customFixture;
        }
        public async Task AddOrReplaceAsync(CustomFixture fixture, CancellationToken cancellationToken)
        {
            Guard.IsNotNull(fixture);
            await Task.Run(() =>
            {
                Guard.IsNotNull(fixture);

                lock (syncRoot)
                {
                    using var db = new LiteDatabase(DatabasePath);
                    var col = db.GetCollection<CustomFixture>();
                    // Creating the index is repeated on every call; after the first time the index
                    // already exists and nothing changes.
                    col.EnsureIndex(o => o.Id);
                    // Inserts when no document has this Id and replaces the whole document when
                    // one does.
                    col.Upsert(fixture);
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        public async Task<IEnumerable<CustomFixture>> GetAllFixturesAsync(CancellationToken cancellationToken)
        {
            return await Task.Run(() => this.GetAllFixtures(), cancellationToken).ConfigureAwait(false);
        }
        private IEnumerable<CustomFixture> GetAllFixtures()
        {
            lock (syncRoot)
            {
                using var db = new LiteDatabase(DatabasePath);
                var col = db.GetCollection<CustomFixture>();
                // ToArray reads every result before the using block disposes the database; a lazy
                // query returned from here would run after the file is closed.
                return col.Query().ToArray();
            }
        }
        public bool IsCustomFixture(FixturePresenter fixture)
        {
            Guard.IsNotNull(fixture);
            var id = fixture.DatabaseId;
            // Looks up the presenter's DatabaseId among stored CustomFixture records only; V2
            // fixtures are checked by IsCustomFixtureV2.
            return this.FixtureExists(id);
        }
        private bool FixtureExists(Guid id)
        {
            bool result = false;
            try
            {
                lock (syncRoot)
                {
                    using var db = new LiteDatabase(DatabasePath);
                    var col = db.GetCollection<CustomFixture>();
                    // Exists stops at the first match instead of loading every record.
                    result = col.Query().Where(o => o.Id.Equals(id)).Exists();
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable file, is logged and reported as "not found"
                // rather than thrown.
                App.Logger.LogException(ex);
            }
            return result;
        }
        public Node CreateCustomFixturesNode(ILocalizationViewModel localization)
        {
            Guard.IsNotNull(localization);

            // Both strings are looked up by key through the localization view model.
            var name = localization.FindLocalizedStringOrReturnTheKey("CustomFixtures");
            var tooltip = localization.FindLocalizedStringOrReturnTheKey("CustomFixturesTooltip");
            return new Node(name)
            {
                Id = customFixturesId,
                Name = name,
                Tooltip = tooltip
            };
        }
        public bool IsCustomFixturesNode(Node node)
        {
            // A null node gives false for every test. Otherwise true for the root marker node or
            // for any node whose value is a stored fixture type or a list of V2 fixtures.
            return node?.Id == customFixturesId
                || node?.Value is CustomFixture
                || node?.Value is CustomFixtureV2
                || node?.Value is List<CustomFixtureV2>;
        }
        public bool FixturesTheSame(Node node0, Node node1)
        {
            var result = false;
            // Both nodes must hold a CustomFixture; V2 values or a null node give false.
            var fixture0 = node0?.Value as CustomFixture;
            if (fixture0 is not null)
            {
                var fixture1 = node1?.Value as CustomFixture;
                if (fixture1 is not null)
                {
                    // Only the Ids are compared, so two nodes holding different copies of the same
                    // stored fixture count as the same.
                    result = fixture0.Id.Equals(fixture1.Id);
                }
            }
            return result;
        }
        public Node CreateCustomFixtureNode(CustomFixture fixture)
        {
            Guard.IsNotNull(fixture);
            return new Node(fixture)
            {
                Name = fixture.Name
            };
        }
        public Node CreateCustomFixtureV2Node(CustomFixtureV2 fixture)
        {
            Guard.IsNotNull(fixture);
            return new Node(fixture)
            {
                Name = fixture.Name
            };
        }
        public Node CreateDmxModeNode(CustomFixture fixture, ILocalizationViewModel localization)
        {
            Guard.IsNotNull(fixture);
            Guard.IsNotNull(localization);
            // The label is the fader count and the localized "Ch" text; a fixture with 3 faders
            // gives "3" followed by that text.
            var name = this.CreateCustomFixtureDmxModeDescription(localization, fixture.DmxMode.Faders.Length);
            // The tooltip puts the fixture name in front of the channel label.
            var tooltip = $"{fixture.Name} {name}";
            return new Node(fixture)
            {
                Name = name,
                Tooltip = tooltip
            };
        }
        private string CreateCustomFixtureDmxModeDescription(ILocalizationViewModel localization, Int32 numberOfChannels)
        {
            Guard.IsNotNull(localization);
            var channelDescription = localization.FindLocalizedStringOrReturnTheKey("Ch");
            var description = $"{numberOfChannels} {channelDescription}";
            return description;
        }
        public bool IsTheSameDmxMode(Node node0, Node node1)
        {
            var result = false;
            var fixture0 = node0?.Value as CustomFixture;
            if (fixture0 is not null)
            {
                var fixture1 = node1?.Value as CustomFixture;
                if (fixture1 is not null)
                {
                    // Compares fixture Ids, as FixturesTheSame does, so any two nodes holding the
                    // same fixture count as the same mode.
                    result = fixture0.Id.Equals(fixture1.Id);
                }
            }
            return result;
        }
        public CustomFixture ConvertToCustomFixture(RALBENOR.Data.Models.State.FixtureGroupState fixture)
            => this.Converter.ConvertToCustomFixture(fixture);

        public FixturePresenter ConvertToFixture(CustomFixture fixture, ILocalizationViewModel localization)
        {
            Guard.IsNotNull(fixture);
            Guard.IsNotNull(localization);

            // Each fader is converted with ConvertToFaderViewModel, which throws if a fader has no
            // channel config.
            var faderVMs = fixture.DmxMode.Faders
                .Select(o => this.ConvertToFaderViewModel(o, localization))
                .ToList();

            var numberOfChannelsDescription = this.CreateCustomFixtureDmxModeDescription(localization, faderVMs.Count);
            // Each channel's offset is its position in the fader list, so offsets run 0, 1, 2 in
            // fader order. Each channel gets a fresh Guid, so converting the same fixture twice
            // gives different channel Ids. Every channel has the fixed 0 to 255 range.
            var channelRecords = faderVMs.Select(static (f, i) => new ChannelRecord(
                Id: System.Guid.NewGuid(),
                Offset: (ushort)i,
                Metadata: new LedChannelMetadata
                {
                    Name = f.MappingName,
                    Function = f.Settings.ChannelType,
                },
                MappingName: f.MappingName,
                EnrichedMetadata: null,
                Inverted: false,
                IsLocked: false,
                Minimum: 0.0,
                Maximum: 255.0,
                LowerBound: 0,
                UpperBound: 255)).ToImmutableArray();

            // Universe and start channel are 0, so the fixture starts with no patch address.
            // DatabaseId holds the stored fixture Id, which lets IsCustomFixture match the
            // presenter back to its record.
            var record = new FixtureRecord
            {
                Id = fixture.Id,
                Name = fixture.Name,
                Universe = 0,
                StartChannel = 0,
                ChannelCount = (ushort)faderVMs.Count,
                Channels = channelRecords,
                Source = FixtureSource.Manual,
                DatabaseId = fixture.Id,
                Mode = numberOfChannelsDescription,
            };
            // Only the record, converter and localization are passed; the other constructor
            // arguments are null.
            var fixturePresenter = new FixturePresenter(
                record,
                null,
                this.Converter,
                null,
                null,
                localization);

            return fixturePresenter;
        }
        #region ICustomFixtureV2Lookup

        /// <summary>
        /// Upserts by Id, as AddOrReplaceAsync does, and returns the same instance it was given.
        /// </summary>
        public CustomFixtureV2 AddOrReplaceV2(CustomFixtureV2 fixture)
        {
            lock (syncRoot)
            {
                using var db = new LiteDatabase(DatabasePath);
                var col = db.GetCollection<CustomFixtureV2>();
                col.EnsureIndex(o => o.Id);
                col.Upsert(fixture);
                return fixture;
            }
        }

        /// <summary>
        /// Applies deletions and then upserts on one open database under the lock. A fixture whose
        /// Id is in both lists therefore ends up stored.
        /// </summary>
        public void SaveFamilyV2(IReadOnlyList<CustomFixtureV2> upserts, IReadOnlyList<Guid> deletedIds)
        {
            Guard.IsNotNull(upserts, nameof(upserts));
            Guard.IsNotNull(deletedIds, nameof(deletedIds));
            lock (syncRoot)
            {
                using var db = new LiteDatabase(DatabasePath);
                var col = db.GetCollection<CustomFixtureV2>();
                col.EnsureIndex(o => o.Id);
                foreach (var id in deletedIds)
                {
                    // An Id that is not stored is skipped; the return value is ignored.
                    col.Delete(id);
                }
                foreach (var fixture in upserts)
                {
                    col.Upsert(fixture);
                }
            }
        }

        public List<CustomFixtureV2> GetAllFixturesV2()
        {
            lock (syncRoot)
            {
                using var db = new LiteDatabase(DatabasePath);
                var col = db.GetCollection<CustomFixtureV2>();
                // ToList reads all documents before the database is disposed.
                return col.FindAll().ToList();
            }
        }

        public CustomFixtureV2? GetFixtureV2ById(Guid id)
        {
            lock (syncRoot)
            {
                using var db = new LiteDatabase(DatabasePath);
                var col = db.GetCollection<CustomFixtureV2>();
                // Returns null when no V2 fixture has this Id.
                return col.FindById(id);
            }
        }

        public bool DeleteV2(Guid id)
        {
            lock (syncRoot)
            {
                using var db = new LiteDatabase(DatabasePath);
                var col = db.GetCollection<CustomFixtureV2>();
                // True only if a document with this Id was removed.
                return col.Delete(id);
            }
        }

        /// <inheritdoc />
        public bool IsCustomFixtureV2(Guid id)
        {
            lock (syncRoot)
            {
                using var db = new LiteDatabase(DatabasePath);
                var col = db.GetCollection<CustomFixtureV2>();
                // Loads the whole document just to test whether it exists.
                return col.FindById(id) != null;
            }
        }

        public Node CreateDmxModeV2Node(CustomFixtureV2 fixture, ILocalizationViewModel localization)
        {
            Guard.IsNotNull(fixture);
            Guard.IsNotNull(localization);
            // The label uses the number of V2 channels, in the same format as CreateDmxModeNode.
            var name = this.CreateCustomFixtureDmxModeDescription(localization, fixture.Channels.Length);
            var tooltip = $"{fixture.Name} {name}";
            return new Node(fixture)
            {
                Id = fixture.Id.GetHashCode(),
                Name = name,
                Tooltip = tooltip,
            };
        }

        public FixturePresenter ConvertV2ToFixture(CustomFixtureV2 fixture, ILocalizationViewModel localization)
        {
            Guard.IsNotNull(fixture);
            Guard.IsNotNull(localization);
            var numberOfChannelsDescription = this.CreateCustomFixtureDmxModeDescription(localization, fixture.Channels.Length);
            // Unlike the V1 conversion, this lambda is not static because it passes the fixture to
            // ChannelMetadataEnricher. It also carries each channel's default value into the
            // metadata.
            var channelRecords = fixture.Channels.Select((ch, i) => new ChannelRecord(
                Id: System.Guid.NewGuid(),
                Offset: (ushort)i,
                Metadata: new LedChannelMetadata
                {
                    Name = ch.Name,
                    Function = ch.ChannelType,
                    DefaultValue = ch.DefaultValue,
                },
                MappingName: ch.Name,
                EnrichedMetadata: ChannelMetadataEnricher.BuildChannelMetadataFromV2(fixture, i),
                Inverted: false,
                IsLocked: false,
                Minimum: 0.0,
                Maximum: 255.0,
                LowerBound: 0,
                UpperBound: 255)).ToImmutableArray();

            // Built the same way as the V1 record: unpatched at universe 0 and channel 0, with
            // DatabaseId set to the V2 fixture's Id.
            var record = new FixtureRecord
            {
                Id = fixture.Id,
                Name = fixture.Name,
                Universe = 0,
                StartChannel = 0,
                ChannelCount = (ushort)fixture.Channels.Length,
                Channels = channelRecords,
                Source = FixtureSource.Manual,
                DatabaseId = fixture.Id,
                Mode = numberOfChannelsDescription,
            };
            var fixturePresenter = new FixturePresenter(
                record,
                null,
                this.Converter,
                null,
                null,
                localization);
            return fixturePresenter;
        }

        #endregion
        /// <summary>
        /// Builds one fader view model from a stored fader. The fader's channel config is required,
        /// and its name becomes the mapping name.
        /// </summary>
        public IFaderViewModel ConvertToFaderViewModel(CustomFader fader, ILocalizationViewModel localization)
        {
            Guard.IsNotNull(fader);
            Guard.IsNotNull(localization);
            var channelConfig = fader.ChannelConfig;
            Guard.IsNotNull(channelConfig);
            // The channel settings are converted with the same localization, so channel type
            // labels match the current language.
            var settings = this.Converter.ConvertToDmxChannelConfigViewModel(channelConfig, localization);
            IFaderViewModel result = new FaderViewModel(this.Converter, localization)
            {
                MappingName = channelConfig.Name,
                Settings = settings,
                Minimum = 0.0,
                Maximum = 255.0,
            };
            return result;
        }
    }
}
