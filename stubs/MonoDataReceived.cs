// Stand-in for the DataReceived event of SerialPort, which Mono declares but never raises. The
// .NET Framework raises it from a thread of its own when bytes arrive; this does the same.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace MifareDLL
{
    public static class MonoDataReceived
    {
        // Raises the open port's own DataReceived event while bytes wait, until the port is closed
        public static void Start(SerialPort port)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", flags, null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
            object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), flags, null, new object[] { SerialData.Chars }, null);
            Thread thread = new Thread(delegate ()
            {
                try
                {
                    while (port.IsOpen)
                    {
                        // Raises on every pass while bytes stay unread; .NET raises only as bytes
                        // arrive.
                        if (port.BytesToRead > 0)
                        {
                            raise.Invoke(port, new object[] { args });
                        }
                        else
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
                catch (Exception) when (!port.IsOpen)
                {
                    // the port was closed while it was being read
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
