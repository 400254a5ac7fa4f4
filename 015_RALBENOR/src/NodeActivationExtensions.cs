using System.Collections.Generic;
using RALBENOR.Data.Fixtures;
using RALBENOR.Services;

internal static class NodeActivationExtensions
{
	public static void ActivateNodes(this IEnumerable<Node> nodes, ILicenseGate licenseGate)
	{
		foreach (Node node in nodes)
		{
			// Each manufacturer is active only if the license gate allows patching it by name.
			node.Active = licenseGate.CanPatchManufacturer(node.Name);
		}
	}

	public static void ActivateNodes(this IEnumerable<Node> nodes, Node? manufacturerNode)
	{
		// A missing manufacturer node counts as active.
		bool active = manufacturerNode?.Active ?? true;
		foreach (Node node in nodes)
		{
			node.Active = active;
		}
	}
}
