/*
 * Dialog view model for the LED mapping license limit. Constructing it calls Stop on the supplied
 * actions, and ContinueCommand calls Continue on them.
 */
using RALBENOR.DependencyInjection;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.Utils.LedMapping;

namespace RALBENOR.ViewModels.Dialogs
{
    public class LedMappingLicenseLimitDialogViewModel : RalbenorBaseViewModel
    {
        private readonly ILedMappingLicenseDialogActions _actions;
        private readonly ICommand _continueCommand;

        public LedMappingLicenseLimitDialogViewModel(ViewModelServices services, ILedMappingLicenseDialogActions actions) : base(services)
        {
            Guard.IsNotNull(actions, nameof(actions));
            _actions = actions;
            // Stop runs as soon as the view model is built, before any command can fire.
            _actions.Stop();
            _continueCommand = BuildReactiveCommand(Continue);
        }

        public ICommand ContinueCommand => _continueCommand;

        private void Continue()
        {
            _actions.Continue();
        }
    }
}
