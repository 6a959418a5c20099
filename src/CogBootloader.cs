/*
 * Drives a serial bootloader over an FTDI USB device through FTD2XX_NET. SearchForDongles must run
 * first, because deviceSearch creates ftDev and fills cogFTDongles, which deviceOpen indexes by
 * devID. FlashHex then parses the hex file, opens the device and runs a fixed sequence: version
 * handshake, erase, one write per hex record, then a jump command. Each command is framed by
 * sendPacket and each reply is read by readPacket. The first failed step closes the handle and
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FTD2XX_NET;

namespace EvbeBex
{
    class CogBootloader
    {
        private Action<string> sendMessage;
        /// <summary>
        /// Null until deviceSearch runs, and each search closes the old handle and creates a new
        /// one.
        /// </summary>
        private FTDI ftDev;
        /// <summary>
        /// Filled in the same order as the descriptions deviceSearch returns, so an index into that
        /// list is the devID deviceOpen expects.
        /// </summary>
        private List<FTDI.FT_DEVICE_INFO_NODE> cogFTDongles;

        /// <summary>
        /// Each command is a single payload byte, and each reply is compared against the unescaped
        /// frame body that readPacket returns.
        /// </summary>
        private readonly byte[] cmdGetVer = new byte[] { 0x01 };
        private readonly byte[] resGetVer = new byte[] { 0x01, 0x01, 0x00, 0x01, 0x04 };
        private readonly byte[] cmdErase = new byte[] { 0x02 };
        private readonly byte[] resErase = new byte[] { 0x02, 0x42, 0x20 };
        private readonly byte[] cmdWrite = new byte[] { 0x03 };
        private readonly byte[] resWrite = new byte[] { 0x03, 0x63, 0x30 };
        private readonly byte[] jumpApp = new byte[] { 0x05 };

        /// <summary>
        /// SOH opens a frame and EOT closes it. DLE is placed before any body byte equal to one of
        /// the three.
        /// </summary>
        private readonly byte SOH = 0x01;
        private readonly byte EOT = 0x04;
        private readonly byte DLE = 0x10;

        public CogBootloader(Action<string> msgHandler)
        {
            sendMessage = msgHandler;
        }

        public string[] SearchForDongles()
        {
            return deviceSearch();
        }

        public bool FlashHex(int devID, string fname, Action<int> setProg)
        {
            // HexReader parses every line up front, so a missing file or a bad hex digit throws
            // here, before the device is touched.
            var hexFile = new HexReader(fname);
            byte[][] records = hexFile.GetHexRecords();

            sendMessage("");
            sendMessage("");
            sendMessage("");

            if (!deviceOpen(devID))
            {
                sendMessage("Failed to Connect to Dongle");
                ftDev.Close();
                return false;
            }

            sendMessage("Connecting to Device...");
            // At most five version requests are sent. Only the first reply byte is checked, and
            // setting retries to 0 ends the loop once it matches.
            int retries = 5;
            while (retries > 0)
            {
                sendPacket(cmdGetVer);
                byte[] response = readPacket();
                if (response.Length > 0 && response[0] == resGetVer[0])
                {
                    sendMessage("Connected to Bootloader");
                    sendMessage("Device ID: " + Encoding.Default.GetString(response));
                    retries = 0;
                }
                else
                {
                    retries--;
                    if (retries > 0)
                    {
                        sendMessage("No Response, Retrying...");
                    }
                    else
                    {
                        sendMessage("Failed to Connect to Bootloader");
                        ftDev.Close();
                        return false;
                    }
                }
            }

            sendMessage("Erasing Program Memory...");
            sendPacket(cmdErase);
            // The reply must equal resErase exactly, so an empty reply from a failed sync, or a
            // frame of any other length, fails.
            if (!readPacket().SequenceEqual(resErase))
            {
                sendMessage("Failed to Erase Program Memory");
                ftDev.Close();
                return false;
            }
            sendMessage("Program Memory Erased...");

            // Records go out in file order, each sent whole behind the write command byte, and the
            // next one goes only after resWrite comes back. A blank line's empty record is still
            // sent as a bare write command.
            for (int i = 0; i < records.Length; i++)
            {
                var packet = new List<byte>();
                packet.AddRange(cmdWrite);
                packet.AddRange(records[i]);
                sendPacket(packet.ToArray());
                if (readPacket().SequenceEqual(resWrite))
                {
                    sendMessage("Flashing Block " + (i + 1) + " of " + records.Length);
                    // Counts finished blocks from i + 1, like the log line, so the last block shows
                    // 100.
                    setProg((int)Math.Round(100.0 * (i + 1) / records.Length));
                }
                else
                {
                    sendMessage("Write Failed!");
                    ftDev.Close();
                    return false;
                }
            }

            sendMessage("Flash Programming Complete...");
            sendMessage("Programming Complete, Rebooting Headset");
            sendPacket(jumpApp);
            ftDev.Close();
            return true;
        }

        //Appends the CRC, escapes control bytes and frames the payload with SOH/EOT
        private void sendPacket(byte[] payload)
        {
            // The CRC covers only the payload and is appended low byte first. For payload {0x01}
            // the CRC is 0x1021, giving 01 21 10, and escaping turns the frame into 01 10 01 21 10
            // 10 04.
            var withCrc = new byte[payload.Length + 2];
            Array.Copy(payload, withCrc, payload.Length);
            ushort crc = calcCRC(payload);
            withCrc[withCrc.Length - 2] = (byte)(crc & 0xFF);
            withCrc[withCrc.Length - 1] = (byte)((crc >> 8) & 0xFF);

            var frame = new List<byte>();
            frame.Add(SOH);
            foreach (byte b in withCrc)
            {
                // Escaping also runs over the CRC bytes.
                if (b == SOH || b == EOT || b == DLE)
                {
                    frame.Add(DLE);
                }
                frame.Add(b);
            }
            frame.Add(EOT);
            deviceWriteBytes(frame.ToArray());
        }

        /// <summary>
        /// Returns the unescaped bytes between SOH and EOT with nothing removed. It returns an
        /// empty array when no SOH arrives within 100 reads or no EOT within 255 body bytes.
        /// </summary>
        private byte[] readPacket()
        {
            var payload = new List<byte>();
            int syncTries = 100;
            int maxBytes = 255;

            // A read that returns no data yields 0, so silence also uses up sync tries.
            while (deviceReadByte() != SOH)
            {
                syncTries--;
                if (syncTries == 0)
                {
                    return new byte[0];
                }
            }

            for (; maxBytes > 0; maxBytes--)
            {
                byte b = deviceReadByte();
                if (b == DLE)
                {
                    // The byte after DLE is kept as data even if it equals a control byte, and the
                    // pair counts as one of the 255.
                    payload.Add(deviceReadByte());
                }
                else if (b == EOT)
                {
                    return payload.ToArray();
                }
                else
                {
                    payload.Add(b);
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// Each byte is processed as two 4-bit steps, high nibble then low. Each step indexes the
        /// table with the top four CRC bits XORed with the nibble. Starting from 0, the single byte
        /// 0x01 yields 0x1021.
        /// </summary>
        public ushort calcCRC(byte[] data)
        {
            ushort[] crcTable = new ushort[]
            {
                0x0000, 0x1021, 0x2042, 0x3063, 0x4084, 0x50A5, 0x60C6, 0x70E7,
                0x8108, 0x9129, 0xA14A, 0xB16B, 0xC18C, 0xD1AD, 0xE1CE, 0xF1EF
            };
            uint index;
            ushort crc = 0;
            foreach (byte b in data)
            {
                index = (uint)((crc >> 12) ^ (b >> 4));
                crc = (ushort)(crcTable[index & 0x0F] ^ (crc << 4));
                index = (uint)((crc >> 12) ^ b);
                crc = (ushort)(crcTable[index & 0x0F] ^ (crc << 4));
            }
            return crc;
        }

        /// <summary>
        /// Every device the driver lists is kept, unfiltered, and its description is returned at
        /// the same index.
        /// </summary>
        private string[] deviceSearch()
        {
            if (ftDev != null)
            {
                ftDev.Close();
            }
            ftDev = new FTDI();

            uint devCount = 0;
            ftDev.GetNumberOfDevices(ref devCount);
            var devList = new FTDI.FT_DEVICE_INFO_NODE[devCount];
            ftDev.GetDeviceList(devList);

            cogFTDongles = new List<FTDI.FT_DEVICE_INFO_NODE>();
            var descriptions = new List<string>();
            for (int i = 0; i < devCount; i++)
            {
                cogFTDongles.Add(devList[i]);
                descriptions.Add(devList[i].Description);
            }
            return descriptions.ToArray();
        }

        /// <summary>
        /// Returns false without opening when the list is empty or devID is past its end. On
        /// success it sets RTS/CTS flow control, 8N1 framing at 115200 baud, 2 ms latency and 200
        /// ms timeouts.
        /// </summary>
        private bool deviceOpen(int devID)
        {
            if (cogFTDongles.Count > 0 && devID < cogFTDongles.Count && ftDev != null)
            {
                if (ftDev.OpenBySerialNumber(cogFTDongles[devID].SerialNumber) == FTDI.FT_STATUS.FT_OK)
                {
                    ftDev.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0x11, 0x13);
                    ftDev.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    ftDev.SetLatency(2);
                    ftDev.SetBaudRate(115200);
                    ftDev.SetTimeouts(200, 200);
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// The one-byte buffer starts at 0 and is returned whatever bytesRead says, so a read that
        /// times out gives 0.
        /// </summary>
        private byte deviceReadByte()
        {
            uint bytesRead = 0;
            var buffer = new byte[1];
            ftDev.Read(buffer, 1, ref bytesRead);
            return buffer[0];
        }

        private uint deviceWriteBytes(byte[] dat)
        {
            uint bytesWritten = 0;
            ftDev.Write(dat, dat.Length, ref bytesWritten);
            return bytesWritten;
        }
    }
}
