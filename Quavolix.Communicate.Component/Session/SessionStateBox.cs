/*
 * Maps the four session state names to their state types and creates a new state object for each
 * lookup, so callers never share a state instance.
 */
using Quavolix.Communicate.Core.Session;
using System;
using System.Collections.Generic;

namespace Quavolix.Communicate.Component.Session
{
    public class SessionStateBox
    {
        public const String Request = "Request";

        public const String Response = "Response";

        public const String Data = "Data";

        public const String Excete = "Excete";

        /// <summary>
        /// Filled once in the static constructor and only read afterwards.
        /// </summary>
        static Dictionary<String, Type> _SessionState;

        static SessionStateBox()
        {
            _SessionState = new Dictionary<string, Type>();

            _SessionState.Add(SessionStateBox.Request, typeof(RequestState));
            _SessionState.Add(SessionStateBox.Response, typeof(ResponseState));
            _SessionState.Add(SessionStateBox.Data, typeof(DataState));
            _SessionState.Add(SessionStateBox.Excete, typeof(ExceteState));
        }

        public static BaseSessionState GetSessionStateByName(String sessionState)
        {
            // An unknown name, including any difference in case, returns null instead of throwing.
            if (!_SessionState.ContainsKey(sessionState)) return null;

            // Uses the parameterless constructor. The result is null if the type does not derive
            // from BaseSessionState.
            return Activator.CreateInstance(_SessionState[sessionState]) as BaseSessionState;
        }
    }
}
