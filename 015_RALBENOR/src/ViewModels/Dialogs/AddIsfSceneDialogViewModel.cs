/*
 * Validates a scene name and ISF fragment shader text, then hands a new scene description to the
 * assistant. The constructor fills the fields from the assistant's selected scene, if any, and
 * subscribes to both properties. Every change then reruns Check, which sets CanAddScene and Error.
 * Checks go through _self, which defaults to this, so a substitute IAddIsfSceneDialogViewModel can
 * replace them. AddScene reads CanAddScene through _self before building the scene.
 */
using RALBENOR.DependencyInjection;
using System;
using System.Reactive.Disposables;
using CommunityToolkit.Diagnostics;
using RALBENOR.Utils.LedMapping;
using ReactiveUI;

namespace RALBENOR.ViewModels.Dialogs
{
    // Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
    using System.Reactive.Disposables.Fluent;

    public class AddIsfSceneDialogViewModel : RalbenorBaseViewModel, IAddIsfSceneDialogViewModel
    {
        private readonly IAddIsfSceneAssistant _assistant;
        private readonly IAddIsfSceneDialogViewModel _self;
        private string _sceneName;
        private string _fragmentShader;
        private bool _canAddScene;
        private string _error;

        public AddIsfSceneDialogViewModel(
            ViewModelServices services,
            IAddIsfSceneAssistant addIsfSceneAssistant,
            IAddIsfSceneDialogViewModel selfAssistant = null) : base(services)
        {
            // With no scene selected, these empty strings are the first values WhenAnyValue emits,
            // so the Trim calls in the checks get a string rather than null.
            SceneName = string.Empty;
            FragmentShader = string.Empty;
            Error = string.Empty;
            Guard.IsNotNull(addIsfSceneAssistant, nameof(addIsfSceneAssistant));
            _assistant = addIsfSceneAssistant;
            _self = selfAssistant ?? this;
            var selectedScene = _assistant.SelectedScene;
            // A selected scene fills the fields, and CheckSceneName then skips its name-in-use
            // check.
            if (selectedScene != null)
            {
                SceneName = selectedScene.Name;
                FragmentShader = selectedScene.Isf;
            }

            // WhenAnyValue emits the current pair as soon as it is subscribed, so CanAddScene and
            // Error are set before any edit; the subscription ends with Disposables.
            this.WhenAnyValue(p => p.SceneName, p => p.FragmentShader)
                .Subscribe(_self.Check)
                .DisposeWith(Disposables);
        }

        public string SceneName
        {
            get => _sceneName;
            set => this.RaiseAndSetIfChanged(ref _sceneName, value);
        }

        public string FragmentShader
        {
            get => _fragmentShader;
            set => this.RaiseAndSetIfChanged(ref _fragmentShader, value);
        }

        public bool CanAddScene
        {
            get => _canAddScene;
            private set => this.RaiseAndSetIfChanged(ref _canAddScene, value);
        }

        public string Error
        {
            get => _error;
            private set => this.RaiseAndSetIfChanged(ref _error, value);
        }

        /// <summary>
        /// The ISF check runs only when the name passed, so Error holds at most one message and
        /// name errors win. With an empty name and an empty shader, only the no-name warning shows.
        /// </summary>
        public void Check((string, string) data)
        {
            _self.CheckSceneName(data.Item1);
            if (CanAddScene)
            {
                _self.CheckIsf(data.Item2);
            }
        }

        /// <summary>
        /// Whitespace-only names fail, because "  " trims to the empty string.
        /// </summary>
        public void CheckSceneName(string name)
        {
            CanAddScene = false;
            Error = string.Empty;
            var text = name.Trim();
            if (string.IsNullOrEmpty(text))
            {
                Error = Localization.FindLocalizedStringOrReturnTheKey("AddIsfScene_WARNING_NO_SCENE_NAME");
                return;
            }

            // The duplicate check uses the trimmed text and applies only when no scene was
            // selected.
            if (_assistant.SelectedScene == null && _assistant.CheckSceneExists(text))
            {
                Error = Localization.FindLocalizedStringOrReturnTheKey("AddIsfScene_WARNING_SCENE_NAME_USED");
                return;
            }

            CanAddScene = true;
        }

        public void CheckIsf(string isf)
        {
            CanAddScene = false;
            Error = string.Empty;
            if (string.IsNullOrEmpty(isf.Trim()))
            {
                Error = Localization.FindLocalizedStringOrReturnTheKey("AddIsfScene_WARNING_NO_INCORRECT_ISF");
                return;
            }

            CanAddScene = true;
        }

        public RALBENOR.Avalonia.Models.LedMapping.IsfSceneDescription CreateIsfSceneDescription()
        {
            // Uses the untrimmed SceneName and FragmentShader.
            return new RALBENOR.Avalonia.Models.LedMapping.IsfSceneDescription(SceneName, FragmentShader);
        }

        public void AddScene()
        {
            if (_self.CanAddScene)
            {
                // The dialog interface holds the checks only; the scene is built here.
                var isfScene = CreateIsfSceneDescription();
                _assistant.AddIsfScene(isfScene);
            }
        }
    }
}
