/*
 * Handles Android Bluetooth LE scan results for the NearBy class and forwards calls from the
 * shared interface to the NBServer transports. Each scan result whose address is not yet in
 * Addresses goes through a chain of checks: the device name, then the advertised service UUIDs,
 * then the parsed raw advertisement, and finally an ID made from the MAC address. The first check
 * that succeeds raises a ScanEventArgs through OnScanCallBackRedirect and ends the chain. Barring
 * an exception, each new address gives exactly one event and is then added to Addresses. The
 * remaining methods forward to NBServer.LEPacket, BTStream, BtFile or BTSocket, and most of them
 * first check the matching has* flag.
 */
using Android.Bluetooth.LE;
using Android.Content;
using Android.Gms.Common;
using Android.Gms.Nearby;
using Android.Gms.Nearby.Connection;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xml;

namespace EvleNia.android
{
    public partial class NearBy : INearBy
    {
        private partial class AndroidBLEScanCallback : ScanCallback
        {
            public override void OnScanResult([Android.Runtime.GeneratedEnumAttribute] ScanCallbackType callbackType, ScanResult result)
            {
                try
                {
                    // This is a substring test against every stored entry, so an address already
                    // stored as a whole string counts as seen, and its later results are skipped.
                    if (Addresses.FirstOrDefault(x => x.Contains(result.Device.Address)) == null)
                    {
                        bool isConfirm = false;
                        var bluetoothDevice = result.Device;
                        var name = bluetoothDevice.Name;
                        var mac = bluetoothDevice.Address;

                        if (!string.IsNullOrEmpty(name))
                        {
                            // IDCheck raises its own event when it succeeds, and true then skips
                            // every later stage.
                            isConfirm = IDCheck(bluetoothDevice, name);
                        }

                        if (isConfirm == false && result.ScanRecord.ServiceUuids != null)
                        {
                            foreach (var uuid in result.ScanRecord.ServiceUuids)
                            {
                                string uuidstr = uuid.Uuid.ToString().ToUpper();
                                // The test depends on the name and not on the UUID, so every UUID
                                // is tried with the same name until ParseUserID gives an ID that
                                // ClientDB accepts.
                                if (Xing.IsEvleNia(name))
                                {
                                    var userid = Xing.ParseUserID(uuidstr, name);
                                    if (!ClientDB.IsValidUserID(userid))
                                    {
                                        // When the ID is rejected, the loop moves to the next
                                        // advertised UUID without raising anything.
                                        continue;
                                    }
                                    OnScanCallBackRedirect(this, new NearbyLEPacket.ScanEventArgs()
                                    {
                                        UserID = userid,
                                        Device = bluetoothDevice,
                                        IsEvleNia = true,
                                        IsConfirm = true
                                    });
                                    isConfirm = true;
                                    break;
                                }
                                else if (uuidstr == Xing.LESID)
                                {
                                    // parseid starts as the value from DataPool.dr.t(). It is
                                    // replaced by the Base64 decode only when the name is not
                                    // already a valid ID and passes the length check. name is
                                    // overwritten only when the decoded result is a valid ID.
                                    string parseid = DataPool.dr.t();
                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        if (!ClientDB.IsValidUserID(name) && Xing.IsValidNameLength(name))
                                            parseid = Xing.UserIDFromBase64(name);
                                        if (ClientDB.IsValidUserID(parseid))
                                            name = parseid;
                                    }

                                    OnScanCallBackRedirect(this, new NearbyLEPacket.ScanEventArgs()
                                    {
                                        UserID = ClientDB.IsValidUserID(name) ? name : DataPool.dr.BR(),
                                        Device = bluetoothDevice,
                                        IsEvleNia = true,
                                        IsConfirm = true
                                    });
                                    isConfirm = true;
                                    break;
                                }
                            }
                        }

                        if (!isConfirm) {
                            // Parsing the raw advertisement bytes is the fallback used when
                            // neither the name nor the service UUID list confirmed the device.
                            var records = Parser.ParseScanRecord(mac, result.ScanRecord.GetBytes(), false);
                            // uuid16record and manufacturerrecord are computed here but only
                            // uuid128record and the local-name record affect what is reported below.
                            var uuid128record = records.FirstOrDefault(x => x.Type == AdvertisementParser.AdvertisementRecordType.UuidsComplete128Bit && x.Hex == DataPool.dr.bE());
                            var uuid16record = records.FirstOrDefault(x => x.Type == AdvertisementParser.AdvertisementRecordType.UuidsComplete16Bit && x.Hex == DataPool.dr.be());
                            var manufacturerrecord = records.FirstOrDefault(x => x.Type == AdvertisementParser.AdvertisementRecordType.ManufacturerSpecificData && x.Hex.Contains(DataPool.dr.bF()));
                            var localnamerecord = records.FirstOrDefault(x => x.Type == AdvertisementParser.AdvertisementRecordType.CompleteLocalName);

                            if (localnamerecord != null)
                            {
                                // Encoding.ASCII turns any byte above 0x7F into '?' before the
                                // text is passed to IDCheck.
                                var parsestring = Encoding.ASCII.GetString(localnamerecord.Data);
                                isConfirm = IDCheck(bluetoothDevice, parsestring);
                            }

                            if (isConfirm == false && uuid128record != null)
                            {
                                // name here is still the device's own name, because the LESID
                                // branch, which could have replaced it, always confirms and so
                                // never reaches this point.
                                OnScanCallBackRedirect(this, new NearbyLEPacket.ScanEventArgs()
                                {
                                    UserID = ClientDB.IsValidUserID(name) ? name : DataPool.dr.BR(),
                                    Device = bluetoothDevice,
                                    IsEvleNia = true,
                                    IsConfirm = true
                                });
                                isConfirm = true;
                            }

                            if (isConfirm == false)
                            {
                                // This last stage always raises an event, so any result that gets
                                // this far is recorded.
                                var bluetoothName = bluetoothDevice.Name;

                                if (string.IsNullOrEmpty(bluetoothName))
                                {
                                    var profileName = DataPool.dr.t();
                                    var profileType = records.FirstOrDefault(x => x.Type == AdvertisementParser.AdvertisementRecordType.ManufacturerSpecificData);
                                    // At least three bytes of data are required, so a record of
                                    // only two bytes keeps the DataPool.dr.t() value.
                                    if (profileType != null && profileType.Data.Length > 2)
                                    {
                                        // The first two bytes are read in the device's byte order,
                                        // so on a little-endian device the bytes 0x34,0x12 give
                                        // 0x1234 for the lookup.
                                        profileName = BluetoothProfile.GetFullName(BitConverter.ToUInt16(profileType.Data, 0));
                                    }

                                    if (!string.IsNullOrEmpty(profileName))
                                    {
                                        // When a profile name was found, DataPool.dr.BY() is
                                        // appended to it. When none was found, DataPool.dr.By() is
                                        // used alone.
                                        bluetoothName = profileName + DataPool.dr.BY();
                                    }
                                    else
                                    {
                                        bluetoothName = DataPool.dr.By();
                                    }
                                }

                                // The reported ID comes only from the MAC address and
                                // CLIENT_TYPE.MOBILEI, so the same device address always maps to
                                // the same temporary ID.
                                var tempID = Xing.MACIDToUserID(bluetoothDevice.Address, CLIENT_TYPE.MOBILEI);
                                var e = new NearbyLEPacket.ScanEventArgs()
                                {
                                    UserID = tempID,
                                    UserName = bluetoothName,
                                    Device = bluetoothDevice,
                                    IsEvleNia = true,
                                    IsConfirm = true
                                };
                                OnScanCallBackRedirect(this, e);
                                isConfirm = true;
                            }
                        }

                        if (isConfirm)
                        {
                            // Exceptions are caught below and discarded. If one is thrown after an
                            // event is raised but before this line, the address is not stored and
                            // the device is handled again on its next result.
                            Addresses.Add(result.Device.Address);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Returns true exactly when it raised an event. It first tries a full user ID derived
            /// from the text and the MAC. If that fails, it tries a short ID; in that case the
            /// event carries the ShortID and uses DataPool.dr.BR() as the UserID.
            /// </summary>
            private bool IDCheck(Android.Bluetooth.BluetoothDevice device, string parsestring)
            {
                bool isConfirm = false;
                var mac = device.Address;
                string userid = Xing.GetUserIDFromName(parsestring, mac);
                if (ClientDB.IsValidUserID(userid))
                {
                    OnScanCallBackRedirect(this, new NearbyLEPacket.ScanEventArgs()
                    {
                        UserID = userid,
                        Device = device,
                        IsEvleNia = true,
                        IsConfirm = true
                    });
                    isConfirm = true;
                }
                else
                {
                    var shortID = Xing.TryParseShortID(parsestring);
                    if (!string.IsNullOrEmpty(shortID))
                    {
                        OnScanCallBackRedirect(this, new NearbyLEPacket.ScanEventArgs()
                        {
                            UserID = DataPool.dr.BR(),
                            ShortID = shortID,
                            Device = device,
                            IsEvleNia = true,
                            IsConfirm = true
                        });
                        isConfirm = true;
                    }
                }
                return isConfirm;
            }


            /// <summary>
            /// Scan failures produce no action here, so the caller gets no error signal from this
            /// callback.
            /// </summary>
            public override void OnScanFailed([Android.Runtime.GeneratedEnumAttribute] ScanFailure errorCode)
            {
            }
        }

        public async Task<bool> ReEnableWriteDID()
        {
            // Task.Delay(0) returns an already completed task, so the method finishes at once with
            // true and does nothing else.
            await Task.Delay(0);
            return true;
        }

        public async Task<bool> WriteDID(byte[] bytes)
        {
            // Passed straight to the LE packet transport, with no hasLEPacket check as the write
            // methods below have.
            return await NBServer.LEPacket.WriteDID(bytes);
        }

        // A running LE scan starts anew, and its new callback reports the peers again.
        public async Task ReScanAsync()
        {
            await Task.Delay(0);
            // When no scan is running, nothing starts; the method then only completes.
            if (IsLEScanning)
            {
                StopLEScanning();
                StartLEScanning();
            }
        }

        public async Task<bool> WriteNBSocketAsync(string userid, string address, PT packetType, byte[] json)
        {
            // Forwarded without any capability flag check.
            return await NBServer.WriteNBSocketAsync(userid, address, packetType, json);
        }

        public async Task<bool> WriteBTFileAsync(string address, PT packetType, byte[] json)
        {
            return await NBServer.BTSocket.WriteBTSocketAsync(address, packetType, json);
        }

        public async Task<bool> ConnectBTStreamAsync(string address)
        {
            // When hasBTStream is false, the method returns false without trying to connect.
            if (hasBTStream)
            {
                var result = await NBServer.BTStream.Connect(address);
                // Only a BrokenPipe result is retried, and only once; any other failure is
                // returned at once.
                if (result == BTCONNECTION.RESULT.BrokenPipe)
                    result = await NBServer.BTStream.Connect(address);
                return result == BTCONNECTION.RESULT.Success;
            }
            return false;
        }

        public async Task WriteBTStreamAsync(string address, byte[] bytes)
        {
            if (hasBTStream)
            {
                // Nothing is reported back: the task completes the same way whether or not the
                // stream is available or the write worked.
                await NBServer.BTStream.WriteStream(address, bytes);
            }
        }

        public async Task<bool> ConnectBTFileAsync(string address)
        {
            if (hasBtFile)
            {
                var result = await NBServer.BtFile.Connect(address);
                // Unlike the stream case, any non-success result gets one retry. For example, a
                // first attempt that fails and a second that succeeds returns true, while two
                // failures return false.
                if (result != BTCONNECTION.RESULT.Success)
                    result = await NBServer.BtFile.Connect(address);
                return result == BTCONNECTION.RESULT.Success;
            }
            return false;
        }

        public async Task<bool> WriteBTFileAsync(byte[] bytes, int timeout = 20)
        {
            if (hasBtFile)
            {
                // timeout is passed through unchanged, and its default is 20.
                return await NBServer.BtFile.WriteAsync(bytes, timeout);
            }
            return false;
        }

        public async Task<bool> WriteLEPacketAsync(string address, PT packetType, byte[] json)
        {
            if (hasLEPacket)
            {
                // Both overloads return false without sending when hasLEPacket is false. This one
                // sends a packet type with its payload.
                return await NBServer.LEPacket.WriteSocketAsync(address, packetType, json);
            }
            return false;
        }

        public async Task<bool> WriteLEPacketAsync(string address, byte[] bytes)
        {
            if (hasLEPacket)
            {
                // This overload sends the bytes as given, with no packet type.
                return await NBServer.LEPacket.WriteSocketAsync(address, bytes);
            }
            return false;
        }
    }
}
