/*
 * Manual check for an S7-200 client with fixed local and destination TSAP values. It reads the
 * 16-bit word at MW100 once over a local TCP pipe and logs the value or the error text.
 */
using HslCommunication;
using HslCommunication.Core;
using HslCommunication.Core.Pipe;
using HslCommunication.Profinet.Siemens;
using PSCommon;
using System;

namespace RealDriver.PLC.Siemens
{
    public class RealDriverPLCSiemensS7Net200Test
    {
        public static void test()
        {
            // 创建对象，需要指定PLC的型号
            SiemensS7Net siemens = new SiemensS7Net(SiemensPLCS.S200) { LocalTSAP = 0x4D57, DestTSAP = 0x4D57 };

            // 创建管道，使用超时时间5秒，接收超时时间10秒
            siemens.CommunicationPipe = new PipeTcpNet("127.0.0.1", 102)
            {
                ConnectTimeOut = 5000,
                ReceiveTimeOut = 10000,
            };

            // 读取[MW100]
            OperateResult<Int16> read1 = siemens.ReadInt16("MW100");
            // Only IsSuccess decides which log line is written; Content is formatted on success
            // alone.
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
