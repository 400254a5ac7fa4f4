using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RALBENOR.Fixtures.DBNew.Tables;
using Type = RALBENOR.Fixtures.DBNew.Tables.Type;

namespace RALBENOR.Fixtures.DBNew
{
    /// <summary>
    /// The fixture library database in its plainest form: a plain SQLite file created from the
    /// <see cref="FixtureContext"/> model, holding a few generic fixtures so that browsing and
    /// patching have something to show when no library database has been installed.
    /// </summary>
    public static class GenericFixtureDatabase
    {
        /// <summary>Id of the "Generic" manufacturer.</summary>
        public const int GenericManufacturerId = 1;

        /// <summary>
        /// Creates the database file from the model and fills it with the generic fixtures, unless
        /// the file already exists.
        /// </summary>
        /// <param name="databaseFullFilename">Full path of the database file.</param>
        /// <returns><c>true</c> when a new database was created.</returns>
        public static bool EnsureCreated(string databaseFullFilename)
        {
            if (File.Exists(databaseFullFilename))
                return false;

            var folder = Path.GetDirectoryName(Path.GetFullPath(databaseFullFilename))!;
            Directory.CreateDirectory(folder);

            using var context = new FixtureContext(folder, databaseFullFilename);
            context.Database.EnsureCreated();

            var types = new[] { "Dimmer", "RGB", "Pan/Tilt", "Shutter" }
                .Select((name, i) => new Type { Id = i + 1, Name = name })
                .ToDictionary(t => t.Name!);
            context.ChannelsTypes.AddRange(types.Values);

            var manufacturer = new Manufacturer
            {
                Id = GenericManufacturerId,
                ShortName = "Generic",
                Url = string.Empty,
                Fixtures = new List<Fixture>()
            };
            context.FixtureManufactures.Add(manufacturer);

            int fixtureId = 0, modeId = 0, channelId = 0, presetId = 0;

            void AddFixture(string name, params (string Mode, (string Channel, string Type)[] Channels)[] modes)
            {
                var fixtureGuid = Guid.NewGuid();
                var fixture = new Fixture
                {
                    GuidId = fixtureGuid,
                    GuidDb = fixtureGuid.ToString(),
                    Id = ++fixtureId,
                    Name = name,
                    DateModified = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                    ManualUrl = string.Empty,
                    LastUpdateTime = DateTime.UtcNow,
                    ManufacturerId = GenericManufacturerId,
                    DmxModes = new List<DmxMode>()
                };

                foreach (var (modeName, channels) in modes)
                {
                    var mode = new DmxMode
                    {
                        Id = ++modeId,
                        Name = modeName,
                        ChannelCount = channels.Length,
                        FixtureId = fixture.Id,
                        FixtureGuid = fixtureGuid,
                        Channels = new List<Channel>()
                    };

                    for (int i = 0; i < channels.Length; i++)
                    {
                        var channel = new Channel
                        {
                            Id = ++channelId,
                            Name = channels[i].Channel,
                            AttribId = i + 1,
                            Type = types[channels[i].Type],
                            Default = 0,
                            // 8-bit channels: neither byte of a 16-bit pair is set.
                            LowByte = -1,
                            HighByte = -1,
                            Presets = new List<Preset>()
                        };

                        // A shutter channel carries the usual closed / open / strobe ranges.
                        if (channels[i].Type == "Shutter")
                        {
                            channel.Presets.Add(new Preset { Id = ++presetId, Name = "Closed", AttribId = i + 1, Min = 0, Max = 9 });
                            channel.Presets.Add(new Preset { Id = ++presetId, Name = "Open", AttribId = i + 1, Min = 10, Max = 19 });
                            channel.Presets.Add(new Preset { Id = ++presetId, Name = "Strobe", AttribId = i + 1, Min = 20, Max = 255 });
                        }

                        channel.PresetCount = channel.Presets.Count;
                        mode.Channels.Add(channel);
                    }

                    fixture.DmxModes.Add(mode);
                }

                manufacturer.Fixtures.Add(fixture);
            }

            AddFixture("Dimmer",
                ("1 Channel", new[] { ("Dimmer", "Dimmer") }));
            AddFixture("RGB LED Par",
                ("3 Channel", new[] { ("Red", "RGB"), ("Green", "RGB"), ("Blue", "RGB") }),
                ("4 Channel", new[] { ("Dimmer", "Dimmer"), ("Red", "RGB"), ("Green", "RGB"), ("Blue", "RGB") }));
            AddFixture("RGBW LED Par",
                ("4 Channel", new[] { ("Red", "RGB"), ("Green", "RGB"), ("Blue", "RGB"), ("White", "RGB") }));
            AddFixture("Moving Head",
                ("4 Channel", new[] { ("Pan", "Pan/Tilt"), ("Tilt", "Pan/Tilt"), ("Dimmer", "Dimmer"), ("Shutter", "Shutter") }));

            context.SaveChanges();
            return true;
        }
    }
}
