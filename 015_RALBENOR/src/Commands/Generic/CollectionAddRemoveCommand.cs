/*
 * Records one insertion into a list, or one removal from it, so that it can be replayed and
 * reversed at a fixed position. The two static factories check their input and work out the
 * position once. The private constructor then stores that position with a flag choosing add or
 * remove. ExecuteAsync and UndoAsync are mirror images built on Insert and RemoveAt at that stored
 * index. If the index, or the item found there, no longer fits the list, they throw
 * InvalidOperationException and leave the list untouched.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Commands.Core;

namespace RALBENOR.Commands.Generic;

public class CollectionAddRemoveCommand<T> : IUndoableCommand
{
	private readonly IList<T> _collection;
	private readonly T _item;
	/// <summary>
	/// Worked out once at creation and never recomputed, so execute and undo both act on the same
	/// slot even if the list has shifted since.
	/// </summary>
	private readonly int _index;
	private readonly bool _isAdd;
	private readonly string _description;
	
	public string Description => _description;
	
	private CollectionAddRemoveCommand(string description, IList<T> collection, T item, int index, bool isAdd)
	{
		if (string.IsNullOrWhiteSpace(description))
			throw new ArgumentException("Description cannot be null or whitespace.", nameof(description));

		_description = description;
		_collection = collection ?? throw new ArgumentNullException(nameof(collection));
		_item = item;
		_index = index;
		_isAdd = isAdd;
	}
	
	public static CollectionAddRemoveCommand<T> CreateAdd(string description, IList<T> collection, T item, int? index = null)
	{
		if (collection == null)
			throw new ArgumentNullException(nameof(collection));

		// A null index means append. For a list of 3 items, actualIndex becomes 3 and Insert
		// places the item at the end. The allowed range 0..Count is inclusive because Insert
		// accepts Count.
		var actualIndex = index ?? collection.Count;
		if (actualIndex < 0 || actualIndex > collection.Count)
			throw new ArgumentOutOfRangeException(nameof(index), $"Index must be between 0 and {collection.Count}.");

		return new CollectionAddRemoveCommand<T>(description, collection, item, actualIndex, true);
	}
	
	public static CollectionAddRemoveCommand<T> CreateRemove(string description, IList<T> collection, T item)
	{
		if (collection == null)
			throw new ArgumentNullException(nameof(collection));

		// IndexOf returns the first equal element. With duplicates, the earliest occurrence is the
		// one removed and later restored.
		var index = collection.IndexOf(item);
		if (index < 0)
			throw new ArgumentException("Item not found in collection.", nameof(item));

		return new CollectionAddRemoveCommand<T>(description, collection, item, index, false);
	}
	
		public Task ExecuteAsync(CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();
	
			if (_isAdd)
			{
				// Add item at the specified index
				if (_index >= 0 && _index <= _collection.Count)
				{
					_collection.Insert(_index, _item);
				}
				else
				{
					throw new InvalidOperationException($"Invalid index {_index} for collection with count {_collection.Count}.");
				}
			}
			else
			{
				// Remove item by index (find actual index first)
				if (_index >= 0 && _index < _collection.Count && 
				    EqualityComparer<T>.Default.Equals(_collection[_index], _item))
				{
					// Removal goes ahead only when the element at the stored index still equals
					// the item under EqualityComparer<T>.Default. This keeps a different element
					// from being removed if the list has changed.
					_collection.RemoveAt(_index);
				}
				else
				{
					throw new InvalidOperationException("Item not found at expected index.");
				}
			}
	
			return Task.CompletedTask;
		}
	
		public Task UndoAsync(CancellationToken ct = default)
		{
			ct.ThrowIfCancellationRequested();
	
			if (_isAdd)
			{
				// Undo add by removing the item
				if (_index >= 0 && _index < _collection.Count && 
				    EqualityComparer<T>.Default.Equals(_collection[_index], _item))
				{
					_collection.RemoveAt(_index);
				}
				else
				{
					throw new InvalidOperationException("Item not found at expected index during undo.");
				}
			}
			else
			{
				// Undo remove by adding the item back at its original index
				if (_index >= 0 && _index <= _collection.Count)
				{
					// Reinserting at the original index restores the earlier order. Removing b at
					// index 1 from [a,b,c] leaves [a,c]; undo inserts it back at 1 to give
					// [a,b,c].
					_collection.Insert(_index, _item);
				}
				else
				{
					throw new InvalidOperationException($"Invalid index {_index} for collection with count {_collection.Count} during undo.");
				}
			}
	
			return Task.CompletedTask;
		}
}
