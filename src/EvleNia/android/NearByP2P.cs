/*
 * Holds the Android pieces of the nearby-device layer: a BLE GATT helper that connects, gets the
 * MTU and reads or writes the CID and DID characteristics, a classic Bluetooth connection record,
 * a parser for raw advertisement scan records, and a scan callback that collects addresses to
 * send. The GATT helpers share CurrentConnection. GetMTU selects it through GetConnection, and the
 * read and write helpers then act on whatever connection it holds at that moment. Each helper
 * first clears a completion flag and sets a wait STATE on the connection, then issues the Android
 * request and awaits Communicating. A failed MTU fetch, CID write or CID read raises the
 * connection's fail count through UpdateFailCount. GetMTU does not connect once that count is
 * above 3.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Android;
using Xamarin.Essentials;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Xamarin.Forms;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.OS;
using Xamarin.Forms.Xml;
using ZXing;
using Application = Android.App.Application;
using CurrentActivity = Xamarin.Essentials.Platform;

namespace EvleNia.android
{
    public partial class NearBy : INearBy
    {
        #region NearbyLEPacket
        public partial class NearbyLEPacket : BluetoothGattCallback
        {
            /// <summary>
            /// Coarse stages of checking a peer, grouped as connection, service discovery,
            /// characteristic discovery and an error stage.
            /// </summary>
            public enum VERIFICATION_STATE
            {
                Idle = 0,
                Connecting,
                Connected,
                Disconnected,

                ServiceDiscovering,
                ServiceDiscovered,
                ServiceNotFound,

                CharacteristicDiscovering,
                CharacteristicDiscovered,
                CharacteristicNotFound,

                Error,
            }

            /// <summary>
            /// Step values stored in CurrentConnection.State and Next. Each helper below sets the
            /// Wait value that matches the request it issues, and GetMTU starts at Connect with
            /// Next set to Done.
            /// </summary>
            public enum STATE
            {
                Idle = 0,

                Connect,
                Connecting,
                WaitForMtuReply,

                GetServiceAvailable,
                WaitForServiceDiscovered,
                WaitForCharacteristicDiscovered,

                GetValue,
                WaitForCIDValueRead,
                WaitForCIDValueSet,
                WaitForDIDValueSet,

                Error,
                Done,

                VerificationError,
                NotUse,
            }

            /// <summary>
            /// Makes the connection for leid the CurrentConnection that all later helpers use, and
            /// returns a capped MTU or 0. It returns 0 without connecting for a peer already
            /// verified as not an EvleNia app, or for one whose fail count is above 3: a count of 4
            /// stops it, while 3 still tries.
            /// </summary>
            private async Task<int> GetMTU(string leid)
            {
                CurrentConnection = GetConnection(leid);

                int mtu = 0;

                if (CurrentConnection.IsVerified && CurrentConnection.IsEvleNia == false)    // Not EvleNia App
                    return mtu;

                if (CurrentConnection.FailValidationCount > 3)
                    return 0;

                // The local GetMtu event is raised before connecting, so it fires even when the
                // connect later fails.
                OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.Local, EventType = ServerEventTypes.GetMtu, UserID = DB.User.UserID, LEID = leid, Value = true });    // Get MTU event

                // Next is set before State is moved to Connect, so the run is told where to end
                // before it starts. The MTU is read from the connection only when Communicating
                // reports success; otherwise it stays 0.
                CurrentConnection.Next = STATE.Done;                // GetMTU then Done
                CurrentConnection.State = STATE.Connect;            // Connect Device to check validation
                if (await Communicating(10000))     // _TIMEOUT_CONNECT 10s
                {
                    mtu = CurrentConnection.MTU;
                }
                if (mtu > 0)
                {
                    // Caps the negotiated value. For example, 247 becomes 185, while 150 stays
                    // 150.
                    if (mtu > 185)  // 185 is maximum of Android S21 & P3
                        mtu = 185;
                }
                else
                {
                    // A zero or negative MTU, including one left at 0 by a failed connect, counts
                    // as one more failure for this LEID.
                    UpdateFailCount(CurrentConnection.LEID);
                }

                return mtu;
            }

            /// <summary>
            /// Writes bytes to the CID characteristic as an acknowledged write and waits for
            /// completion. It returns false without touching the fail count when the characteristic
            /// was never found.
            /// </summary>
            private async Task<bool> WriteCID(byte[] bytes)
            {
                bool result = false;
                if (CurrentConnection.CharacteristicCID != null)
                {
                    // The flag and state are reset before WriteCharacteristic, so they already
                    // describe this request when its completion arrives.
                    CurrentConnection.IsCIDValueSet = false;
                    CurrentConnection.State = STATE.WaitForCIDValueSet;

                    // Default is the acknowledged write type, which lets completion be awaited. It
                    // is assigned only when it differs.
                    if (CurrentConnection.CharacteristicCID.WriteType != GattWriteType.Default)
                        CurrentConnection.CharacteristicCID.WriteType = GattWriteType.Default;

                    CurrentConnection.CharacteristicCID.SetValue(bytes);
                    CurrentConnection.Gatt.WriteCharacteristic(CurrentConnection.CharacteristicCID);

                    result = await Communicating(5000);

                    // Only a failed or timed-out write counts against the LEID. A successful write
                    // waits 50 ms before returning.
                    if (result == false)
                        UpdateFailCount(CurrentConnection.LEID);
                    else
                        await Task.Delay(50);   // 네트워크 안정화 시간
                    return result;
                }
                return false;
            }
            /// <summary>
            /// Reads the CID characteristic and returns CurrentConnection.CIDByteValue on success.
            /// It returns null if the characteristic is missing or the read does not complete.
            /// Unlike ReadCID, it never changes the fail count.
            /// </summary>
            private async Task<byte[]> GetCIDByte()
            {
                if (CurrentConnection.CharacteristicCID != null)
                {
                    CurrentConnection.IsCIDValueRead = false;
                    CurrentConnection.State = STATE.WaitForCIDValueRead;
                    CurrentConnection.Gatt.ReadCharacteristic(CurrentConnection.CharacteristicCID);

                    if(await Communicating(5000))
                    {
                        return CurrentConnection.CIDByteValue;
                    }    
                    return null;
                }
                return null;
            }
            /// <summary>
            /// Issues the same read as GetCIDByte but returns only true or false. A read that does
            /// not complete counts against the LEID, while a missing characteristic just returns
            /// false.
            /// </summary>
            private async Task<bool> ReadCID()
            {
                if (CurrentConnection.CharacteristicCID != null)
                {
                    CurrentConnection.IsCIDValueRead = false;
                    CurrentConnection.State = STATE.WaitForCIDValueRead;
                    CurrentConnection.Gatt.ReadCharacteristic(CurrentConnection.CharacteristicCID);

                    if(await Communicating(5000) == false)
                    {
                        UpdateFailCount(CurrentConnection.LEID);
                    }
                    else
                        return true;
                }
                return false;
            }
            /// <summary>
            /// Acknowledged write to the DID characteristic. Unlike WriteCID, it sets the write
            /// type every time, adds no delay after success and never updates the fail count.
            /// </summary>
            public async Task<bool> WriteDID(byte[] bytes)
            {
                if (CurrentConnection.CharacteristicDID != null)
                {
                    CurrentConnection.IsDIDValueSet = false;
                    CurrentConnection.State = STATE.WaitForDIDValueSet;
                    CurrentConnection.CharacteristicDID.WriteType = GattWriteType.Default;
                    CurrentConnection.CharacteristicDID.SetValue(bytes);
                    CurrentConnection.Gatt.WriteCharacteristic(CurrentConnection.CharacteristicDID);

                    return await Communicating(5000);
                }
                return false;
            }
            /// <summary>
            /// Writes to the same DID characteristic as WriteDID but with the NoResponse write
            /// type, while still awaiting Communicating in the WaitForDIDValueSet state. The
            /// characteristic keeps NoResponse until the next WriteDID sets Default again.
            /// </summary>
            private async Task<bool> WriteCMD(byte[] bytes)
            {
                if (CurrentConnection.CharacteristicDID != null)
                {
                    CurrentConnection.IsDIDValueSet = false;
                    CurrentConnection.State = STATE.WaitForDIDValueSet;
                    CurrentConnection.CharacteristicDID.WriteType = GattWriteType.NoResponse;
                    CurrentConnection.CharacteristicDID.SetValue(bytes);
                    CurrentConnection.Gatt.WriteCharacteristic(CurrentConnection.CharacteristicDID);

                    return await Communicating(5000);
                }
                return false;
            }
        }
        #endregion

        #region BTConnection
        /// <summary>
        /// Record for one classic Bluetooth socket connection. State starts at Connect, and
        /// LastActive is stamped when the object is created.
        /// </summary>
        public class BTCONNECTION
        {
            public BluetoothSocket Socket { get; set; } = null;
            public string BTID { get; set; } = DB.EncloseString(EnclosingType.NONE);
            public bool IsConnected { get; set; } = false;

            public STATE State = STATE.Connect;
            public DateTime LastActive { get; set; } = DateTime.Now;

            /// <summary>
            /// Outcome codes in which Success is 0 and every failure is negative, so a caller can
            /// test for a value below zero.
            /// </summary>
            public enum RESULT
            {
                BrokenPipe = -1,
                General = -2,
                Timeout = -3,
                Success = 0,
                Error = -4,
                FAILED = -5,
                UNREACHABLE = -6,
                NOTPAIRED = -7,
            }
            public enum STATE
            {
                Idle = 0,

                Connect,
                Connecting,

                Error,
                Done,
            }
        }
        #endregion

        #region AdvertisementParser
        /// <summary>
        /// Splits a raw BLE advertisement byte array into typed records.
        /// </summary>
        public class AdvertisementParser
        {
            public enum AdvertisementRecordType
            {
                Flags = 0x01,
                UuidsIncomple16Bit = 0x02,
                UuidsComplete16Bit = 0x03,
                UuidsIncomplete32Bit = 0x04,
                UuidCom32Bit = 0x05,
                UuidsIncomplete128Bit = 0x06,
                UuidsComplete128Bit = 0x07,
                ShortLocalName = 0x08,
                CompleteLocalName = 0x09,
                TxPowerLevel = 0x0A,
                Deviceclass = 0x0D,
                SimplePairingHash = 0x0E,
                SimplePairingRandomizer = 0x0F,
                DeviceId = 0x10,
                SecurityManager = 0x11,
                SlaveConnectionInterval = 0x12,
                SsUuids16Bit = 0x14,
                SsUuids128Bit = 0x15,
                ServiceData = 0x16,
                PublicTargetAddress = 0x17,
                RandomTargetAddress = 0x18,
                Appearance = 0x19,
                DeviceAddress = 0x1B,
                LeRole = 0x1C,
                PairingHash = 0x1D,
                PairingRandomizer = 0x1E,
                SsUuids32Bit = 0x1F,
                ServiceDataUuid32Bit = 0x20,
                ServiceData128Bit = 0x21,
                SecureConnectionsConfirmationValue = 0x22,
                SecureConnectionsRandomValue = 0x23,
                Information3DData = 0x3D,
                ManufacturerSpecificData = 0xFF,
                IsConnectable = 0xAA,
            }

            public class AdvertisementRecord
            {
                public AdvertisementRecordType Type { get; private set; }
                public byte[] Data { get; private set; }

                /// <summary>
                /// Hex text of Data built with BitConverter.ToString, with whatever DB.RT() returns
                /// replaced. Null Data gives an empty string.
                /// </summary>
                public string Hex
                {
                    get
                    {
                        return Data == null ? string.Empty : BitConverter.ToString(Data).Replace(DB.RT(), DB.EncloseString(EnclosingType.NONE));
                    }
                }

                public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
                {
                    Type = type;
                    Data = data;
                }

                public override string ToString()
                {
                    return $"Type: {Type}, Hex: {Hex}";
                }
            }
            //https://www.bluetooth.com/specifications/assigned-numbers/

            public List<AdvertisementRecord> ParseScanRecord(string address, byte[] scanRecord, bool isShow = false)
            {
                List<AdvertisementRecord> advertisementRecords = new List<AdvertisementRecord>();

                // A null scan record gives an empty list rather than null.
                if (scanRecord == null)
                {
                    return advertisementRecords;
                }

                int pointer = 0;
                // Each record is a length byte, a type byte, then length-1 data bytes. For
                // example, 02 01 06 yields length 2, type Flags and data {06}.
                while (pointer < scanRecord.Length)
                {
                    byte length = scanRecord[pointer++];
                    // A zero length marks padding after the last record, so parsing stops there.
                    if (length == 0x00)
                        break;

                    // The record (type byte and data) must fit in the remaining buffer.
                    if (length > scanRecord.Length - pointer)
                        break;

                    // A zero or unlisted type ends parsing completely, so every record after it is
                    // dropped, not skipped.
                    int type = scanRecord[pointer];
                    if (type == 0x00 || Enum.IsDefined(typeof(AdvertisementRecordType), type) == false)
                        break;

                    // The first byte is the length of the additional data excluding the length field.
                    var oAdvertisingData = new byte[length - 1];
                    // Copying starts one byte past pointer, which skips the type byte that the
                    // length includes.
                    Array.Copy(scanRecord, pointer + 1, oAdvertisingData, 0, length - 1);
                    switch ((AdvertisementRecordType)type)
                    {
                        case AdvertisementRecordType.UuidsIncomple16Bit:
                        case AdvertisementRecordType.UuidsComplete16Bit:
                        case AdvertisementRecordType.UuidCom32Bit:
                        case AdvertisementRecordType.UuidsIncomplete128Bit:
                        case AdvertisementRecordType.UuidsComplete128Bit:
                        case AdvertisementRecordType.SsUuids16Bit:
                        case AdvertisementRecordType.SsUuids128Bit:
                        case AdvertisementRecordType.SsUuids32Bit:
                        case AdvertisementRecordType.ServiceDataUuid32Bit:
                            // Advertisements carry UUIDs least significant byte first, so for
                            // these types the bytes are reversed to make Hex read most significant
                            // first. For example, 0F 18 becomes 18 0F. A field holding several
                            // UUIDs also has their order reversed.
                            Array.Reverse(oAdvertisingData);
                            break;
                        default:
                            break;
                    }

                    var record = new AdvertisementRecord((AdvertisementRecordType)type, oAdvertisingData);
                    advertisementRecords.Add(record);

                    // Pointer already sits past the length byte, so adding length skips the type
                    // and data and lands on the next length byte.
                    pointer += length;
                }

                return advertisementRecords;
            }
        }
        #endregion

        private partial class AndroidBLEScanCallback : ScanCallback
        {
            /// <summary>
            /// Handler supplied through the constructor and kept for scan results.
            /// </summary>
            EventHandler<NearbyLEPacket.ScanEventArgs> OnScanCallBackRedirect;

            /// <summary>
            /// Addresses gathered during scanning. SendAddressesToServer sends them and then
            /// empties the list.
            /// </summary>
            List<string> Addresses = new List<string>();

            AdvertisementParser Parser = new AdvertisementParser();
            public AndroidBLEScanCallback(EventHandler<NearbyLEPacket.ScanEventArgs> OnScanCallBack)
            {
                OnScanCallBackRedirect = OnScanCallBack;
            }
            /// <summary>
            /// Serializes the gathered addresses to JSON and sends them as an ADDRESSES_SHOW
            /// message, then clears the list so the next batch starts empty.
            /// </summary>
            public void SendAddressesToServer()
            {
                string json = WebService.Object2Json(Addresses, true);
                Messenger.SendMessage(MessageType.ADDRESSES_SHOW, DB.EncloseString(EnclosingType.NONE), DB.EncloseString(EnclosingType.NONE), json);
                Addresses.Clear();
            }
        }
    }
}
