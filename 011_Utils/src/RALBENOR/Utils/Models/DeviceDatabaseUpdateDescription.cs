/*
 * A reactive model of one device-database update; version and address are plain properties that
 * raise no change notice, while the [Reactive] field gets a generated notifying property.
 */
using System.Reactive;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.Utils.Models
{
    public sealed partial class DeviceDatabaseUpdateDescription : ReactiveObject
    {
        private string? _version;
        private string? _uri;

        [Reactive]
        private bool _IsCurrent;

        public string? Version { get => _version; set => _version = value; }
        public string? Uri { get => _uri; set => _uri = value; }
    }
}
