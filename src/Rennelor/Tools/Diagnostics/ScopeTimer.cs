/*
 * Disposable object using the standard dispose pattern: the public Dispose calls the virtual
 * Dispose(true) and suppresses finalization, while the finalizer calls Dispose(false) when Dispose
 * was never called.
 */
using System;
using System.Diagnostics;
using UnityEngine;

using Debug = UnityEngine.Debug;

namespace Rennelor.Tools.Diagnostics
{
	internal class ScopeTimer : IDisposable
	{
		#region Members
		private const string kDebugName = "ScopeTimer";
		private const float	kFps = 30.0f;
		private const float kMsPerFrame = 1000.0f / kFps;			// 33.3333 ms

		private static int _sRefCount;
		/// <summary>
		/// One tab per _sRefCount, so 2 gives two tabs.
		/// </summary>
		private string Indent{ get { return new string( '\t', _sRefCount ); } }

		private string _name;
		private DateTime _startTime;
		#endregion
		
		#region Constructors
		public ScopeTimer(string name)
		{
		}
		#endregion
		
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		
		~ScopeTimer()
		{
			Dispose( false );
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
