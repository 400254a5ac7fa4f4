using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Avalonia.Utils;
using RALBENOR.ViewModels;

namespace RALBENOR.Utils.LedMapping
{
    /// <summary>
    /// Forwards scene creation and name checks to the LED mapping page, and exposes the scene this
    /// assistant was opened with.
    /// </summary>
    public class AddIsfSceneAssistant
            : IAddIsfSceneAssistant
    {
        /// <summary>
        /// The <see cref="ILedMappingPageViewModel"/> containing all the fixtures.
        /// </summary>
        private readonly ILedMappingPageViewModel _ledMappingPageViewModel;

        /// <summary>
        /// The <see cref="IsfSceneDescription"/> to consider.
        /// </summary>
        private readonly IsfSceneDescription _isfSceneDescription;

        /// <summary>
        /// Initializes a new instance of the <see cref="AddIsfSceneAssistant"/> class.
        /// </summary>
        /// <param name="ledMappingPageViewModel">The <see cref="ILedMappingPageViewModel"/> to use.</param>
        /// <param name="isfSceneDescription">The <see cref="IsfSceneDescription"/> to add.</param>
        public AddIsfSceneAssistant(ILedMappingPageViewModel ledMappingPageViewModel, IsfSceneDescription? isfSceneDescription = null)
        {
            Guard.IsNotNull(ledMappingPageViewModel);

            _ledMappingPageViewModel = ledMappingPageViewModel;
            // The null-forgiving operator hides that no scene may be passed in, so SelectedScene
            // can return null despite its non-nullable type.
            _isfSceneDescription = isfSceneDescription!;
        }

        /// <summary>
        /// Gets the <see cref="IsfSceneDescription"/> corresponding to the state already used by an exisiting scene.
        /// </summary>
        /// <value>
        /// The selected scene.
        /// </value>
        public IsfSceneDescription SelectedScene => _isfSceneDescription;

        /// <summary>
        /// Adds the isf scene.
        /// </summary>
        /// <param name="isfSceneDescription">The isf scene description.</param>
        public void AddIsfScene(IsfSceneDescription isfSceneDescription)
        {
            // The scene passed here is the one added; the scene given to the constructor plays no
            // part.
            _ledMappingPageViewModel.AddIsfScene(isfSceneDescription);
        }

        /// <summary>
        /// Checks if a specified scene name already exists.
        /// </summary>
        /// <param name="name">The specified name to check.</param>
        /// <returns>
        ///   <c>true</c> if a specified scene name already exists.; otherwise, <c>false</c>.
        /// </returns>
        public bool CheckSceneExists(string name)
        {
            // Callers should check the name before adding, because adding does not check it.
            return _ledMappingPageViewModel.CheckSceneExists(name);
        }
    }
}
