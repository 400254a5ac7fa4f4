using RALBENOR.Data;

namespace RALBENOR.Output
{
    /// <summary>
    ///     Provides capability to merge two <see cref="OutputConfig"/> into the one using following rules:
    ///     1. If config0 universe Id is same as config1 universe Id config1 will be appended to the linked list of config0.
    /// </summary>
    public interface IOutputConfigMerger
    {
        /// <summary>
        ///     Determines whether the sets of objects are mergeable.
        /// </summary>
        /// <returns>True if a pair of objects are mergeable, otherwise false.</returns>
        bool Mergeable(OutputConfig config0, OutputConfig config1);

        /// <summary>
        ///     Merges two <see cref="OutputConfig"/> into the one using following rules:
        ///     1. If config0 universe Id is same as config1 universe Id config1 will be appended to the linked list of config0.
        /// </summary>
        /// <returns>Merged two <see cref="OutputConfig"/>.</returns>
        OutputConfig Merge(OutputConfig config0, OutputConfig config1);
    }
}
