namespace Quavolix.Communicate.AutoMonitorControl.Event
{
    /// <summary>
    /// 收到回包事件
    /// </summary>
    /// <param name="package"></param>
    public delegate void RecievePackage(byte[] package);
}
