using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace BradeLin
{
    class ComDownload
    {
        private const String EnterLine = "\r\n";
        /// <summary>
        /// Milliseconds allowed between device replies once the first U has been answered; the
        /// first wait uses five times this, 10000 ms.
        /// </summary>
        private const int TRANSFER_TIMEOUT = 2000;
        /// <summary>
        /// Used both as the port read/write timeout in ms and as the byte size of the write buffer
        /// in Write, so one record can carry at most 1000 bytes.
        /// </summary>
        private const int COM_TIMEOUT = 1000;
        /// <summary>
        /// Number of automatic restarts after an F reply; the fourth F ends the update as failed.
        /// </summary>
        private const int REAPEATE_TIME = 3;
        private const String ACK_BOOT_READY = "U";//当从未开始升级，也就是正常BOOT时，才会出现。任何异常都会导致U的发送
        private const String COMMAND_BOOT_START_UPDATE = "B";//单板启动更新
        private const String ACK_BOOT_ERASEDONE = "R";
        private const string ACK_BOOT_CKSUM_FAIL = "F";
        private const string ACK_BOOT_CKSUM_SUCCESS = "S";

        /// <summary>
        /// Handshake stage; Init means no update is in progress and stops the deadline checks in
        /// the reader loop.
        /// </summary>
        private enum Enum_ComUpdateState
        {
            Init=0,
            Waitting4Ready=1,//进入BOOT启动后中端会一直发送U
            Waitting4BootEraseDone=2,
            Waitting4BootChecksum=3,
        };


        /// <summary>
        /// UpdateStartTime and WattingTimeOut form the current deadline: the reader loop fails the
        /// update when more than WattingTimeOut ms pass since UpdateStartTime while the state is
        /// not Init. Each accepted reply resets UpdateStartTime.
        /// </summary>
        DateTime UpdateStartTime;
        int WattingTimeOut = TRANSFER_TIMEOUT;
        bool StartUpdate = false;

        List<String> DownloadStream;
        StringBuilder[] SequenceHexLine;
        int DownloadLineIndex;
        int DownloadLinePercent;

        int RepeateCount;

        public delegate void DownloadMsg(String Msg);
        public event DownloadMsg DownloadResult;
        private volatile bool ThreadReadSerialPort1_continue = false;//标志串口线程 是否继续
        private SerialPort serialPort1 = null;//构建一个串口  
        private Enum_ComUpdateState myComUpdateState = Enum_ComUpdateState.Init;
        private Thread Thread_ReadSerialPort1 = null;
        public ComDownload()
        {
            UpdateStartTime = DateTime.Now;
            // 实例化串口对象  
            serialPort1 = new SerialPort();
            serialPort1.ReadTimeout = COM_TIMEOUT;
            serialPort1.WriteTimeout = COM_TIMEOUT;
            DownloadLineIndex = 0;
            DownloadLinePercent = 0;
        }

        //需要在主窗体FormClosing里关闭所有串口
        //打开串口
        public Boolean COM_open(string port, string Brate)
        {
            //串口名字  
            serialPort1.PortName = port;
            //波特率  
            serialPort1.BaudRate = Int32.Parse(Brate);
            // Brate is parsed before this try, so a non-numeric rate throws to the caller instead
            // of returning false; a failed Open returns false and no reader thread is started.
            try
            {
                //打开串口  
                serialPort1.Open();
            }
            catch (Exception ex)
            {
                return false;
            }

            OPenSrialPortSuccess();

            return true;
        }

        public void COM_ClearBuffer()
        {
            if (serialPort1.IsOpen)
            {
                serialPort1.DiscardInBuffer();
                serialPort1.DiscardOutBuffer();
            }
        }
        /// <summary>
        /// 从外面直接放弃串口，因为刷新列表时界面处理不及时的原因，可能导致遇到等待线程退出的情况
        /// </summary>
        public void COM_closeFromOutside()
        {
            // Aborting the reader thread skips its post-loop report and reset, so the port is
            // closed here instead.
            if (Thread_ReadSerialPort1 != null && Thread_ReadSerialPort1.IsAlive)
            {
                Thread_ReadSerialPort1.Abort();//关闭线程
            }

            if (serialPort1 != null && serialPort1.IsOpen )
            {
                serialPort1.Close();//关闭串口
            }
        }

        //中主动关闭串口及线程
        public void COM_close()
        {
            // Only clears the loop flag; the reader thread sees it after its current ReadLine
            // returns, within about COM_TIMEOUT ms, then reports any unfinished update, closes the
            // port and ends itself.
            ThreadReadSerialPort1_continue = false;
        }
        public void COM_StartUpdate(List<String> File, 
            StringBuilder[] SequenceLine)
        {
            RepeateCount = REAPEATE_TIME;
            DownloadLineIndex = 0;
            DownloadLinePercent = 0;
            DownloadStream = File;
            
            // Without sequence lines it returns before the state or StartUpdate change, so the
            // reader keeps ignoring device replies.
            if ( SequenceLine != null )
            {
                SequenceHexLine = SequenceLine;
            }
            else
            {
                if (null != this.DownloadResult)
                {
                    this.DownloadResult("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]错误:程序进入未知BUG1！\r\n");
                }
                return;
            }
            if (null != this.DownloadResult)
            {
                this.DownloadResult("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]准备升级:等待设备重启进入BOOT，确保串口已连接，超时等待10s！\r\n");
            }
            UpdateStartTime = DateTime.Now;
            // The first wait allows 10000 ms for the device to reboot and send U; later stages
            // drop back to TRANSFER_TIMEOUT.
            WattingTimeOut = TRANSFER_TIMEOUT*5;//10s
            myComUpdateState = Enum_ComUpdateState.Waitting4Ready;
            // The reader thread only passes lines to the state machine while this flag is true, so
            // setting it after the fields above means the first line sees the new state and
            // counters.
            StartUpdate = true;
        }

        private void OPenSrialPortSuccess()
        {
            // 开启子线程 接收数据           
            ThreadReadSerialPort1_continue = true;
            // A new thread is created on each open; it closes the port itself when its loop ends.
            Thread_ReadSerialPort1 = new Thread(ReadSerialPort1_Thread);
            Thread_ReadSerialPort1.Start();
        }
        /// <summary>
        /// Called only from the reader thread with one trimmed reply line; lines matching no
        /// expected reply for the current state are ignored and do not reset the deadline.
        /// </summary>
        private void ComUpdateStateMachine(String ComRecvMsg,DateTime RecvTime)
        {
            switch (myComUpdateState)
            {
                case Enum_ComUpdateState.Waitting4Ready:
                    // Cleared on every line in this state, including after an F retry, so progress
                    // restarts from zero.
                    DownloadLineIndex = 0;
                    DownloadLinePercent = 0;
                    if (ComRecvMsg == ACK_BOOT_READY)//老版本设备
                    {
                        // Answering U with B also switches to a 2000 ms deadline, which then also
                        // covers the wait for U after an F retry.
                        Write(COMMAND_BOOT_START_UPDATE);
                        if (null != this.DownloadResult)
                        {
                            this.DownloadResult("[" + RecvTime.ToString("yyyy-MM-dd HH:mm:ss") + "]开始升级:检测到单片机BOOT升级请求,等待芯片Flash擦除！\r\n");
                        }
                        myComUpdateState = Enum_ComUpdateState.Waitting4BootEraseDone;
                        UpdateStartTime = DateTime.Now;
                        WattingTimeOut = TRANSFER_TIMEOUT;
                    }
                    break;
                case Enum_ComUpdateState.Waitting4BootEraseDone:
                    if (ComRecvMsg == ACK_BOOT_ERASEDONE)
                    {
                        if (null != this.DownloadResult)
                        {
                            this.DownloadResult("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]正在烧录:Flash擦除成功！请不要断电或断开串口，等待烧录完成！\r\n");
                        }
                        Write(SequenceHexLine[0].ToString());
                        myComUpdateState = Enum_ComUpdateState.Waitting4BootChecksum;
                        UpdateStartTime = DateTime.Now;
                    }
                    break;
                case Enum_ComUpdateState.Waitting4BootChecksum:
                    if (ComRecvMsg == ACK_BOOT_CKSUM_SUCCESS)
                    {
                        DownloadLineIndex++;
                        if (DownloadLineIndex < DownloadStream.Count+2)
                        {
                            if (DownloadLineIndex == 1)//eop
                            {
                                Write(SequenceHexLine[1].ToString());
                            }
                            else
                            {
                                Write(DownloadStream[DownloadLineIndex - 2]);
                            }
                            // Percent is taken against all DownloadStream.Count+2 lines, the two
                            // sequence lines included, so it stays below 100.
                            int CurPercent = DownloadLineIndex * 100 / (DownloadStream.Count+2);
                            if (CurPercent > DownloadLinePercent)
                            {
                                DownloadLinePercent = CurPercent;
                                if (null != this.DownloadResult)
                                {
                                    // Progress messages are % plus a zero-padded three-digit
                                    // value, for example %030, sent only when the whole-number
                                    // percent rises.
                                    this.DownloadResult("%"+DownloadLinePercent.ToString().PadLeft(3, '0'));
                                }
                            }
                            myComUpdateState = Enum_ComUpdateState.Waitting4BootChecksum;
                            UpdateStartTime = DateTime.Now;
                        }
                        else
                        {
                            if (null != this.DownloadResult)
                            {
                                this.DownloadResult("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]烧录成功:请检查设备是否进入正常应用程序!\r\n");
                            }
                            myComUpdateState = Enum_ComUpdateState.Init;
                            StartUpdate = false;
                        }
                    }
                    else if (ComRecvMsg == ACK_BOOT_CKSUM_FAIL)
                    {
                        // Post-decrement: starting from 3, the first three F replies restart from
                        // the U wait and report attempts 1, 2 and 3; the fourth finds 0 and ends
                        // the update as failed.
                        if (RepeateCount-- > 0)
                        {
                            myComUpdateState = Enum_ComUpdateState.Waitting4Ready;
                            UpdateStartTime = DateTime.Now;

                            this.DownloadResult("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]烧录错误:Code1,开始自动重新升级！第" + (REAPEATE_TIME - RepeateCount) + "次\r\n");
                        }
                        else
                        {
                            if (null != this.DownloadResult)
                            {
                                this.DownloadResult("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]烧录失败:请检测设备串口连接是否稳定，并重按升级按钮！\r\n");
                            }
                            myComUpdateState = Enum_ComUpdateState.Init;
                            StartUpdate = false;
                        }
                    }
                    break;
                // A line arriving while StartUpdate is true but the state is Init only clears the
                // flag.
                case Enum_ComUpdateState.Init:
                    StartUpdate = false;
                    break;
                default:
                    if (null != this.DownloadResult)
                    {
                        this.DownloadResult("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]错误:程序进入未知BUG！\r\n");
                    }
                    myComUpdateState = Enum_ComUpdateState.Init;
                    StartUpdate = false;
                    break;
            }
        }
        //16进制字符串转换成byte数组,返回转换成功的数据个数
        int String2Array(string s, byte[] arr)
        {
            // The length check uses the trimmed string; Write trims before calling, so the
            // substrings below index the same characters. Example: 0A1B gives len 2 and bytes
            // 0x0A, 0x1B.
            if (s.Trim().Length % 2 != 0)//这里如果长度不为偶数，
            {
                return -1;
            }
            int len = s.Trim().Length / 2;//取整数部分 舍余
            for (int i = 0; i < len; i++)
            {
                try
                {
                    // A pair that is not valid hex is rejected with -1 as well, so Write sends
                    // nothing for that line.
                    arr[i] = Convert.ToByte(s.Substring((2 * i), 2), 16);
                }
                catch (Exception ex)
                {
                    // A record with more pairs than arr holds also lands here, since the
                    // out-of-range store throws inside the try.
                    return -1;
                }
            }
            return len;
        }

        //写串口的函数
        private void Write(string text)
        {
            // Text longer than one character is treated as a hex record: after trimming, its first
            // character is dropped and the rest is sent as raw bytes; a single character is sent
            // as text, and empty text sends nothing.
            if (text.Length > 1)
            {
                text = text.Trim().Substring(1);//等于1会出现空值 小于1抛异常
                byte[] WrBuff = new byte[COM_TIMEOUT];
                int HexWrLen = String2Array(text, WrBuff);
                // A negative result from odd length or bad hex, or an empty record, sends nothing
                // and is not logged.
                if (HexWrLen > 0)
                {
                    serialPort1.Write(WrBuff, 0, HexWrLen);

                    logCom.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + text + EnterLine);
                }
            }
            else if (text.Length==1)
            {
                serialPort1.Write(text.Trim());
                logCom.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + text + EnterLine);
            }
        }
        /// <summary>
        /// 主要处理所有的读串口，并通过事件触发事件 通知主界面显示或处理按键响应
        /// </summary>
        private LogHelper logCom = new LogHelper();
        /// <summary>
        /// Runs until the flag is cleared or the port fails; every received line is logged, and
        /// only while an update is active is it passed to the state machine.
        /// </summary>
        private void ReadSerialPort1_Thread()
        {
            String ComRecvMsg;
            while (ThreadReadSerialPort1_continue)
            {
                try
                {
                    ComRecvMsg = serialPort1.ReadLine();//串口异常会在此抛出异常
                    logCom.WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + ComRecvMsg + EnterLine);
                    if (StartUpdate == true)
                    {
                        // Trim removes surrounding whitespace such as a carriage return, so
                        // replies compare equal to the one-letter constants.
                        ComUpdateStateMachine(ComRecvMsg.Trim(), DateTime.Now);
                    }
                }
                catch (TimeoutException)
                {
                }
                //设备拔出或串口出错：结束循环，由下面报告升级中断并关闭串口
                catch (IOException)
                {
                    ThreadReadSerialPort1_continue = false;
                }
                catch (InvalidOperationException)
                {
                    ThreadReadSerialPort1_continue = false;
                }
                // Checked after every read attempt, timed-out ones included, so with a silent
                // device the deadline is tested about once per COM_TIMEOUT ms and may be noticed
                // up to that late.
                if (myComUpdateState != Enum_ComUpdateState.Init)
                {
                    if ((DateTime.Now - UpdateStartTime).TotalMilliseconds > WattingTimeOut)
                    {
                        if (null != this.DownloadResult)
                        {
                            this.DownloadResult("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]烧录超时:请检测设备是否掉电或串口是否正常，并重按升级按钮！\r\n");
                        }
                        myComUpdateState = Enum_ComUpdateState.Init;
                        StartUpdate = false;
                    }
                }
            }
            //Thread_ReadSerialPort1 关闭
            if (myComUpdateState != Enum_ComUpdateState.Init)
            {
                // Reached when the loop ends through COM_close or a port error during an update;
                // it is reported with the same message as a timeout and reset.
                if (null != this.DownloadResult)
                {
                    this.DownloadResult("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]烧录超时:请检测设备是否掉电或串口是否正常，并重按升级按钮！\r\n");
                }
                myComUpdateState = Enum_ComUpdateState.Init;
                StartUpdate = false;
            }
            // The reader thread closes the port itself, so after COM_close the port stays open
            // until this point.
            serialPort1.Close();//关闭串口
            // Aborts the current thread, ending it here.
            Thread_ReadSerialPort1.Abort();//关闭线程
        }
    }
}
