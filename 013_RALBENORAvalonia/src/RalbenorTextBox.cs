/*
 * Extends the Avalonia TextBox with a dark or white look, validation feedback, a read-only display
 * mode, and commands for Enter and for pointer clicks. Property changes go through
 * OnPropertyChanged, which keeps the :dark, :white, :unfocus, :selected and :midi pseudo-classes
 * in step and runs validation again whenever Text changes. HandleError checks the text first
 * against ValidationFunc and then against LinkedValues. It stores the result in ValidationError
 * and toggles :error and :success. OnApplyTemplate fetches the template parts, and
 * ChangeTextPresenter then shows either the editing presenter or the plain text block, depending
 * on IsReadOnly.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Avalonia.Views.Controls
{
    /// <summary>
    /// Declares the pseudo-classes that styles can target; each one is set or cleared by the
    /// methods of this class, not by the base TextBox.
    /// </summary>
    [PseudoClasses(
        ":dark", 
        ":white", 
        ":error", 
        ":success",
        ":selected", 
        ":unfocus", 
        ":midi"
    )]
    public class RalbenorTextBox : TextBox
    {
        // ------ PROPERTIES ------
        public static readonly StyledProperty<RalbenorTextBoxStyle> StyleProperty =
            AvaloniaProperty.Register<RalbenorTextBox, RalbenorTextBoxStyle>(nameof(StyleProperty), RalbenorTextBoxStyle.Dark);

        public static readonly StyledProperty<IBrush> ValidationMessageBrushProperty =
            AvaloniaProperty.Register<RalbenorTextBox, IBrush>(nameof(ValidationMessageBrush));
        
        /// <summary>
        /// Values the text must not equal; HandleError reports ValueNotUniqueMessage on an exact,
        /// case-sensitive match. The default is a single list created once at registration, so
        /// every instance that never sets this property uses that same list.
        /// </summary>
        public static readonly StyledProperty<List<string>> LinkedValuesProperty =
            AvaloniaProperty.Register<RalbenorTextBox, List<string>>(nameof(LinkedValues), new ());
        
        public List<string> LinkedValues { 
            get => GetValue(LinkedValuesProperty); 
            set => SetValue(LinkedValuesProperty, value); }

        /// <summary>
        /// Message HandleError stores in ValidationError when the text equals an entry of
        /// LinkedValues.
        /// </summary>
        public static readonly StyledProperty<string> ValueNotUniqueErrorProperty =
            AvaloniaProperty.Register<RalbenorTextBox, string>(nameof(ValueNotUniqueMessage), "value is not unique");
        
        public string ValueNotUniqueMessage {
            get => GetValue(ValueNotUniqueErrorProperty); 
            set => SetValue(ValueNotUniqueErrorProperty, value); }
        
        /// <summary>
        /// Returns true when the text is valid and receives an empty string when Text is null; when
        /// null, only the LinkedValues check applies.
        /// </summary>
        public static readonly StyledProperty<Func<string, bool>?> ValidationFuncProperty =
            AvaloniaProperty.Register<RalbenorTextBox, Func<string, bool>?>(nameof(ValidationFunc));

        public Func<string, bool>? ValidationFunc { get => GetValue(ValidationFuncProperty); set => SetValue(ValidationFuncProperty, value); }
        
        public static readonly StyledProperty<string> ValidationMessageProperty = AvaloniaProperty.Register<RalbenorTextBox, string>(nameof(ValidationMessage), "value is not valid");

        public string ValidationMessage { get => GetValue(ValidationMessageProperty); set => SetValue(ValidationMessageProperty, value); }
        
        public static readonly DirectProperty<RalbenorTextBox, IEnumerable<Exception>> DataValidationErrorsProperty = AvaloniaProperty.RegisterDirect<RalbenorTextBox, IEnumerable<Exception>>(
            nameof(DataValidationErrors),
            o => o.DataValidationErrors);
        
        private IEnumerable<Exception> _dataValidationErrors = Array.Empty<Exception>();
        
        public IEnumerable<Exception> DataValidationErrors
        {
            get => _dataValidationErrors;
            private set => SetAndRaise(DataValidationErrorsProperty, ref _dataValidationErrors, value);
        }
        
        /// <summary>
        /// Drives the :selected pseudo-class; while IsMidiLearn is true, focus changes overwrite
        /// it.
        /// </summary>
        public static readonly StyledProperty<bool> IsSelectedProperty =
            AvaloniaProperty.Register<RalbenorTextBox, bool>(nameof(IsSelected));

        public bool IsSelected { get => GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

        /// <summary>
        /// An empty string means valid; once HandleError has run, this holds either an empty string
        /// or one of the two messages.
        /// </summary>
        public static readonly StyledProperty<string?> ValidationErrorProperty =
            AvaloniaProperty.Register<RalbenorTextBox, string?>(nameof(ValidationError));
        
        public string? ValidationError { get => GetValue(ValidationErrorProperty); set => SetValue(ValidationErrorProperty, value); }

        /// <summary>
        /// Set by HandleError to true exactly when ValidationError is not empty.
        /// </summary>
        public static readonly StyledProperty<bool> IsValidationErrorVisibleProperty =
            AvaloniaProperty.Register<RalbenorTextBox, bool>(nameof(IsValidationErrorVisible));

        public bool IsValidationErrorVisible {
            get => GetValue(IsValidationErrorVisibleProperty); 
            set => SetValue(IsValidationErrorVisibleProperty, value); }

        /// <summary>
        /// Only matters while IsReadOnly: every press then runs ClickCommand or DoubleClickCommand
        /// with the event args, and the Shift and Control checks are skipped.
        /// </summary>
        public static readonly StyledProperty<bool> IsClickCommandOnlyProperty = AvaloniaProperty.Register<TextBox, bool>(
            nameof(IsClickCommandOnly));
        
        public bool IsClickCommandOnly
        {
            get => GetValue(IsClickCommandOnlyProperty);
            set => SetValue(IsClickCommandOnlyProperty, value);
        }
        
        /// <summary>
        /// Copied into IsEnabled of both the presenter and the text block when the template is
        /// applied; the default is true.
        /// </summary>
        public static readonly StyledProperty<bool> CanSelectProperty = AvaloniaProperty.Register<TextBox, bool>(
            nameof(CanSelect), true);
        
        public bool CanSelect
        {
            get => GetValue(CanSelectProperty);
            set => SetValue(CanSelectProperty, value);
        }

        private string _textOld = string.Empty;

        public string TextOld
        {
            get { return _textOld; }
            set { _textOld = value; }
        }
        
        /// <summary>
        /// Executed with a null parameter when Enter is pressed in an editable box, before the base
        /// class handles the key.
        /// </summary>
        public static readonly DirectProperty<RalbenorTextBox, ICommand> EnterPressedCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorTextBox, ICommand>(
                nameof(EnterPressedCommand),
                button => button.EnterPressedCommand,
                (button, command) => button.EnterPressedCommand = command,
                enableDataValidation: true);

        private ICommand? _enterPressedCommand;

        public ICommand? EnterPressedCommand
        {
            get => _enterPressedCommand;
            set => SetAndRaise(EnterPressedCommandProperty, ref _enterPressedCommand, value);
        }
        
        public static readonly DirectProperty<RalbenorTextBox, ICommand> KeyPressedCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorTextBox, ICommand>(
                nameof(KeyPressedCommand),
                button => button.KeyPressedCommand,
                (button, command) => button.KeyPressedCommand = command,
                enableDataValidation: true);

        private ICommand? _keyPressedCommand;

        public ICommand? KeyPressedCommand
        {
            get => _keyPressedCommand;
            set => SetAndRaise(KeyPressedCommandProperty, ref _keyPressedCommand, value);
        }

        // ------ FIELDS ------
        private TextPresenter? _presenter;
        /// <summary>
        /// Display part shown in place of the presenter while IsReadOnly; like _presenter, it stays
        /// null until OnApplyTemplate runs, which ChangeTextPresenter checks for.
        /// </summary>
        private TextBlock? _textBlock;

        /// <summary>
        /// Receives the PointerPressedEventArgs as its parameter, not ClickCommandParameter.
        /// </summary>
        public static readonly DirectProperty<RalbenorTextBox, ICommand> ClickCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorTextBox, ICommand>(
                nameof(ClickCommand),
                RalbenorTextBox => RalbenorTextBox.ClickCommand,
                (button, command) => button.ClickCommand = command,
                enableDataValidation: true);

        private ICommand? _clickCommand;

        public ICommand? ClickCommand
        {
            get => _clickCommand;
            set => SetAndRaise(ClickCommandProperty, ref _clickCommand, value);
        }
        
        /// <summary>
        /// Receives the event args in click-only mode and DoubleClickCommandParameter otherwise.
        /// </summary>
        public static readonly DirectProperty<RalbenorTextBox, ICommand> DoubleClickCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorTextBox, ICommand>(
                nameof(DoubleClickCommand),
                RalbenorTextBox => RalbenorTextBox.DoubleClickCommand,
                (button, command) => button.DoubleClickCommand = command,
                enableDataValidation: true);

        private ICommand? _doubleClickCommand;

        public ICommand? DoubleClickCommand
        {
            get => _doubleClickCommand;
            set => SetAndRaise(DoubleClickCommandProperty, ref _doubleClickCommand, value);
        }
        
        public static readonly StyledProperty<object?> ClickCommandParameterProperty =
            AvaloniaProperty.Register<RalbenorTextBox, object?>(nameof(ClickCommandParameter));

        public object? ClickCommandParameter
        {
            get => GetValue(ClickCommandParameterProperty);
            set => SetValue(ClickCommandParameterProperty, value);
        }
        
        public static readonly StyledProperty<object?> DoubleClickCommandParameterProperty =
            AvaloniaProperty.Register<RalbenorTextBox, object?>(nameof(DoubleClickCommandParameter));

        public object? DoubleClickCommandParameter
        {
            get => GetValue(DoubleClickCommandParameterProperty);
            set => SetValue(DoubleClickCommandParameterProperty, value);
        }
        
        public static readonly DirectProperty<RalbenorTextBox, ICommand> ApplyCommandProperty =
            AvaloniaProperty.RegisterDirect<RalbenorTextBox, ICommand>(
                nameof(ApplyCommand),
                RalbenorTextBox => RalbenorTextBox.ApplyCommand,
                (button, command) => button.ApplyCommand = command,
                enableDataValidation: true);

        private ICommand? _applyCommand;

        public ICommand? ApplyCommand
        {
            get => _applyCommand;
            set => SetAndRaise(ApplyCommandProperty, ref _applyCommand, value);
        }

        /// <summary>
        /// A FontAwesome icon shown before the text, such as a magnifier on a search box.
        /// </summary>
        public static readonly StyledProperty<string?> IconProperty =
            AvaloniaProperty.Register<RalbenorTextBox, string?>(nameof(Icon));

        public string? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }

        /// <summary>
        /// Shows a button after the text that empties the box.
        /// </summary>
        public static readonly StyledProperty<bool> ShowClearButtonProperty =
            AvaloniaProperty.Register<RalbenorTextBox, bool>(nameof(ShowClearButton));

        public bool ShowClearButton { get => GetValue(ShowClearButtonProperty); set => SetValue(ShowClearButtonProperty, value); }

        /// <summary>
        /// While true, IsSelected follows focus changes and the :midi pseudo-class is set.
        /// </summary>
        public static readonly StyledProperty<bool> IsMidiLearnProperty =
            AvaloniaProperty.Register<RalbenorTextBox, bool>(nameof(IsMidiLearn));

        public bool IsMidiLearn { get => GetValue(IsMidiLearnProperty); set => SetValue(IsMidiLearnProperty, value); }

        /// <summary>
        /// Makes the control focusable by default, so it can take keyboard focus and the
        /// focus-driven :unfocus and MIDI selection logic can react.
        /// </summary>
        static RalbenorTextBox()
        {
            InputElement.FocusableProperty.OverrideDefaultValue(typeof(RalbenorTextBox), true);
        }
        
        public RalbenorTextBox()
        {
            // Runs once with the default style and focus, because OnPropertyChanged does not fire
            // for a default value and :dark and :unfocus would otherwise be missing until Style or
            // focus changed.
            UpdatePseudoClasses(Style);
            PseudoClasses.Set(":unfocus", !IsFocused);
        }

        /// <summary>
        /// Dark sets only :dark and White sets only :white; any other enum value clears both.
        /// </summary>
        private void UpdatePseudoClasses(RalbenorTextBoxStyle style)
        {
            PseudoClasses.Set(":dark", style == RalbenorTextBoxStyle.Dark);
            PseudoClasses.Set(":white", style == RalbenorTextBoxStyle.White);
        }

        public IBrush? ValidationMessageBrush { get => GetValue(ValidationMessageBrushProperty); set => SetValue(ValidationMessageBrushProperty, value); }

        public RalbenorTextBoxStyle Style { get => GetValue(StyleProperty); set => SetValue(StyleProperty, value); }

        /// <summary>
        /// Get requires PART_TextPresenter and PART_TextBox to be present in the template, while
        /// Find lets the clear button be absent.
        /// </summary>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            _presenter = e.NameScope.Get<TextPresenter>("PART_TextPresenter");
            
            // The cursor is chosen from IsReadOnly only here, so it reflects the read-only state
            // at the time the template is applied.
            var cursorType = IsReadOnly
                ? StandardCursorType.Arrow
                : StandardCursorType.Ibeam;

            _presenter.Cursor = new Cursor(cursorType);
            
            _presenter.IsEnabled = CanSelect;
            
            _textBlock = e.NameScope.Get<TextBlock>("PART_TextBox");

            _textBlock.IsEnabled = CanSelect;

            if (e.NameScope.Find<Button>("PART_ClearButton") is { } clearButton)
            {
                // Clear empties Text, so the Text branch of OnPropertyChanged validates the empty
                // value.
                clearButton.Click += (_, _) => Clear();
            }
            
            base.OnApplyTemplate(e);

            // Runs after base so that the visibility swap sees both template parts and the current
            // IsReadOnly.
            ChangeTextPresenter();
        }
        
        /// <summary>
        /// Switches between the two modes: read-only hides the caret and presenter and shows the
        /// TextBlock; editable shows the presenter and shows the caret only when focused. Called
        /// after the template is applied, on focus, and on changes to CanSelect or IsReadOnly.
        /// </summary>
        private void ChangeTextPresenter()
        {
            var presenter = _presenter;
            var textBlock = _textBlock;
            
            // Before a template is applied there is nothing to switch, so the call does nothing.
            if (presenter == null || textBlock == null) return;

            
            if (IsReadOnly)
            {
                presenter.HideCaret();
                textBlock.IsVisible = true;
                presenter.IsVisible = false;
            }
            else
            {
                if (IsFocused)
                {
                    presenter.ShowCaret();
                }
                
                textBlock.IsVisible = false;
                presenter.IsVisible = true;
            }
        }

        /// <summary>
        /// Lets ChangeTextPresenter show the caret now that IsFocused is true.
        /// </summary>
        protected override void OnGotFocus(GotFocusEventArgs e)
        {
            base.OnGotFocus(e);
            
            ChangeTextPresenter();
        }

        /// <summary>
        /// Input that another handler has already marked handled is neither inserted nor validated.
        /// </summary>
        protected override void OnTextInput(TextInputEventArgs e)
        {
            if (e.Handled) return;
            
            base.OnTextInput(e);
            
            HandleError();
        }

        /// <summary>
        /// Example: with ValidationFunc null and LinkedValues ["A1"], the text "A1" sets
        /// ValueNotUniqueMessage and :error, while "A2" leaves ValidationError empty and sets
        /// :success. The uniqueness check runs only when ValidationFunc passes, so its message
        /// takes precedence.
        /// </summary>
        public void HandleError()
        {
            ValidationError = (ValidationFunc == null || ValidationFunc(Text ?? string.Empty)) ? string.Empty : ValidationMessage;

            var text = Text;
            if (string.IsNullOrEmpty(ValidationError))
            {
                // Uses ordinal string equality, so "a1" does not match "A1".
                ValidationError = LinkedValues.Exists(v => v == text) ? ValueNotUniqueMessage : string.Empty;
            }

            IsValidationErrorVisible = !string.IsNullOrEmpty(ValidationError);
            
            // Sets the :error and :success pseudo-classes; exactly one of the two is always set.
            var pseudoClasses = PseudoClasses;
            pseudoClasses.Set(":error", !string.IsNullOrEmpty(ValidationError));
            pseudoClasses.Set(":success", string.IsNullOrEmpty(ValidationError));
        }

        /// <summary>
        /// A read-only box returns before base, so none of the base key handling runs and Enter
        /// does nothing. The Enter key is not marked handled, so the base class still processes it
        /// after the command.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (IsReadOnly) return;
            
            if (e.Key == Key.Enter)
            {
                EnterPressedCommand?.Execute(null);
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Editable boxes get only the base behavior. Read-only boxes never call base, so there is
        /// no caret or selection from a press. In click-only mode, ClickCount above 1 runs
        /// DoubleClickCommand and any other press runs ClickCommand. Otherwise Shift or Control
        /// runs ClickCommand, a plain double click runs DoubleClickCommand with
        /// DoubleClickCommandParameter, and a plain single click does nothing.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            if (IsReadOnly)
            {
                if (IsClickCommandOnly)
                {
                    if (e.ClickCount > 1)
                    {
                        DoubleClickCommand?.Execute(e);
                    }
                    else
                    {
                        ClickCommand?.Execute(e);
                    }
                    return;
                }

                var modifiers = e.KeyModifiers;
                
                // Checked before ClickCount, so a Shift double click runs ClickCommand and not
                // DoubleClickCommand.
                if (modifiers.HasFlag(KeyModifiers.Shift) || modifiers.HasFlag(KeyModifiers.Control))
                {
                    ClickCommand?.Execute(e);
                    return;
                }
                
                if (e.ClickCount > 1)
                {
                    DoubleClickCommand?.Execute(DoubleClickCommandParameter);
                }
            }
            else
            {
                base.OnPointerPressed(e);
            }
        }

        /// <summary>
        /// Base runs first so the base TextBox state is updated before these pseudo-classes and
        /// modes react to the same change.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == StyleProperty)
            {
                UpdatePseudoClasses(change.GetNewValue<RalbenorTextBoxStyle>());
            }
            else if (change.Property == IsFocusedProperty)
            {
                var isFocused = change.GetNewValue<bool>();
                PseudoClasses.Set(":unfocus", !isFocused);
                
                // When MIDI learn is off, focus leaves IsSelected as it was set from outside.
                if (IsMidiLearn)
                {
                    IsSelected = isFocused;
                }
            }
            else if(change.Property == IsSelectedProperty)
            {
                var isSelected = change.GetNewValue<bool>();
                PseudoClasses.Set(":selected", isSelected);
            }
            else if (change.Property == CanSelectProperty)
            {
                // The presenter's and text block's IsEnabled are not changed here, only the mode
                // is applied again.
                ChangeTextPresenter();
            }
            else if (change.Property == IsReadOnlyProperty)
            {
                ChangeTextPresenter();
            }
            else if (change.Property == IsMidiLearnProperty)
            {
                var isMidiLearn = change.GetNewValue<bool>();
                SetMidiLearnPseudoClasses(isMidiLearn);
            }
            else if (change.Property == TextProperty)
            {
                // Deletes, pastes and text set from code are validated as typed text is.
                HandleError();
            }
        }

        private void SetMidiLearnPseudoClasses(bool isMidiLearn)
        {
            PseudoClasses.Set(":midi", isMidiLearn);
        }

        /// <summary>
        /// Binding validation on Text reapplies :error and :success from ValidationError alone; the
        /// binding's state and error are passed to base but do not affect these two pseudo-classes.
        /// </summary>
        protected override void UpdateDataValidation(
            AvaloniaProperty property,
            BindingValueType state,
            Exception? error)
        {
            base.UpdateDataValidation(property, state, error);

            if (property == TextBox.TextProperty)
            {
                var pseudoClasses = PseudoClasses;
                pseudoClasses.Set(
                    ":error", !string.IsNullOrEmpty(ValidationError));
                pseudoClasses.Set(
                    ":success", string.IsNullOrEmpty(ValidationError));
            }
        }
        
        /// <summary>
        /// Selects the whole Text in this TextBox
        /// </summary>
        public void SelectAll() 
        {
            // Example: Text "abc" selects 0 to 3, and a null Text gives the empty selection 0 to
            // 0.
            SelectionStart = 0;
            SelectionEnd = Text?.Length ?? 0;
        }
    }
}
