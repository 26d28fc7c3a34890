/*
 * Runs a provisioning state machine for one device. injectEvent picks a handler for the current
 * state, stores that handler's result in currentState and returns it. The handlers read
 * currentState rather than a parameter, so it must be set before they run. A typical path runs
 * unscanned, then scanned to prov_not_sent, then sent_provisioning to response_pending, and then
 * either fail_provisioning back to prov_not_sent or got_verification to verified.
 */
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
    public class ProvState
    {
        // declare states
        public enum provstate
        {
            state_none,
            state_unscanned,
            state_scanned,
            state_prov_not_sent,
            state_response_pending,
            state_verified
        }

        // declare events
        public enum provevent
        {
            event_none,
            event_scanned,
            event_unscanned,
            event_sent_provisioning,
            event_fail_provisioning,
            event_got_verification
        }

        // the running state
        public provstate currentState { get; set; }

        public ProvState()
        { 
            currentState = provstate.state_unscanned;
        }
        public ProvState(provstate initstate)
        {
            // Sets the starting state. Both none and unscanned become unscanned, and scanned
            // becomes prov_not_sent, so neither none nor scanned is held after construction. Any
            // other value is kept as given.
            if (initstate == provstate.state_none ||
                initstate == provstate.state_unscanned)
            {
                currentState = provstate.state_unscanned;
            }
            else if (initstate == provstate.state_scanned)
            {
                currentState = provstate.state_prov_not_sent;
            }
            else
            { 
                currentState = initstate;
            }
        }

		public provstate injectEvent(provevent provEvent)
		{
			return injectEvent(provEvent, currentState);
        }

		private provstate injectEvent(provevent provEvent, provstate currState)
		{
			// The handlers below read this property, not the currState parameter, so it is set
			// first. After the switch it is overwritten with the result.
			currentState = currState;
			// A state with no case in the switch, such as state_none set through the property,
			// leaves this default, so the method returns state_none.
			provstate newState = provstate.state_none;
			switch (currentState)
			{
				case provstate.state_unscanned:
					newState = newStateForUnscanned(provEvent);
					break;

				case provstate.state_scanned:
					newState = newStateForScanned(provEvent);
					break;

				case provstate.state_prov_not_sent:
					// We've scanned but not yet done anything
					newState = newStateForProvNotSent(provEvent);
					break;

				case provstate.state_response_pending:
					// We've scanned and sent request to get provisioned with response outstanding
					newState = newStateForResponsePending(provEvent);
					break;

				case provstate.state_verified:
					// Validation provisioning done.
					newState = newStateForVerified(provEvent);
					break;
			}
			currentState = newState;
			return newState;
		}

		/// <summary>
		/// Only event_scanned moves the state on. newStateForScanned sees unscanned and returns
		/// prov_not_sent, while every other event leaves the state unscanned.
		/// </summary>
		private provstate newStateForUnscanned(provevent provEvent)
		{
			provstate newState = currentState;
			switch (provEvent)
			{
				case provevent.event_scanned:
					newState = newStateForScanned(provEvent);
					break;

				case provevent.event_none:
				case provevent.event_unscanned:
				case provevent.event_sent_provisioning:
				case provevent.event_fail_provisioning:
				case provevent.event_got_verification:
				// These events should not occur.
				default:
					break;
			}
			return newState;
		}

		private provstate newStateForScanned(provevent provEvent)
		{
			provstate newState = currentState;
            // From unscanned or scanned, the default target is prov_not_sent. From any other state
            // the current value is kept unless the switch below overrides it.
            if (currentState == provstate.state_unscanned ||
                currentState == provstate.state_scanned)
            {
                newState = provstate.state_prov_not_sent;
            }
			// Two events override that default from any state: event_unscanned resets to unscanned
			// and event_got_verification jumps to verified. For example, response_pending followed
			// by got_verification gives verified.
			switch (provEvent)
			{
				case provevent.event_unscanned:
					newState = provstate.state_unscanned;
					break;

				case provevent.event_got_verification:
					// Device does not need provisioning
					newState = provstate.state_verified;
					break;
				case provevent.event_none:
				case provevent.event_scanned:
				case provevent.event_sent_provisioning:
				case provevent.event_fail_provisioning:
				default:
					break;
			}
			return newState;
		}

		private provstate newStateForProvNotSent(provevent provEvent)
		{
			provstate newState = currentState;
			switch (provEvent)
            { 
                case provevent.event_sent_provisioning:
                    newState = provstate.state_response_pending;
                    break;

				case provevent.event_none:
				case provevent.event_scanned:
				case provevent.event_unscanned:
				case provevent.event_fail_provisioning:
				case provevent.event_got_verification:
					// The remaining events fall to the shared rules while currentState is still
					// prov_not_sent, so they keep prov_not_sent except for unscanned and
					// got_verification.
					newState = newStateForScanned(provEvent);
					break;
			}
			return newState;
		}

		private provstate newStateForResponsePending(provevent provEvent)
		{
			provstate newState = currentState;
			switch (provEvent)
            { 
				// A failed request drops back to prov_not_sent, where sent_provisioning can move
				// the state to response_pending again.
				case provevent.event_fail_provisioning:
                {
					newState = provstate.state_prov_not_sent;
                    break;
                }
				case provevent.event_none:
				case provevent.event_scanned:
				case provevent.event_unscanned:
				case provevent.event_sent_provisioning:
				case provevent.event_got_verification:
					// A repeated sent_provisioning, like the other events here, keeps
					// response_pending, except for unscanned and got_verification.
					newState = newStateForScanned(provEvent);
					break;
			}
            return newState;
		}

		private provstate newStateForVerified(provevent provEvent)
		{
			provstate newState = currentState;
			switch (provEvent)
			{
				case provevent.event_none:
				case provevent.event_scanned:
				case provevent.event_unscanned:
				case provevent.event_sent_provisioning:
				case provevent.event_fail_provisioning:
				case provevent.event_got_verification:
					// Verified stays verified for every event except event_unscanned, which resets
					// it to unscanned.
					newState = newStateForScanned(provEvent);
					break;
        }
			return newState;
		}
    }
}
