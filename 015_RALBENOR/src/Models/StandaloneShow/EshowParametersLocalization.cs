using System.Reactive;
using RALBENOR.ViewModels;
using ReactiveUI;

namespace RALBENOR.Models.StandaloneShow
{
    /// <summary>Class EshowParametersLocalization.</summary>
    /// <seealso cref="IEshowParametersLocalization" />
    public sealed class EshowParametersLocalization : IEshowParametersLocalization
    {
        /// <summary>The output on ports</summary>
        private string _outputOnPorts = string.Empty;

        /// <summary>Initializes a new instance of the <see cref="EshowParametersLocalization" /> class.</summary>
        public EshowParametersLocalization()
        {
        }

        /// <summary>Gets or sets the output on ports.</summary>
        /// <value>The output on ports.</value>
        public string OutputOnPorts
        {
            get
            {
                return _outputOnPorts;
            }

            set
            {
                // No change notification is raised, so the value is expected to be set before it
                // is bound; the base customization sets it once at construction.
                _outputOnPorts = value;
            }
        }
    }
}
