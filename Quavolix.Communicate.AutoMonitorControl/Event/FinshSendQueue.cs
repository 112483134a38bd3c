namespace Quavolix.Communicate.AutoMonitorControl.Event
{
    /// <summary>
    /// 结束发送队列事件
    /// </summary>
    /// <param name="SendQueuekey"></param>
    public delegate void FinshSendQueue(string SendQueuekey);
}
