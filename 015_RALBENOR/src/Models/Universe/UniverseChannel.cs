using RALBENOR.Data.ViewModels;
using System;
using System.Reactive;
using Avalonia.Media;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;

namespace RALBENOR.Models.Universe
{
    /// <summary>Class UniverseChannel.</summary>
    /// <seealso cref="SelectableItem{System.Byte}" />
    public sealed partial class UniverseChannel : SelectableItem<byte>
    {
        private readonly ushort _id;
        private double _opacity;

        /// <summary>
        /// The brush starts fully transparent, so no selection colour shows until one is set.
        /// </summary>
        [Reactive]
        private SolidColorBrush _selectedColor = new (ConstColors.Instance.TextPrimaryBrush.Color, 0);

        /// <summary>Initializes a new instance of the <see cref="UniverseChannel" /> class.</summary>
        /// <param name="id">The identifier.</param>
        public UniverseChannel(ushort id)
        {
            _id = id;
        }

        /// <summary>Gets the identifier.</summary>
        /// <value>The identifier.</value>
        public ushort Id => _id;

        /// <summary>Gets or sets the opacity.</summary>
        /// <value>The opacity.</value>
        public double Opacity
        {
            get => _opacity;
            set
            {
                // Assigning the current value again raises no change notification.
                if (_opacity == value)
                {
                    return;
                }

                _opacity = value;
                this.RaisePropertyChanged();
            }
        }
    }
}
