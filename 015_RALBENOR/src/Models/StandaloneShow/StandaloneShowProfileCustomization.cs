/*
 * Holds the shared shape of a standalone-show profile: subclasses name the localization keys and a
 * DMX input flag, and this class keeps the view model used for lookups. It builds a
 * parameters-localization object once. Only the output-on description is resolved at construction,
 * while subclasses resolve the other texts whenever they are read.
 */
using System;
using System.Reactive;
using Avalonia.Controls;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Models.StandaloneShow
{
    internal abstract class StandaloneShowProfileCustomization : IStandaloneShowCustomization
    {
        private readonly RalbenorBaseViewModel _baseViewModel;
        private readonly IEshowParametersLocalization _eshowParametersLocalization;

        public StandaloneShowProfileCustomization(RalbenorBaseViewModel baseViewModel)
        {
            // A null view model fails here, before the lookup below would dereference it.
            _baseViewModel = baseViewModel ?? throw new ArgumentNullException(nameof(baseViewModel));

            // The abstract key is read inside the constructor, so the subclass override runs
            // before the subclass constructor, and this stored text is never resolved again.
            _eshowParametersLocalization = new EshowParametersLocalization()
            {
                OutputOnPorts = BaseViewModel.FindLocalizedStringOrReturnTheKey(KeyForOutputOnDescription)
            };
        }

        protected RalbenorBaseViewModel BaseViewModel => _baseViewModel;

        protected abstract string KeyForOutputOnDescription { get; }

        public IEshowParametersLocalization EshowParametersLocalization => _eshowParametersLocalization;

        public abstract string ThereIsShowOnDevice { get;}
        public abstract string ShowExportFromDeviceRecommendation { get;}
        public abstract string DeleteShowOnDevice { get;}
        public abstract string ImportToDevice { get;}
        public abstract string UploadToDevice { get ;}
        public abstract string ChooseSaveStandaloneShowFile { get; }
        public abstract string ChooseStandaloneShowFileDescription { get; }

        public abstract bool DmxInputSupport { get; }
    }
}
