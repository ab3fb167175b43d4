/*
 * A disposable cache of reference-type values keyed by order id, which can also be enumerated as
 * id–value pairs.
 */
using System;
using System.Collections.Generic;

namespace Get.Front.Plugins.SousChef.Services
{
	public interface IOrderCache<T> : IDisposable, IEnumerable<KeyValuePair<Guid, T>> where T : class
	{
		bool Contains(Guid orderId);
		bool TryGetById(Guid orderId, out T param);
		void AddOrUpdate(Guid orderId, T param);
		void Delete(Guid orderId);
	}
}
