/*
 * Reads text lines from a serial port on a background thread, or produces canned demo sentences,
 * and hands each complete line to dataReceived subscribers. start launches readLoop, which polls
 * every 100 ms, splits incoming ASCII on newline and carries any unterminated tail into the next
 * read. stop clears the run flag, closes the port and raises doneReading, whose handler from the
 * constructor ends the thread and clears it. Thread, port, run flag and settings are static, so
 * every instance shares them.
 */
using System;
using System.Text;
using System.Threading;
using System.Data;
using System.IO.Ports;
using DRAMEVAN.Utils.CE.Misc;

namespace DRAMEVAN.Utils.CE.Misc
{
    public class SPReader
    {
        // Declare a delegate(s) and event(s) to notify other classes that a line has been received...
        public delegate void DataReceivedEventHandler(string data);
        public event DataReceivedEventHandler dataReceived;
        //...and that it is done reading from SP
        public delegate void DoneReadingEventHandler();
        public event DoneReadingEventHandler doneReading;
        private static Thread m_th = null;
        private static volatile bool m_run = false;
        private static SerialPort m_serialPort;
        private static string m_port;
        private static int m_baudRate;
        private static bool m_demo;
        /// <summary>
        /// Text after the last newline of the previous read; readLoop prepends it to the next read
        /// and empties it when it starts.
        /// </summary>
        public static string m_partialLine = "";

        /// <summary>
        /// Only stores settings in the shared static fields; nothing is opened until start.
        /// </summary>
        public SPReader(string port, int baudRate)
        {
            m_baudRate = baudRate;
            m_port = port;

            // Register self to handle doneReading event
            doneReading += reader_doneReading;
        }

        public void start(bool demo)
        {
            m_demo = demo;
            // A thread is built only when none exists. The port is created once and reused until
            // stop disposes it, and not at all in demo mode.
            if (m_th == null)
            {
                if (!demo && m_serialPort == null)
                {
                    m_serialPort = new SerialPort(m_port, m_baudRate, Parity.None, 8, StopBits.One);
                }
                m_th = new Thread(readLoop);
            }

            m_run = true;
            m_th.Start();
        }

        public void stop()
        {
            m_run = false;
            // This pause gives readLoop, which sleeps 100 ms per pass, time to see the cleared
            // flag before the port is closed.
            Thread.Sleep(1000);
            if (!m_demo)
            {
                m_serialPort.Close();
                m_serialPort.Dispose();
                // The next start builds a new port, for the port name it is given then.
                m_serialPort = null;
            }
             doneReading();
        }


        /// <summary>
        /// Clearing m_th makes the next start build a fresh thread.
        /// </summary>
        private void reader_doneReading()
        {
            // Here we can handle done reading e.g. release resources
            if (m_th != null)
            {
                m_th.Abort();// it is not good to use Abort for threading
                m_th = null;
            }
            
        }



        private void readLoop()
        {
            if (!m_demo)
            {
                if (m_serialPort.IsOpen)
                {
                    m_serialPort.Close();
                }
                m_serialPort.Open();
            }
            _timeoutCnt = 0;
            m_partialLine = "";
            while (m_run)
            {
                Thread.Sleep(100);
                if (m_demo)
                {
                    dataReceived(demoSentence());
                }
                else
                {
                    try
                    {
                        int n = m_serialPort.ReadBufferSize;
                        byte[] data = new byte[n];
                        int read = m_serialPort.Read(data, 0, n);
                        // With "ab" carried over and "c\r\nde" read, str is "abc\r\nde". The split
                        // gives "abc\r" and "de", so "abc" is sent after Trim and "de" is carried
                        // over.
                        string str = m_partialLine + System.Text.Encoding.ASCII.GetString(data, 0, read);
                        if (str.Length > 0)
                        {
                            string[] rows = str.Split('\n');
                            // The last piece has no line end yet; it is kept for the next read.
                            m_partialLine = rows[rows.Length - 1];
                            for (int i = 0; i < rows.Length - 1; i++)
                            {
                                string row = rows[i].Trim();
                                if (row.Length > 0)
                                    dataReceived(row);
                            }
                        }
                        
                    }
                    catch (System.TimeoutException ex)
                    {
                        // The input buffer is dropped on every timeout. Logging begins once the
                        // counter exceeds 25, which is from the 27th timeout of this run, because
                        // nothing in the loop resets the counter.
                        m_serialPort.DiscardInBuffer();
                        if (_timeoutCnt > 25)
                        {
                            Log.WriteExceptionLog(ex.Message + "\n _timeoutCnt = " + _timeoutCnt.ToString(), ex.StackTrace);
                        }
                        _timeoutCnt++;
                    }
                    catch (System.OutOfMemoryException ex)
                    {
                        m_serialPort.DiscardInBuffer();
                        Log.WriteExceptionLog(ex.Message, ex.StackTrace);
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                    }
                    catch (Exception exc)
                    {
                        Log.WriteExceptionLog(exc.Message, exc.StackTrace);
                    }
                }
            }
        }

        private int _sample = 1;
        /// <summary>
        /// _sample is advanced before the choice. Starting from 1, the calls return the second,
        /// third, fourth and then first sentence, and the cycle repeats every four calls.
        /// </summary>
        private string demoSentence()
        {
            _sample++;
            if (_sample == 5)
            {
                _sample = 1;
            }
            if (_sample == 1)
            {
                return "$GPGSV,4,1,16,23,30,132,18,03,29,080,14,16,07,042,12,19,22,109,10*71";
            }
            else
                if (_sample == 2)
                {
                    return "$GPGSV,4,2,16,06,23,064,,07,74,320,,08,38,272,,10,21,312,*7E";
                }
                else
                    if (_sample == 3)
                    {
                        return "$GPGSV,4,3,16,13,68,127,,25,69,046,,28,13,210,,32,,,*41";
                    }
            return "$GPGSV,4,4,16,31,,,,30,,,,29,,,,27,,,*71";

        }

        /// <summary>
        /// Counts timeouts in the current run of readLoop, which sets it back to zero when it
        /// starts.
        /// </summary>
        int _timeoutCnt = 0;
    }
}
