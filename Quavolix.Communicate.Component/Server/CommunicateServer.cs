/*
 * Builds a single server instance that creates the Equip, Client and Transmit servers and chains
 * their events into one pipeline. Incoming links go to per-server link managers, then to a shared
 * SessionAdapter, then to SessionManager, whose data reaches DataManager and DgiManager. Outbound
 * sessions flow back through the adapter to the Equip and Client link managers. Start launches the
 * servers and the file and Redis forwarding loops on background threads. Stop shuts the servers
 * down and disposes the loggers and forwarders.
 */
using Quavolix.Communicate.Component;
using Quavolix.Communicate.Component.DGI;
using Quavolix.Communicate.Component.Link;
using Quavolix.Communicate.Component.Log;
using Quavolix.Communicate.Component.Protocol;
using Quavolix.Communicate.Component.Redis;
using Quavolix.Communicate.Component.Session;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Component.Data;
using Quavolix.Communicate.Core.Interface;
using Quavolix.Communicate.Component.Transmit;
using System;
using Quavolix.Communicate.Component.Server;

namespace Quavolix.Communicate.Component.Server
{
    public class CommunicateServer
    {
        /// <summary>
        /// Must stay above _CommunicateServer. Static initializers run in textual order, and the
        /// constructor reads this config.
        /// </summary>
        private static ServerConfig _ServerConfig = ConfigManager.GetServerConfig();        //读取配置

        /// <summary>
        /// Created during type initialization. A throw from the constructor surfaces as a
        /// TypeInitializationException on first use of CommunicateServer, and the type stays
        /// unusable afterwards.
        /// </summary>
        private static CommunicateServer _CommunicateServer = new CommunicateServer();      //单例模式

        private IServer es;
        private IServer cs;
        private IServer ts;


        private EquipLinkManager elm;
        private ClientLinkManager clm;
        private TransmitLinkManager tlm;


        private ISessionAdapter sa;
        private ISessionManager sm;

        private DataManager dm;//存储 data对象队列
        private TransmitManger tm;//转发
        private TransmitFromRedis tfr;//Redis转发
        private TransmitFromRedisText tfrt;//文件转发

        private CommunicateServer()
        {
            #region 创建服务

            try
            {
                // Each server creation failure is logged and rethrown, so no partly wired instance
                // is ever produced.
                es = new EquipServer(_ServerConfig.EquipServer.Port, _ServerConfig.EquipServer.MaxConnectNum, _ServerConfig.EquipServer.DeadConnectMins);
                OperationLogger.Write(string.Format("Equip服务创建成功,端口{0},最大连接数{1}", _ServerConfig.EquipServer.Port.ToString(), _ServerConfig.EquipServer.MaxConnectNum.ToString()));
            }
            catch (System.Exception ex)
            {

                ExceptionLogger.Write(string.Format("Equip服务创建失败,端口{0},最大连接数{1}，失败原因{2}", _ServerConfig.EquipServer.Port.ToString(), _ServerConfig.EquipServer.MaxConnectNum.ToString(), ex.ToString()));
                throw;
            }
            try
            {
                cs = new ClientServer(_ServerConfig.ClientServer.Port, _ServerConfig.ClientServer.MaxConnectNum, _ServerConfig.ClientServer.DeadConnectMins);
                OperationLogger.Write(string.Format("Client服务创建成功,端口{0},最大连接数{1}", _ServerConfig.ClientServer.Port.ToString(), _ServerConfig.ClientServer.MaxConnectNum.ToString())); 
            }
            catch (System.Exception ex)
            {

                ExceptionLogger.Write(string.Format("Client服务创建失败,端口{0},最大连接数{1}，失败原因{2}", _ServerConfig.ClientServer.Port.ToString(), _ServerConfig.ClientServer.MaxConnectNum.ToString(), ex.ToString()));
                throw;
            }

            try
            {
                ts = new TransmitServer(_ServerConfig.TransmitServer.Port, _ServerConfig.TransmitServer.MaxConnectNum, _ServerConfig.TransmitServer.DeadConnectMins);
                OperationLogger.Write(string.Format("Transmit服务创建成功,端口{0},最大连接数{1}", _ServerConfig.TransmitServer.Port.ToString(), _ServerConfig.TransmitServer.MaxConnectNum.ToString()));
            }
            catch (System.Exception ex)
            {

                ExceptionLogger.Write(string.Format("Transmit服务创建失败,端口{0},最大连接数{1}，失败原因{2}", _ServerConfig.TransmitServer.Port.ToString(), _ServerConfig.TransmitServer.MaxConnectNum.ToString(), ex.ToString()));
                throw;
            }
            
            #endregion

            #region 连接初始化

            elm = new EquipLinkManager();
            clm = new ClientLinkManager();
            tlm = new TransmitLinkManager();

            #endregion

            #region 数据适配初始化
            sa = new SessionAdapter();
            sm = new SessionManager();
            dm = new DataManager();
            tm = new TransmitManger();
            tfr = new TransmitFromRedis();
            tfrt = new TransmitFromRedisText();
            #endregion

            #region 服务绑定链路管理
            // Only the Equip server's CloseLink is hooked; the Client and Transmit servers report
            // new links only.
            es.RecieveLink += new Core.Event.LinkEvent(elm.OnRecieveLink);
            es.CloseLink += new Core.Event.LinkEvent(elm.OnCloseLink);
            ts.RecieveLink += new Core.Event.LinkEvent(tlm.OnRecieveLink);
            cs.RecieveLink += new Core.Event.LinkEvent(clm.OnRecieveLink);
            #endregion

            #region 链路管理绑定报文解析
            // All three link managers feed the one SessionAdapter.
            elm.RecievePacket += new Core.Event.PacketEvent(sa.OnRecievePacket);
            tlm.RecievePacket += new Core.Event.PacketEvent(sa.OnRecievePacket);
            clm.RecievePacket += new Core.Event.PacketEvent(sa.OnRecievePacket);
            #endregion

            #region 数据适配器绑定 会话管理
            sa.RecieveSession += new Core.Event.SessionEvent(sm.OnRecieveSession);
            #endregion

            #region 会话管理绑定 数据管理
            sm.RecieveData += new Core.Event.DataEvent(dm.OnRecieveData);

            #endregion

            #region 报文数据适配器绑定 会话管理 / 链路管理
            // Multicast delegates run in subscription order, so each data item reaches DataManager
            // before DgiManager.
            sm.RecieveData += new Core.Event.DataEvent(DgiManager.OnRecieveSession);
            // This is the outbound path. Sessions from SessionManager become packets in the
            // adapter and go to the Equip and Client link managers; the Transmit link manager is
            // not subscribed.
            sm.SendSession += new Core.Event.SessionEvent(sa.OnRecieveSession);
            sa.RecievePacket += new Core.Event.PacketEvent(elm.OnRecievePacket);
            sa.RecievePacket += new Core.Event.PacketEvent(clm.OnRecievePacket);
            #endregion
            
            #region 链路管理绑定日志事件
            elm.OriginalPackagesCatch += new Core.Event.OriginalPackagesCatchEvent(CommunicateLogger.Write);
            tlm.OriginalPackagesCatch += new Core.Event.OriginalPackagesCatchEvent(CommunicateLogger.Write);
            clm.OriginalPackagesCatch += new Core.Event.OriginalPackagesCatchEvent(CommunicateLogger.Write);
            #endregion

            #region 链路管理绑定透传 
            // Only the Equip link manager's raw packets go to TransmitManger for pass-through,
            // while all three are logged.
            elm.OriginalPackagesCatch += new Core.Event.OriginalPackagesCatchEvent(tm.OnOriginalPackagesCatch); 
            #endregion
        }

        #region 属性

        /// <summary>
        /// 服务器端对象
        /// </summary>
        public static CommunicateServer Instance
        {
            get
            {
                return _CommunicateServer;
            }
        }

        #endregion

        #region public方法

        /// <summary>
        /// 服务启动
        /// </summary>
        public void Start()
        {
            // One try covers all three servers, so a failure in Equip leaves Client and Transmit
            // unstarted; it is logged and passed to the caller, and no completion is reported.
            try
            {
                #region 启动Equip服务

                OperationLogger.Write("Equip");
                // Only the Equip and Transmit servers get a socket monitor; the Client server is
                // just started.
                es.Start();
                es.StartSocketMonitor();

                OperationLogger.Write("Equip服务启动成功");

                #endregion

                #region 启动Client服务

                cs.Start();

                OperationLogger.Write("Client服务启动成功");

                #endregion

                #region 启动Transmit服务

                ts.Start();
                ts.StartSocketMonitor();

                OperationLogger.Write("Transmit服务启动成功");

                #endregion

                #region 启动转发

                // These threads loop forever and are background threads, so they do not block
                // process exit.
                new System.Threading.Thread(tfr.StartScan) { IsBackground = true }.Start();
                new System.Threading.Thread(tfr.RedisDelete) { IsBackground = true }.Start();
                new System.Threading.Thread(tfrt.StartScan) { IsBackground = true }.Start();

                #endregion

            }
            catch (System.Exception ex)
            {
                ExceptionLogger.Write(string.Format("服务启动失败{0}", ex.ToString()));
                throw;
            }
            // Reached only if every step above succeeded.
            OperationLogger.Write("Server启动完成");
            ExceptionLogger.Write("异常日志启动成功");
        }

        /// <summary>
        /// 服务停止
        /// </summary>
        public void Stop()
        {
            try
            {
                #region 停止Equip服务

                // Steps run in order. A throw skips the remaining steps, is logged, and is not
                // rethrown.
                es.Stop();
                es.Dispose();

                OperationLogger.Write("Equip服务停止成功");

                #endregion

                #region 停止Client服务

                cs.Stop();
                cs.Dispose();

                OperationLogger.Write("Client服务停止成功");

                #endregion

                #region 停止Transmit服务

                ts.Stop();
                ts.Dispose();

                OperationLogger.Write("Transmit服务停止成功");

                #endregion

                #region 停止写日志

                CommunicateLogger.Dispose();
                #endregion

                #region 停止转发
                tm.Dispose();
                tfr.Dispose();
                tfrt.Dispose();
                #endregion 
            }
            catch (System.Exception ex)
            {
                ExceptionLogger.Write(string.Format("服务停止失败{0}", ex.ToString()));
            }

            // Waits 2 s whether or not stopping succeeded.
            System.Threading.Thread.Sleep(2000);
        }

        #endregion
    }
}
