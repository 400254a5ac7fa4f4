/*
 * Rearranges a list between two orderings, each given as a list of source positions. The
 * constructor copies both orderings and requires their lengths to match each other and the list's
 * current count. ExecuteAsync applies the new ordering and UndoAsync the old one, both through
 * ApplyOrder. ApplyOrder snapshots the list, clears it and rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;

namespace RALBENOR.Commands.Generic;

public class CollectionReorderCommand<T> : IUndoableCommand
{
	private readonly IList<T> _collection;
	private readonly List<int> _oldOrder;
	private readonly List<int> _newOrder;
	private readonly string _description;
	
	public string Description => _description;
	
	public CollectionReorderCommand(string description, IList<T> collection, IEnumerable<int> oldOrder, IEnumerable<int> newOrder)
	{
		if (string.IsNullOrWhiteSpace(description))
			throw new ArgumentException("Description cannot be null or whitespace.", nameof(description));

		_description = description;
		_collection = collection ?? throw new ArgumentNullException(nameof(collection));
		_oldOrder = oldOrder?.ToList() ?? throw new ArgumentNullException(nameof(oldOrder));
		_newOrder = newOrder?.ToList() ?? throw new ArgumentNullException(nameof(newOrder));
		
		if (_oldOrder.Count != _newOrder.Count)
			throw new ArgumentException("Old order and new order must have the same count.");
		if (_oldOrder.Count != _collection.Count)
			throw new ArgumentException("Order lists must match collection count.");
	}
	
	public Task ExecuteAsync(CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		ApplyOrder(_newOrder);
		return Task.CompletedTask;
	}
	
	public Task UndoAsync(CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		ApplyOrder(_oldOrder);
		return Task.CompletedTask;
	}
	
	/// <summary>
	/// Each entry names a position in the list as it stands when this call starts. With [a,b,c] and
	/// order [2,0,1], the result is [c,a,b]. Undo therefore indexes into the list that execute
	/// produced.
	/// </summary>
	private void ApplyOrder(List<int> order)
	{
		// The copy is needed because the list is cleared before it is refilled; reading
		// _collection directly would find it empty.
		var origList = new List<T>(_collection);
		_collection.Clear();
		foreach (var index in order)
		{
			if (index < 0 || index >= origList.Count)
				throw new InvalidOperationException($"Invalid index {index} in order list.");
			_collection.Add(origList[index]);
		}
	}
}
