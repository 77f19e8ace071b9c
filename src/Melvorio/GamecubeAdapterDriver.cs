/*
 * Runs a background thread that talks to a GameCube controller USB adapter through LibUsbDotNet
 * and hands each raw report to GameCubeAdapterState, plus a debug overlay showing the driver's
 * status. EnsureGamecubeAdapterDriver creates a single persistent GameObject. Its Update runs on
 * the main thread, checks about every half second whether a device with the adapter's vendor and
 * product IDs is still listed, and raises the driver thread's priority. The thread cycles through
 * opening the device, opening its endpoints, reading and writing, and closing it when Update sets
 * closeDevice. The two sides exchange state through plain fields: closeDevice and rundriver go
 * inward, and hasDevice, hasReader and lastDriverTick come outward.
 */
using System;
using System.Diagnostics;
using System.Threading;
using LibUsbDotNet;
using UnityEngine;
namespace Melvorio
{
    public class GamecubeAdapterDriver : MonoBehaviour
    {
        public class Status
        {
            public bool running;
            public bool hasDevice;
            public bool hasReader;
            public LibUsbDotNet.Main.ErrorCode lastError;
        }
        static LibUsbDotNet.Main.ErrorCode lastErrorCode = LibUsbDotNet.Main.ErrorCode.None;
        public static LibUsbDotNet.Main.ErrorCode LastErrorCode => lastErrorCode;
        /// <summary>
        /// Size of one adapter report in bytes, which is also the number of STICK_bytes entries
        /// that DefaultStick reads.
        /// </summary>
        public const int READSIZE = 37;
        /// <summary>
        /// Vendor and product IDs used both to open the adapter and to detect its removal.
        /// </summary>
        public const int ADAPTER_VENDOR = 1406;
        public const int ADAPTER_PRODUCT = 823;
        public static bool hasDevice = false;
        public static bool hasReader = false;
        /// <summary>
        /// Elapsed milliseconds of the driver loop's last pass, sleep included.
        /// </summary>
        public static long lastDriverTick = 0;
        private static GamecubeAdapterDriver _instance;
        private float checkdevicestimer = 0f;
        private Thread driverThread;
        private bool rundriver = false;
        /// <summary>
        /// Set by Update when the adapter is missing from the device list. Only the driver thread
        /// clears it, after closing an open device, and Update does not scan while it is set.
        /// </summary>
        private bool closeDevice = false;
        public static System.Threading.ThreadPriority currentDriverPriority = System.Threading.ThreadPriority.Normal;
        /// <summary>
        /// The first call creates the driver object and starts its thread; later calls return at
        /// once.
        /// </summary>
        public static void EnsureGamecubeAdapterDriver()
        {
            if (_instance != null) return;
            _instance = (new GameObject("GameCube Adapter Driver")).AddComponent<GamecubeAdapterDriver>();
            _instance.StartDriver();
        }
        void Update()
        {
            if (!closeDevice)
            {
                // Unscaled time keeps the half-second check running when Time.timeScale is zero or
                // reduced.
                checkdevicestimer += Time.unscaledDeltaTime;
                if (checkdevicestimer > 0.5f)
                {
                    checkdevicestimer = 0f;

                    LibUsbDotNet.Main.UsbRegDeviceList devices = LibUsbDotNet.UsbDevice.AllDevices;
                    int devicescount = devices.Count;
                    bool stillplugged = false;
                    for (int i = 0; i < devicescount; i++)
                    {
                        LibUsbDotNet.Main.UsbRegistry dev = devices[i];
                        if (dev.Vid == ADAPTER_VENDOR && dev.Pid == ADAPTER_PRODUCT)
                        {
                            stillplugged = true;
                            if (stillplugged) break;
                        }
                    }

                    closeDevice = !stillplugged;
                }
            }

            // Each frame copies the thread's priority for the overlay and raises it one step if it
            // is below Highest.
            if (driverThread != null)
            {
                currentDriverPriority = driverThread.Priority;
                if (currentDriverPriority < System.Threading.ThreadPriority.Highest)
                {
                    driverThread.Priority = driverThread.Priority + 1;
                }
            }
        }

        void StartDriver()
        {
            // The driver object survives scene loads, so the thread and device outlive any single
            // scene.
            DontDestroyOnLoad(gameObject);
            rundriver = true;
            ThreadStart driverStart = new ThreadStart(RunDriver);
            driverThread = new Thread(driverStart);
            driverThread.Priority = System.Threading.ThreadPriority.Highest;
            driverThread.Start();
        }
        /// <summary>
        /// Stops the loop and blocks the main thread until the driver finishes its current pass and
        /// releases the device.
        /// </summary>
        void OnApplicationQuit()
        {
            rundriver = false;
            if (driverThread != null) driverThread.Join();
        }
        bool StickBig(byte ns, byte ps)
        {
            int ns_ = ns - 128; if (ns_ < 0) ns_ *= -1;
            int ps_ = ps - 128; if (ps_ < 0) ps_ *= -1;
            return ns_ > ps_;
        }
        /// <summary>
        /// One flag per report byte, 37 in all; DefaultStick writes 128 where the flag is true and
        /// 0 where it is false.
        /// </summary>
        static readonly bool[] STICK_bytes = new bool[]
        {
            false,false,false,false, true,true,true,true,
            false,false,false,false,false, true,true,true,true,
            false,false,false,false,false, true,true,true,true,
            false,false,false,false,false, true,true,true,true,
            false,false
        };
        /// <summary>
        /// Overwrites the whole report with the defaults from STICK_bytes. It runs before the first
        /// read and whenever the device goes away, so consumers get a fixed report instead of the
        /// last one read.
        /// </summary>
        static void DefaultStick(ref byte[] data)
        {
            for(int i = 0; i < READSIZE; ++i)
            {
                data[i] = STICK_bytes[i] ? (byte)128 : (byte)0;
            }
        }

        /// <summary>
        /// Each pass does one step (open device, open endpoints, read and write, or close) and then
        /// sleeps for what is left of the chosen period. The period is 500 ms while searching or
        /// after closing, 100 ms while endpoints are still being opened, and 0 once reads happen.
        /// </summary>
        void RunDriver()
        {
            Stopwatch sw = new Stopwatch();
            long sleep = 1000;

            UsbDevice device = null;
            IUsbDevice wholeUsbDevice = null;
            LibUsbDotNet.Main.UsbDeviceFinder FindGamecubeAdapter = new LibUsbDotNet.Main.UsbDeviceFinder(ADAPTER_VENDOR, ADAPTER_PRODUCT);

            UsbEndpointReader reader = null;
            byte[] bufff = new byte[READSIZE];
            DefaultStick(ref bufff);
            //reset buffer
            UsbEndpointWriter writer = null;
            bool needSetWriteFirstByte = false;
            // Packet written to endpoint 2 on every pass once a writer exists.
            byte[] buffRumble = { 0x11, 0x00, 0x00, 0x00, 0x00 };
            while (rundriver)
            {
                sw.Reset();
                sw.Start();
                // Published at the start of each pass, so they describe the state before that
                // pass's work.
                hasDevice = device != null;
                hasReader = reader != null;

                if (device == null)
                {
                    device = UsbDevice.OpenUsbDevice(FindGamecubeAdapter);

                    wholeUsbDevice = device as IUsbDevice;
                    if (wholeUsbDevice != null)
                    {
                        // Configuration 1 and interface 0 are selected only when the backend
                        // exposes the whole device as IUsbDevice.
                        wholeUsbDevice.SetConfiguration(1);
                        wholeUsbDevice.ClaimInterface(0);
                    }

                    if (device == null) sleep = 500;
                    else sleep = 0;
                }
                else
                {
                    if (closeDevice)
                    {
                        // Endpoints are disposed and the interface released before the device is
                        // closed. The default report is then pushed, so the last real input does
                        // not linger in GameCubeAdapterState.
                        closeDevice = false;
                        if (reader != null) reader.Dispose();
                        if (writer != null) writer.Dispose();
                        reader = null;
                        writer = null;
                        needSetWriteFirstByte = false;

                        if (wholeUsbDevice != null) wholeUsbDevice.ReleaseInterface(0);
                        device.Close();
                        device = null;
                        wholeUsbDevice = null;

                        DefaultStick(ref bufff);
                        GameCubeAdapterState.ReceiveData(ref bufff);

                        sleep = 500;
                    }
                    else
                    {
                        sleep = 100;
                        if (reader == null)
                        {
                            // The reader is opened on one pass and first used on the next.
                            reader = device.OpenEndpointReader(LibUsbDotNet.Main.ReadEndpointID.Ep01);
                        }
                        else
                        {
                            int bytesRead = 0;
                            // Reads with a 10 ms timeout into the shared buffer, which ReceiveData
                            // receives by ref.
                            reader.Read(bufff, 10, out bytesRead);
                            GameCubeAdapterState.ReceiveData(ref bufff);
                            // When the first report byte is 0, the packet is written an extra
                            // time, on top of the write below.
                            if (bufff[0] == 0 && writer != null)
                            {
                                int secretPunch = 0;
                                writer.Write(buffRumble, 10, out secretPunch);
                            }

                            sleep = 0;
                        }
                        if (writer == null)
                        {
                            // When the writer is first opened, a single byte 19 is sent, and
                            // needSetWriteFirstByte records this so the else branch does not
                            // repeat it.
                            writer = device.OpenEndpointWriter(LibUsbDotNet.Main.WriteEndpointID.Ep02);
                            if (writer != null)
                            {
                                int doRumbwaaa = 0;
                                writer.Write(Convert.ToByte(19), 1, out doRumbwaaa);
                                needSetWriteFirstByte = true;
                            }
                        }
                        else
                        {
                            if (!needSetWriteFirstByte)
                            {
                                int doRumbwaaa = 0;
                                writer.Write(Convert.ToByte(19), 1, out doRumbwaaa);
                                needSetWriteFirstByte = true;
                            }
                            int secretPunch = 0;
                            writer.Write(buffRumble, 10, out secretPunch);
                        }
                    }
                }

                if (sleep > 0)
                {
                    // Sleeps only the rest of the period: with sleep 500 and 30 ms already spent,
                    // the thread sleeps 470 ms; if the work took longer, it does not sleep.
                    long milseconddecremered = sleep - sw.ElapsedMilliseconds;
                    if (milseconddecremered > 0)
                        Thread.Sleep((int)milseconddecremered);
                }
                lastDriverTick = sw.ElapsedMilliseconds;
            }

            // After the loop ends, consumers get the default report and any held device is
            // released and closed; UsbDevice.Exit runs only when a device was held.
            DefaultStick(ref bufff);
            GameCubeAdapterState.ReceiveData(ref bufff);

            if (device != null)
            {
                if (reader != null) reader.Dispose();
                if (writer != null) writer.Dispose();
                reader = null;
                writer = null;
                needSetWriteFirstByte = false;

                // The interface is released only if the device is still open.
                if (device.IsOpen)
                {
                    wholeUsbDevice = device as IUsbDevice;
                    if (wholeUsbDevice != null)
                        wholeUsbDevice.ReleaseInterface(0);

                    device.Close();
                }

                device = null;
                UsbDevice.Exit();
            }
        }
    }
    public class ViewGCData : MonoBehaviour
    {
        /// <summary>
        /// Refreshes adapter state and prints the driver's published fields, the last raw bytes and
        /// the first four controller states side by side. OnGUI can run several times per frame, so
        /// UpdateStates may be called more than once per frame.
        /// </summary>
        void OnGUI()
        {
            GameCubeAdapterState.UpdateStates();
            GUILayout.Label("Has Device: " + GamecubeAdapterDriver.hasDevice.ToString());
            GUILayout.Label("Has Reader: " + GamecubeAdapterDriver.hasReader.ToString());
            GUILayout.Label("Driver Thread Priority: " + GamecubeAdapterDriver.currentDriverPriority.ToString());
            GUILayout.Label("Last Driver Tick: " + GamecubeAdapterDriver.lastDriverTick.ToString());
            GUILayout.Label("Data in last second: " + GameCubeAdapterState.DataPerSecond.ToString());
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < GameCubeAdapterState.lastbytes.Length; ++i)
            {
                sb.Append(GameCubeAdapterState.lastbytes[i]);
                sb.Append(' ');
            }
            GUILayout.Label(sb.ToString());

            GUILayout.BeginHorizontal();
            for (int i = 0; i < 4; ++i)
            {
                GameCubeAdapterState.states[i].DrawGUI();
            }
            GUILayout.EndHorizontal();
        }
    }
}
