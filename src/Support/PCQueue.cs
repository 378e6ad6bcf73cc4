/*
 * A producer/consumer queue: TryEnqueue adds an item (false when the queue is full or stopped) and
 * one worker thread, named after the queue, hands the items in order to onDequeued. A failure of
 * onDequeued is the handler's own business and does not end the worker. Stop refuses new items
 * and either lets the worker finish the items already queued or drops them.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Collections.Concurrent;
	using System.Threading;

	// PCQueue - items handled one at a time, in order, on a thread of the queue's own
	public class PCQueue<T>
	{
		// onDequeued - handles one item, on the worker thread
		public Action<T> onDequeued;

		private readonly BlockingCollection<T> _items;
		private volatile bool _dropped = false;

		public PCQueue(string name, ThreadPriority priority, int capacity)
		{
			_items = new BlockingCollection<T>( capacity );

			new Thread( work ) { Name = name, Priority = priority, IsBackground = true }.Start();
		}

		#region Queue

		// TryEnqueue - add an item; false when the queue is full or stopped
		public bool TryEnqueue(T item)
		{
			try { return _items.TryAdd( item ); }
			catch (InvalidOperationException) { return false; }
		}

		// Stop - take no more items
		//   finish - whether the worker still handles the items already queued
		public void Stop(bool finish)
		{
			_dropped = !finish;

			_items.CompleteAdding();
		}

		#endregion

		#region Worker

		// work - hand each item to onDequeued until the queue is stopped and done
		private void work()
		{
			foreach (T item in _items.GetConsumingEnumerable())
			{
				if (_dropped) { return; }

				// The handler reports its own failures; the worker goes on with the next item.
				try { onDequeued?.Invoke( item ); }
				catch (Exception) { }
			}
		}

		#endregion
	}
}
