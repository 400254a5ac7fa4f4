/*
 * Supplies the standalone-show texts for the Psd profile, each looked up by its own key on every
 * read, and reports that DMX input is unsupported. The base class turns the output key below into
 * a stored localized string when the object is built.
 */
using Avalonia.Controls;
using RALBENOR.Models.StandaloneShow;
using RALBENOR.ViewModels;

namespace RALBENOR.Models.StandaloneShow
{
    internal class PsdCustomization : StandaloneShowProfileCustomization
    {
        public PsdCustomization(RalbenorBaseViewModel baseViewModel)
            : base(baseViewModel)
        {
        }

        /// <summary>
        /// Returned as a literal because the base constructor calls this override before any field
        /// of this class is set.
        /// </summary>
        protected override string KeyForOutputOnDescription
        {
            get
            {
                return "OutputOnPorts";
            }
        }

        public override string ThereIsShowOnDevice => BaseViewModel.FindLocalizedStringOrReturnTheKey("ThereIsShowOnPixieDriver");
        public override string ShowExportFromDeviceRecommendation => BaseViewModel.FindLocalizedStringOrReturnTheKey("ShowExportFromPixieDriverRecommendation");
        public override string DeleteShowOnDevice => BaseViewModel.FindLocalizedStringOrReturnTheKey("DeleteShowOnPixieDriver");
        public override string ImportToDevice => BaseViewModel.FindLocalizedStringOrReturnTheKey("ImportToPixieDriver");
        public override string UploadToDevice => BaseViewModel.FindLocalizedStringOrReturnTheKey("UploadToPixieDriver");
        public override string ChooseSaveStandaloneShowFile => BaseViewModel.FindLocalizedStringOrReturnTheKey("ChooseSaveStandaloneShowFilePixieDriver");
        public override string ChooseStandaloneShowFileDescription => BaseViewModel.FindLocalizedStringOrReturnTheKey("ChooseStandaloneShowFileDescriptionPixieDriver");

        /// <summary>
        /// False here, in contrast to AirBoxCustomization, which returns true.
        /// </summary>
        public override bool DmxInputSupport => false;
    }
}
