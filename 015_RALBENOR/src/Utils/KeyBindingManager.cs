/*
 * Tracks held keys and links named controls to faders through a learn step. OnLearn stores a fader
 * and starts learning. Learn binds a control name to that fader and ends learning. Handle then
 * passes later values for a bound control name on to its fader.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils
{
    public class KeyBindingManager
    {
        private IFaderViewModel _faderViewModel;
        private bool _learningStarted = false;
        public HashSet<Key> _pressedKeys = new HashSet<Key>();

        /// <summary>
        /// Keyed by control name; learning the same name again replaces its fader.
        /// </summary>
        private readonly Dictionary<string, IFaderViewModel> _layersConfig = new();

        public KeyBindingManager()
        {
        }

        public void KeyDown(Key key)
        {
            _pressedKeys.Add(key);
        }

        public void KeyUp(Key key)
        {
            _pressedKeys.Remove(key);
        }

        public bool IsCtrlKeyPressed()
        {
            return _pressedKeys.Contains(Key.LeftCtrl) || _pressedKeys.Contains(Key.RightCtrl);
        }

        public bool IsShiftKeyPressed()
        {
            return _pressedKeys.Contains(Key.LeftShift) || _pressedKeys.Contains(Key.RightShift);
        }

        public bool IsLearingRuning()
        {
            return _learningStarted;
        }

        public void Learn(string control)
        {
            _layersConfig[control] = _faderViewModel;
            _learningStarted = false;
            // Queues the unselect of the learned fader on the UI thread without waiting for it.
            Dispatcher.UIThread.InvokeAsync(UnselectAfterLearningUnfortunatelyWeHaveToDoItHere);
        }

        public void Handle(string control, int value)
        {
            // Values for control names that were never learned are ignored.
            if (_layersConfig.ContainsKey(control))
            {
                _layersConfig[control].SetFaderValueByUserAction(value);
            }
        }

        /// <summary>
        /// The pointer event args are not read; only the fader is kept.
        /// </summary>
        public void OnLearn(IFaderViewModel fader, PointerPressedEventArgs e)
        {
            _faderViewModel = fader;
            _learningStarted = true;
        }

        private void UnselectAfterLearningUnfortunatelyWeHaveToDoItHere()
        {
            _faderViewModel.Unselect();
        }
    }
}
