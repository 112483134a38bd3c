/*
 * Holds one session course record: a session type, a session state, a list of next-state strings
 * and a remark. Every property is a plain get/set over its backing field with no validation or
 * copying, so any value, including null, is stored as given.
 */
using System.Collections.Generic;


namespace Quavolix.Communicate.Config.Entity
{
    public class SessionCourse
    {
        private string _sessionType;

        /// <summary> 
        /// 会话类型
        /// </summary> 
        public string SessionType
        {
            get { return _sessionType; }
            set { _sessionType = value; }
        }

        private string _sessionState;

        /// <summary> 
        /// 会话状态 
        /// </summary> 
        public string SessionState
        {
            get { return _sessionState; }
            set { _sessionState = value; }
        }

        private List<string> _nextSessionState;

        /// <summary> 
        /// 下个会话状态 
        /// </summary> 
        public List<string> NextSessionState
        {
            // Returns the stored list instance itself, so callers adding or removing items change
            // this object; it is null until assigned.
            get { return _nextSessionState; }
            set { _nextSessionState = value; }
        }

        private string _comment;

        /// <summary> 
        /// 备注 
        /// </summary> 
        public string Comment
        {
            get { return _comment; }
            set { _comment = value; }
        }
    }
}
