/*
 * Edits the oscillator settings of a SceneKnobViewModel taken from the DataContext. The speed is
 * stored as an index into a speed table. The up and down commands step that index within bounds
 * and raise a change for SpeedDisplay, which shows the table entry with a "Bar" suffix. A toggle
 * from the markup switches the oscillator function on or off. When it turns on, any setting at
 * zero or below gets a default. Without a knob view model, every action does nothing.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Interactivity;
using RALBENOR.Data;
using RALBENOR.ViewModels.Controls.LedMapping;
using ReactiveUI;

namespace RALBENOR.Pages.Controls.LedMapping;

public partial class OscillatorPopup : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// These defaults apply only when the oscillator is switched on while the stored value is zero
    /// or below.
    /// </summary>
    private const int DEFAULT_OSCILLATOR_SPEED = 7;
    private const int DEFAULT_OSCILLATOR_SHAPE = 50;

    private SceneKnobViewModel? _target;
    private readonly ICommand _increaseSpeedCommand;
    private readonly ICommand _decreaseSpeedCommand;
    public event PropertyChangedEventHandler? PropertyChanged;

    public OscillatorPopup()
    {
        // The commands exist before the markup loads: the speed buttons bind them once, and the
        // properties raise no change afterwards.
        _increaseSpeedCommand = ReactiveCommand.Create(IncreaseSpeed);
        _decreaseSpeedCommand = ReactiveCommand.Create(DecreaseSpeed);

        InitializeComponent();
                
        // The named toggle exists only after InitializeComponent. If the toggle is not found,
        // toggling never reaches the model.
        var oscToggle = this.FindControl<RALBENOR.Avalonia.RalbenorToggle>("OscillatorToggle");
        if (oscToggle != null)
            oscToggle.Changed += OnOscillatorToggled;
    }
    
    public ICommand IncreaseSpeedCommand => _increaseSpeedCommand;
    public ICommand DecreaseSpeedCommand => _decreaseSpeedCommand;
    
    /// <summary>
    /// Display text showing the current speed value with 'Bar' suffix
    /// </summary>
    public string SpeedDisplay
    {
        get
        {
            if (_target == null) return "1 Bar";
            // Clamping keeps an out-of-range stored index displayable. For example, with 8
            // entries, index 12 shows entry 7 and index -1 shows entry 0.
            var index = Math.Clamp(_target.OscillatorSpeed, 0, AppConstraints.OscillationSpeeds.Count - 1);
            return $"{AppConstraints.OscillationSpeeds[index]} Bar";
        }
    }
    
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other DataContext type leaves _target null. SpeedDisplay is refreshed because it
        // reads the new target.
        _target = DataContext as SceneKnobViewModel;
        NotifyPropertyChanged(nameof(SpeedDisplay));
    }
    
    /// <summary>
    /// Move the oscillator speed up by one step
    /// </summary>
    private void IncreaseSpeed()
    {
        if (_target == null) return;
        // The upper bound comes from OscillationSpeedCalculated. At either limit nothing changes
        // and no notification is raised.
        var maxIndex = AppConstraints.OscillationSpeedCalculated.Count - 1;
        if (_target.OscillatorSpeed < maxIndex)
        {
            _target.OscillatorSpeed ++;
            NotifyPropertyChanged(nameof(SpeedDisplay));
        }
    }
    
    /// <summary>
    /// Move the oscillator speed down by one step
    /// </summary>
    private void DecreaseSpeed()
    {
        if (_target == null) return;
        if (_target.OscillatorSpeed > 0)
        {
            _target.OscillatorSpeed --;
            NotifyPropertyChanged(nameof(SpeedDisplay));
        }
    }
    
    private void NotifyPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
        
    private void OnOscillatorToggled(bool newValue)
    {
        if (_target == null) return;
        
        if (newValue)
        {
            // Turning ON
            if (!_target.HasOscillator)
            {
                // A function of 1 switches the oscillator on. This runs only when none is active,
                // so toggling on an existing oscillator keeps its settings.
                _target.OscillatorFunc = 1;
                if (_target.OscillatorAmount <= 0)
                    _target.OscillatorAmount = 128;
                if (_target.OscillatorSpeed <= 0)
                    _target.OscillatorSpeed = DEFAULT_OSCILLATOR_SPEED;
                if (_target.OscillatorShape <= 0)
                    _target.OscillatorShape = DEFAULT_OSCILLATOR_SHAPE;
                NotifyPropertyChanged(nameof(SpeedDisplay));
            }
        }
        else
        {
            // Turning OFF
            if (_target.HasOscillator)
            {
                // Only the function is cleared. Amount, speed and shape stay as they are, so a
                // later switch-on reuses them.
                _target.OscillatorFunc = 0;
            }
        }
    }
}
