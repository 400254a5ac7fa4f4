/*
 * Supplies the standalone-show texts for this device profile by looking up a fixed key through the
 * base view model on each property read, and reports that the profile accepts DMX input. Only the
 * output description key is resolved once, by the base constructor.
 */
using Avalonia.Controls;
using RALBENOR.Models.StandaloneShow;
using RALBENOR.ViewModels;

namespace RALBENOR.Models.StandaloneShow
{
    internal class AirBoxCustomization : StandaloneShowProfileCustomization, IStandaloneShowCustomization
    {
        public AirBoxCustomization(RalbenorBaseViewModel baseViewModel)
            : base(baseViewModel)
        {
        }

        public override string ThereIsShowOnDevice => BaseViewModel.FindLocalizedStringOrReturnTheKey("ThereIsShowOnMk2");
        public override string ShowExportFromDeviceRecommendation => BaseViewModel.FindLocalizedStringOrReturnTheKey("ShowExportFromMk2Recomendation");
        public override string DeleteShowOnDevice => BaseViewModel.FindLocalizedStringOrReturnTheKey("DeleteShowOnDmxUsbProMk2");
        public override string ImportToDevice => BaseViewModel.FindLocalizedStringOrReturnTheKey("ImportToDmxUsbProMk2");
        public override string UploadToDevice => BaseViewModel.FindLocalizedStringOrReturnTheKey("UploadToDmxUsbProMk2");
        public override string ChooseSaveStandaloneShowFile => BaseViewModel.FindLocalizedStringOrReturnTheKey("ChooseSaveStandaloneShowFileDescription");
        public override string ChooseStandaloneShowFileDescription => BaseViewModel.FindLocalizedStringOrReturnTheKey("ChooseStandaloneShowFileDescription");

        /// <summary>
        /// The base class constructor reads this before this class's constructor body runs, so it
        /// must stay a constant that needs no instance state.
        /// </summary>
        protected override string KeyForOutputOnDescription
        {
            get
            {
                return "OutputOnDmxPortTextBlock";
            }
        }

        /// <summary>
        /// True here, while PsdCustomization returns false for the same flag.
        /// </summary>
        public override bool DmxInputSupport => true;
    }
}
