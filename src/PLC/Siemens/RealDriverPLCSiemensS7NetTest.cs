/*
 * Manual check for an S7-1200 client at rack 0, slot 0. It reads the 16-bit word at MW100 once
 * over a local TCP pipe and logs the value or the error message.
 */
using HslCommunication;
using HslCommunication.Core;
using HslCommunication.Core.Pipe;
using HslCommunication.Profinet.Siemens;
using PSCommon;
using System;

namespace RealDriver.PLC.Siemens
{
    public class RealDriverPLCSiemensS7NetTest
    {
        public static void test()
        {
            // 创建对象，需要指定PLC的型号
            SiemensS7Net siemens = new SiemensS7Net(SiemensPLCS.S1200) { Rack = 0, Slot = 0 };

            // 创建管道，使用超时时间5秒，接收超时时间10秒
            siemens.CommunicationPipe = new PipeTcpNet("127.0.0.1", 102)
            {
                ConnectTimeOut = 5000,
                ReceiveTimeOut = 10000,
            };

            // 读取[MW100]
            OperateResult<Int16> read1 = siemens.ReadInt16("MW100");
            // The value is formatted only when the read succeeded; otherwise Message is logged.
            if (read1.IsSuccess)
            {
                MyLogger.Info($"Read [MW100] Success, Value: {read1.Content.ToString()}");
            }
            else
            {
                MyLogger.Error($"Read [MW100] failed: {read1.Message}");
            }
        }
    }
}
