using System.Collections.Generic;
using System.Linq;
using RALBENOR.Output.ProManaged.DinPixie.V2;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.DinPixieV2
{
    /// <summary>
    /// One setting on one output, everything a device row needs to draw and
    /// commit it. Built off <see cref="DinPixieSetting"/>, so nothing here
    /// knows which setting it is.
    ///
    /// It holds the value it means to send, which is not always the value the
    /// device reported. Edits stage into <c>stage</c>; the owner decides when
    /// they reach the wire.
    /// </summary>
    public sealed partial class DinPixieV2SettingRowViewModel : ReactiveObject
    {
        private readonly DinPixieSetting _setting;
        private readonly System.Action<DinPixieV2SettingRowViewModel, uint> _stage;
        private readonly IReadOnlyList<DinPixieListItem> _allItems;

        private uint _draft;
        private IReadOnlySet<uint> _excluded = new System.Collections.Generic.HashSet<uint>();

        [Reactive] private string _label;
        [Reactive] private bool _isVisible;
        [Reactive] private bool _isModified;
        [Reactive] private bool _showsChangeMarker;
        [Reactive] private string _deviceValueText;
        [Reactive] private string _clampNote;
        [Reactive] private bool _isEnabled;

        /// <summary>
        /// Set once, never changed. When false the owner draws the label
        /// itself.
        /// </summary>
        public bool ShowsLabel
        {
            get => _showsLabel;
            init => _showsLabel = value;
        }

        private readonly bool _showsLabel = true;

        public DinPixieV2SettingRowViewModel(DinPixieSetting setting, byte output, DinPixieConfigKey key, IReadOnlyList<DinPixieListItem> items, string label, string unit, System.Action<DinPixieV2SettingRowViewModel, uint> stage)
        {
            System.ArgumentNullException.ThrowIfNull(setting);
            System.ArgumentNullException.ThrowIfNull(items);
            System.ArgumentNullException.ThrowIfNull(stage);

            _setting = setting;
            _stage = stage;
            _label = label;
            Unit = unit;
            Output = output;
            Key = key;
            Kind = ToKind(setting.Type);
            // Only a Choice row keeps its items; Toggle and Number rows always get an empty list,
            // so Format and RefreshItems never see stray items for them.
            _allItems = Kind == DinPixieV2RowKind.Choice ? items : System.Array.Empty<DinPixieListItem>();
            Items = _allItems;
        }

        public ushort SettingId => _setting.Id;

        public byte Output { get; }

        public DinPixieConfigKey Key { get; }

        public DinPixieV2RowKind Kind { get; }

        public bool IsWritable => _setting.IsWireWritable;

        public string Unit { get; }

        public double Min => _setting.Min;

        public double Max => _setting.Max;

        /// <summary>
        /// The rows a Choice row may offer, less the excluded ones. The row the
        /// draft holds always stays.
        /// </summary>
        public IReadOnlyList<DinPixieListItem> Items { get; private set; }

        public uint DraftValue => _draft;

        /// <summary>
        /// The item the draft picks, for a Choice row.
        /// </summary>
        public DinPixieListItem SelectedItem
        {
            // Null when no offered item carries the draft value, such as a device value outside
            // the list.
            get => Items.FirstOrDefault(item => item.Value == _draft);
            set
            {
                // A null pick, as a list sends when its items are replaced, is dropped rather than
                // staged as a change.
                if (value is not null)
                {
                    Submit(value.Value);
                }
            }
        }

        /// <summary>
        /// The draft, for a Number row. A value that only echoes the clamp of
        /// an out-of-range draft is ignored.
        /// </summary>
        public double NumberValue
        {
            get => _draft;
            set
            {
                // When the draft is out of range the control clamps what it shows and writes that
                // back; staging it would overwrite the device value nobody touched. With Min 0,
                // Max 100 and a draft of 150, a write of 100 is ignored.
                if (IsClampEcho(value))
                {
                    return;
                }

                Submit(value);
            }
        }

        public bool IsChecked
        {
            get => _draft != 0;
            // Submit does not change the draft; the stage callback is expected to report back
            // through ApplyDeviceValue.
            set => Submit(value ? 1 : 0);
        }

        public uint Clamp(double value)
        {
            // NaN cannot be clamped or cast meaningfully, so it falls back to Min.
            if (double.IsNaN(value))
            {
                return (uint)Min;
            }

            // Rounds half away from zero before clamping, so 2.5 becomes 3 and -0.4 becomes 0 when
            // Min is 0. Min is assumed not negative, since the result is cast to uint.
            return (uint)System.Math.Clamp(System.Math.Round(value, System.MidpointRounding.AwayFromZero), Min, Max);
        }

        public string Format(uint value, System.Func<string, string> localize)
        {
            return Kind switch
            {
                DinPixieV2RowKind.Choice => _allItems.FirstOrDefault(item => item.Value == value)?.Name ?? value.ToString(),
                DinPixieV2RowKind.Toggle => localize(value != 0 ? "Yes" : "No"),
                _ => string.IsNullOrEmpty(Unit) ? value.ToString() : $"{value} {Unit}",
            };
        }

        /// <summary>
        /// State the device has confirmed, rather than something typed here.
        /// Updates the draft without staging it.
        /// </summary>
        internal void ApplyDeviceValue(uint value)
        {
            // An unchanged value raises nothing, which keeps controls from echoing writes back.
            if (_draft == value)
            {
                return;
            }

            _draft = value;
            // Items are refreshed before the change is raised, so the newly held choice is already
            // among Items when SelectedItem is read.
            RefreshItems();
            RaiseDraftChanged();
        }

        /// <summary>
        /// Choice rows Pixie Direct will refuse to apply: the zone is busy.
        /// A row currently holding one stays, so the control still shows what
        /// the output is doing.
        /// </summary>
        public void Exclude(IReadOnlySet<uint> values)
        {
            // The same set again is ignored, so repeated busy reports do not rebuild the list.
            if (_excluded.SetEquals(values))
            {
                return;
            }

            _excluded = values;
            RefreshItems();
            this.RaisePropertyChanged(nameof(SelectedItem));
        }

        private void RefreshItems()
        {
            IReadOnlyList<DinPixieListItem> visible = _excluded.Count == 0
                ? _allItems
                : _allItems.Where(item => item.Value == _draft || !_excluded.Contains((uint)item.Value)).ToList();

            // Items is replaced only when its contents differ, because a new list makes the
            // control drop and re-pick its selection.
            if (!visible.SequenceEqual(Items))
            {
                Items = visible;
                this.RaisePropertyChanged(nameof(Items));
            }
        }

        private bool IsClampEcho(double value)
        {
            return (_draft < Min || _draft > Max) && value == Clamp(_draft);
        }

        private void Submit(double value)
        {
            // The clamped value goes to the owner; the draft itself is left to change by way of
            // the device.
            _stage(this, Clamp(value));
            RaiseDraftChanged();
        }

        private void RaiseDraftChanged()
        {
            this.RaisePropertyChanged(nameof(DraftValue));
            this.RaisePropertyChanged(nameof(SelectedItem));
            this.RaisePropertyChanged(nameof(NumberValue));
            this.RaisePropertyChanged(nameof(IsChecked));
        }

        private static DinPixieV2RowKind ToKind(string value) => value switch
        {
            "enum" => DinPixieV2RowKind.Choice,
            "bool" => DinPixieV2RowKind.Toggle,
            _ => DinPixieV2RowKind.Number,
        };
    }
}
