// Stand-in for LibUsbDotNet (no USB access here): no device is connected, so the device list is empty and opening a
// device finds nothing.
using System;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    public abstract class UsbDevice
    {
        public static UsbRegDeviceList AllDevices => new UsbRegDeviceList();

        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder) => null;

        /// <summary>
        /// Does nothing in this stub; in LibUsbDotNet, Exit shuts down its USB backends and frees
        /// their resources.
        /// </summary>
        public static void Exit()
        {
        }

        public abstract bool IsOpen { get; }

        public abstract bool Close();

        public abstract UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID);

        public abstract UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID);
    }

    public abstract class UsbEndpointReader : IDisposable
    {
        public abstract ErrorCode Read(byte[] buffer, int timeout, out int transferLength);

        public abstract void Dispose();
    }

    public abstract class UsbEndpointWriter : IDisposable
    {
        public abstract ErrorCode Write(object buffer, int timeout, out int transferLength);

        public abstract void Dispose();
    }
}

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None
    }

    public enum ReadEndpointID
    {
        Ep01
    }

    public enum WriteEndpointID
    {
        Ep02
    }

    public class UsbDeviceFinder
    {
        /// <summary>
        /// The vendor and product IDs are ignored in this stub; LibUsbDotNet's finder keeps them
        /// and matches devices against them.
        /// </summary>
        public UsbDeviceFinder(int vid, int pid)
        {
        }
    }

    public abstract class UsbRegistry
    {
        public abstract int Vid { get; }
        public abstract int Pid { get; }
    }

    public class UsbRegDeviceList
    {
        public int Count => 0;

        public UsbRegistry this[int index] => throw new ArgumentOutOfRangeException(nameof(index));
    }
}
