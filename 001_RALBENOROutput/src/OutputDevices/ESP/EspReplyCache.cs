using System;
using System.Collections.Concurrent;
using RALBENOR.Data;
using DORMEREL.Devices;

namespace RALBENOR.Output.OutputDevices.ESP;

/// <summary>
/// Class <c>EspReplyCache</c> stores per-endpoint ESP replies in a thread-safe
/// shared cache. Reads and writes are safe from multiple threads without
/// explicit locks, which is required because the ESP reply listener and the
/// ESP config creator can touch the cache simultaneously. Lifecycle is owned
/// by the static singleton instance, not by consumers.
/// </summary>
public sealed class EspReplyCache : IEspReplyCache {
	/// <summary>
	/// Lazy construction creates the one shared instance on first access. Its default mode is
	/// thread-safe.
	/// </summary>
	private static readonly Lazy<IEspReplyCache> _instance = new(() => new EspReplyCache());
	/// <summary>
	/// Values are boxed structs of any reply type, keyed by endpoint. Each endpoint holds a single
	/// reply regardless of type.
	/// </summary>
	private readonly ConcurrentDictionary<IDeviceEndpointDescription, object> _innerDict;
	private EspReplyCache() {
		this._innerDict = new ConcurrentDictionary<IDeviceEndpointDescription, object>();
	}
	private ConcurrentDictionary<IDeviceEndpointDescription, object> _dict => _innerDict;

	/// <summary>
	/// Global instance of the <c>EspReplyCache</c> object.
	/// </summary>
	public static IEspReplyCache Instance => _instance.Value;

	/// <summary>
	/// Adds a new entry for an endpoint. Future calls with the same endpoint
	/// will overwrite each other - last write wins.
	/// </summary>
	public void AddOrReplace<T>(IDeviceEndpointDescription endpoint, T reply) where T : struct {
		// Because there is one entry per endpoint, storing a reply of a different type replaces
		// the earlier reply of the other type.
		this._dict.AddOrUpdate(endpoint, reply, (oldKey, oldValue) => reply);
	}

	/// <summary>
	/// Tries to retrieve a reply by endpoint and type.
	/// </summary>
	/// <returns>Returns true if found, false otherwise.</returns>
	public bool TryGetReply<T>(IDeviceEndpointDescription endpoint, out T reply) where T : struct {
		bool found = false;
		reply = default;
		if (this._dict.TryGetValue(endpoint, out object? o_reply)) {
			// Finding an entry of a different type counts as not found. The out value stays
			// default in that case.
			found = o_reply is T;
			if (found) {
				reply = (T)o_reply!;
			}
		}
		return found;
	}
}
