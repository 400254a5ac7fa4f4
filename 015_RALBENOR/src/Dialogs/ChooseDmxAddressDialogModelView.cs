/*
 * Backs a dialog where the user picks a DMX start address for a fixture from a list of candidate
 * addresses. The constructor turns each candidate into a styled combo box item and selects the one
 * equal to the requested start. Each non-negative selection rewrites the mapping message and
 * raises OnDmxAddressChanged with the chosen start and an end capped at the universe size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using RALBENOR.Data;
using RALBENOR.Utils;
using ReactiveUI;

namespace RALBENOR.Dialogs
{
    public class ChooseDmxAddressDialogModelView: ReactiveObject
    {
        public event KeyDownHandler OnKeyDown;
        public event DmxAddressChangedHandler OnDmxAddressChanged;
        
        public delegate void KeyDownHandler(Key e);
        public delegate void DmxAddressChangedHandler(DmxAddress address);
        
        private string _outputMessage;
        private string _title;
        private string _mapMessage;
        private int _selectedIndex;
        private string _fixtureName;
        private int _fixtureSize;
        private List<int> _indexes;
        private List<ComboBoxItem> _parameters;

        public ChooseDmxAddressDialogModelView(string title, string outputMessage, string fixtureName, int fixtureSize,
            int start, List<int> indexes)
        {
            Title = title;
            OutputMessage = outputMessage;
            _fixtureName = fixtureName;
            _fixtureSize = fixtureSize;
            _indexes = indexes;
            // One item per candidate in list order, so a combo box position maps straight back to
            // _indexes.
            Parameters = _indexes.Select(a => new ComboBoxItem()
            {
                Background = new SolidColorBrush(Color.Parse("#151618")),
                Height = 30,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Content = $"{a}"
            }).ToList();
            // IndexOf gives -1 when start is not a candidate; the setter ignores negatives,
            // leaving _selectedIndex at 0, so the next line reports the first candidate.
            SelectedIndex = _indexes.IndexOf(start);
            MapMessage = $"Fixture '{_fixtureName}' will be mapped to DMX{_indexes[SelectedIndex]}";
            OnDmxAddressChanged?.Invoke(new DmxAddress(){Start = indexes[0], End = Math.Min(AppConstraints.UniverseSize, indexes[0] + _fixtureSize)});
        }

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public string OutputMessage
        {
            get => _outputMessage;
            set => this.RaiseAndSetIfChanged(ref _outputMessage, value);
        }

        public string MapMessage
        {
            get => _mapMessage;
            set => this.RaiseAndSetIfChanged(ref _mapMessage, value);
        }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                //From -1 to max because is also triggered manually in the constructor
                if (value >= 0)
                {
                    // Only the property notification depends on a change; the message and event
                    // below run on every non-negative assignment, even a repeat.
                    this.RaiseAndSetIfChanged(ref _selectedIndex, value);
                    MapMessage = $"Fixture '{_fixtureName}' will be mapped to DMX{_indexes[value]}";
                    // End is start plus fixture size, capped at AppConstraints.UniverseSize; start
                    // 10 with size 6 gives End 16 when the cap allows.
                    OnDmxAddressChanged?.Invoke(new DmxAddress(){Start = _indexes[value], End = Math.Min(AppConstraints.UniverseSize, _indexes[value] + _fixtureSize)});
                }
            }
        }

        /// <summary>
        /// Raises no change notification, so replacing the list is not announced to the view.
        /// </summary>
        public List<ComboBoxItem> Parameters
        {
            get => _parameters;
            set => _parameters = value;
        }
    }
}
