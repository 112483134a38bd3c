using System;
using System.Collections.Generic;

using Quavolix.Communicate.Core.Interface;

namespace Quavolix.Communicate.Core.Session
{
    /// <summary>
    /// 协议会话状态基类
    /// </summary>
    public class BaseSessionState : IDisposable
    {
        /// <summary>
        /// 协议会话对象
        /// </summary>
        private ISession m_Session;

        /// <summary>
        /// 状态名称
        /// </summary>
        private string m_StateName;

        /// <summary>
        /// 动作集合
        /// </summary>
        private List<BaseAction> m_ActionList;
        
        /// <summary>
        /// 协议会话对象
        /// </summary>
        public ISession Session
        {
            // A base state for a protocol session that holds a name and an ordered list of
            // actions.
            get { return m_Session; }
            set { m_Session = value; }
        }

        /// <summary>
        /// 状态名称
        /// </summary>
        public string StateName
        {
            get { return this.m_StateName; }
            protected set { this.m_StateName = value; }
        }

        /// <summary>
        /// 动作集合
        /// </summary>
        protected List<BaseAction> ActionList
        {
            get { return m_ActionList; }
            set { m_ActionList = value; }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public BaseSessionState()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="stateName">状态名称</param>
        public BaseSessionState(string stateName)
        {
            // Only this constructor creates the action list; after the parameterless constructor
            // ActionList is null and ApplyAction returns null.
            this.StateName = stateName;
            this.ActionList = new List<BaseAction>();
        }

        /// <summary>
        /// 动作执行
        /// </summary>
        /// <returns>执行成功list,else null</returns>
        public virtual List<BaseAction> ApplyAction()
        {
            // Returns the live list rather than a copy, so callers that add or remove actions
            // change the state itself.
            return this.ActionList; 
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public virtual void Dispose()
        { 
            // Only the session reference is dropped; the actions in the list are not disposed
            // here.
            this.Session = null;  
        }
    }
}
