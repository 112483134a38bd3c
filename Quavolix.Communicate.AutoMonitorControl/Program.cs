/*
 * Runs the polling loop: exits if another process with the same name is running, otherwise calls
 * DoSendAction every 10 seconds forever.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Quavolix.Communicate.Component.Log;

namespace Quavolix.Communicate.AutoMonitorControl
{
    /// <summary>
    /// 0000: 电厂自动监测监控51服务端启动程序
    /// DB: AutomonitorDB  向前通讯数据库
    /// </summary>

    public class Program
    {
        private static void Main(string[] args)
        {
            Process[] p = Process.GetProcessesByName("AutoMonitorControl");
            // The list includes this process, so more than one entry means another instance
            // exists.
            if (p.Length > 1)
            {
                return;
            }
            while (true)
            {
                try
                {
                    AutoMonitorControlBizlogic.DoSendAction();
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Write(ex.Message + "  " + ex.StackTrace);
                }
                // 10000 ms between polls; sends already started keep running on queue timers and
                // receive threads.
                Thread.Sleep(10000);
            }
        }
    }
}
