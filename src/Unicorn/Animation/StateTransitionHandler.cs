/*
 * Relays Animator state enter and exit callbacks to C# delegates, passing each delegate the
 * state's short name hash. The enum gives one slot per callback kind, and a slot with nothing
 * registered is skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unicorn.Animation
{
	/// <summary>
	/// State transition handler.
	/// </summary>
	
	public class StateTransitionHandler : StateMachineBehaviour
	{
		public enum Handler
		{
			Enter,
			Exit
		}
		
		private Dictionary< Handler, Action< int > > _handlers = new Dictionary<Handler, Action<int>>();
		
		public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
			CallHandler( Handler.Enter, stateInfo );
		}
		
		public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
			CallHandler( Handler.Exit, stateInfo );
		}
		
		public void RegisterHandler( Handler handler, Action< int > callback )
		{
			// A new registration replaces the earlier callback for that kind, so each kind has at
			// most one listener.
			_handlers[ handler ] = callback;
		}
		
		private void CallHandler( Handler handler, AnimatorStateInfo stateInfo )
		{
			if( _handlers.ContainsKey( handler ) )
				_handlers[ handler ]( stateInfo.shortNameHash );
		}
	    

	}
	
}
