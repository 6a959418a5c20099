// Stand-in for FTDI's FTD2XX_NET wrapper and its D2XX driver, which cannot run here. It simulates
// one USB-serial adapter plugged in, with the headset's bootloader (Headset.cs) behind it; only the
// members that CogBootloader calls are here.
namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND }
        public enum FT_FLOW_CONTROL { FT_FLOW_RTS_CTS }
        public enum FT_DATA_BITS { FT_BITS_8 }
        public enum FT_STOP_BITS { FT_STOP_BITS_1 }
        public enum FT_PARITY { FT_PARITY_NONE }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
        }

        private const string adapterDescription = "Stand-in USB Serial Adapter";
        private const string adapterSerial = "STUB0001";

        private readonly Headset headset = new Headset();

        public FT_STATUS GetNumberOfDevices(ref uint devCount)
        {
            devCount = 1;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devList)
        {
            devList[0] = new FT_DEVICE_INFO_NODE { Description = adapterDescription, SerialNumber = adapterSerial };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialNumber)
        {
            return serialNumber == adapterSerial ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL flowControl, byte xon, byte xoff)
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS dataBits, FT_STOP_BITS stopBits, FT_PARITY parity)
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetLatency(byte latency)
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            return FT_STATUS.FT_OK;
        }

        // Hands out one queued byte a call; with none queued it ends at once with no bytes.
        public FT_STATUS Read(byte[] buffer, uint count, ref uint bytesRead)
        {
            bytesRead = 0;
            if (headset.Replies.Count > 0)
            {
                buffer[0] = headset.Replies.Dequeue();
                bytesRead = 1;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] buffer, int count, ref uint bytesWritten)
        {
            for (int i = 0; i < count; i++)
            {
                headset.Receive(buffer[i]);
            }
            bytesWritten = (uint)count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            return FT_STATUS.FT_OK;
        }
    }
}
