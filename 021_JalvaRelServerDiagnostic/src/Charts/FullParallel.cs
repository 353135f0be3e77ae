/*
 * Runs a delegate over items on dedicated background threads, optionally with a chosen stack size.
 * The static FullParallel methods build a FullParallelWrapper, set its thread count and stack
 * size, then call its ForEach or Single. ForEach deals the items round-robin into one list per
 * thread and starts one thread per list. It then polls every 10 ms until each thread's
 * ProcessChunk has incremented the shared finished counter. Afterwards it rethrows an exception
 * stored by a failed thread, if there is one. The counter and exception live on the wrapper, so
 * each wrapper instance should run one call at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace JalvaRel.Server.Diagnostic.Charts
{
	public static class FullParallel
	{
		/// <summary>
		/// Uses one thread per logical processor and the default thread stack size.
		/// </summary>
		public static void ForEach<T>(IEnumerable<T> items, Action<T> body)
		{
			ForEach(items, Environment.ProcessorCount, null, body);
		}
		public static void ForEach<T>(IEnumerable<T> items, int stacksize, Action<T> body)
		{
			ForEach(items, Environment.ProcessorCount, stacksize, body);
		}
		public static void Single<T>(T item, int stacksize, Action<T> body)
		{
			new FullParallelWrapper<T>(body) { StackSize = stacksize }.Single(item);
		}
		/// <summary>
		/// Parallelism sets both the number of lists and the number of threads; a null stacksize
		/// gives each thread the default stack.
		/// </summary>
		public static void ForEach<T>(IEnumerable<T> items, int parallelism, int? stacksize, Action<T> body)
		{
			new FullParallelWrapper<T>(body) {  Paralellism = parallelism,StackSize = stacksize }.ForEach(items);
		}
	}
	internal class FullParallelWrapper<T>
	{
		private readonly Action<T> _body;
		private int? _stackSize;
		private int _finished;
		private readonly object _lock = new object();
		private int _paralellism = 4;
		public FullParallelWrapper(Action<T> body)
		{
			_body = body;
		}
		public int Paralellism
		{
			get { return _paralellism; }
			set { _paralellism = value; }
		}
		public int? StackSize
		{
			get { return _stackSize; }
			set { _stackSize = value; }
		}
		/// <summary>
		/// Exception while running in threads
		/// </summary>
		public Exception Exceprion { get; private set; }       
		/// <summary>
		/// Parallel process a single item in a thread with required stack size
		/// </summary>
		/// <param name="item"></param>
		public void Single(T item)
        {
			// Reset so that the wait below counts only this call's single thread.
			_finished = 0;
			var chunk = new List<T> { item };
           
            if (_stackSize.HasValue)
            {
                var thr = new Thread(ProcessChunk, _stackSize.Value) { IsBackground = true };
                thr.Start(chunk);
            }
            else
            {
                var thr = new Thread(ProcessChunk) { IsBackground = true };
                thr.Start(chunk);
            }

            while (_finished < 1) Thread.Sleep(10);
            if (Exceprion != null) throw Exceprion;
        }


        public void ForEach(IEnumerable<T> items)
		{
			_finished = 0;
			var chunks = new List<IList<T>>();
			//создаем коллекции
			for (var i = 0; i < _paralellism; i++)
			{
				chunks.Add(new List<T>());
			}
			var index = 0;
			//раскладываем данные в коллекции
			foreach (var item in items)
			{
				// Example with parallelism 3: items a, b, c, d, e land in lists 0, 1, 2, 0, 1.
				chunks[index].Add(item);
				index++;
				if (index >= _paralellism)
					index = 0;
			}
			//запускаем параллельное выполнение
			for (var i = 0; i < _paralellism; i++)
			{
				if (_stackSize.HasValue)
				{
					var thr = new Thread(ProcessChunk, _stackSize.Value) { IsBackground = true };
					thr.Start(chunks[i]);
				}
				else
				{
					var thr = new Thread(ProcessChunk) { IsBackground = true };
					thr.Start(chunks[i]);
				}

			}
			//ожидаем завершения работы
			while (_finished < _paralellism)
			{
				// ProcessChunk increments _finished in its finally block, so this loop also ends
				// when a list is empty or a body throws.
				Thread.Sleep(10);
			}
			if (Exceprion != null) throw Exceprion;
		}
		private void ProcessChunk(object state)
		{
			try
			{
				var items = state as List<T>;
				if ((items == null) || (items.Count == 0))
				{
					return;
				}
				foreach (var item in items)
				{
					_body(item);				
				}
			}
			catch (Exception ex)
			{
				// The rest of this thread's list is skipped; only one exception is kept, and a
				// later failure on another thread overwrites it.
				Exceprion = ex;
			}
			finally
			{
				// The lock keeps increments from threads finishing at the same time from being
				// lost.
				lock (_lock)
				{
					_finished++;
				}
			}
		}
	}
}
