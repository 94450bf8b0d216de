// Stand-in for the Windows kernel objects the program names (Legacy.WinAPI): named events and
// mutexes, shared by name within the process; Windows' namespace across processes is not rebuilt.
using System.Collections.Generic;
using System.Threading;

namespace Legacy
{
	public static class WinAPI
	{
		private static readonly Dictionary<string, AutoResetEvent> s_events = new Dictionary<string, AutoResetEvent>();
		private static readonly Dictionary<string, Mutex> s_mutexes = new Dictionary<string, Mutex>();

		/// <summary>
		/// The same AutoResetEvent for the same name.
		/// </summary>
		public static AutoResetEvent CreateEvent(string name, bool manualReset, bool initialState)
		{
			lock (s_events)
			{
				AutoResetEvent handle;
				if (!s_events.TryGetValue(name, out handle))
				{
					handle = new AutoResetEvent(initialState);
					s_events.Add(name, handle);
				}
				return handle;
			}
		}

		/// <summary>
		/// A new mutex owned by the caller, or null when the name is held already.
		/// </summary>
		public static Mutex CreateMutex(string name)
		{
			lock (s_mutexes)
			{
				if (s_mutexes.ContainsKey(name))
				{
					return null;
				}
				Mutex mutex = new Mutex(true);
				s_mutexes.Add(name, mutex);
				return mutex;
			}
		}
	}
}
