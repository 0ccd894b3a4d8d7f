/*
 * Gives NearbyLEPacket a socket-like API keyed by address over a Bluetooth LE GATT link: connect,
 * write raw or packetized data, read, fetch bytes and disconnect. Each public method rejects a
 * null or empty address, then holds the shared semaphore for its whole body so only one of them
 * works on the link at a time, and turns any exception into a false or null result. All of them
 * except disconnect first call GetMTU(address), go on only when it gives a value above zero, and
 * then delegate to WriteCID, ReadCID or GetCIDByte. Communicating is a polling state machine that
 * moves CurrentConnection from Connect through service and characteristic discovery and an MTU
 * request to Done or Error, checking every 50 ms.
 */
using System;

using System.Linq;

using System.Runtime.CompilerServices;

using Android.Bluetooth;

using Android.Content;


using System.Threading.Tasks;

using Android.OS;

namespace EvleNia.android
{
    public partial class NearBy : INearBy
    {

        #region -Nearby LE packet class-

        public partial class NearbyLEPacket : BluetoothGattCallback
        {

            /// <summary>
            /// Reports whether GetMTU gives a usable value for the address and sends nothing. An
            /// empty address returns false at once, without waiting on the semaphore.
            /// </summary>
            public async Task<bool> ConnectSocketAsync(string address)
            {
                bool result = false;

                if (!string.IsNullOrEmpty(address))
                {
                    // This semaphore is shared by every socket method here. The finally below
                    // releases it even when GetMTU throws, so a failure cannot leave later calls
                    // waiting forever.
                    await this.semaphore.WaitAsync();
                    try
                    {
                        // GetMTU(address) returns the MTU. Any value above zero is taken to mean the
                        // link is ready.
                        if (await this.GetMTU(address) > 0)
                        {
                            result = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        this.semaphore.Release();
                    }
                }

                return result;
            }

            /// <summary>
            /// Sends the caller's bytes in a single WriteCID call, with no PACKET framing and no
            /// splitting by MTU, unlike the overload below. Returns WriteCID's result, or false if
            /// the address is empty, GetMTU gives zero or less, or anything throws.
            /// </summary>
            public async Task<bool> WriteSocketAsync(string address, byte[] bytes)
            {
                bool result = false;

                if (!string.IsNullOrEmpty(address))
                {
                    await this.semaphore.WaitAsync();
                    try
                    {
                        if (await this.GetMTU(address) > 0)
                        {
                            result = await this.WriteCID(bytes);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        this.semaphore.Release();
                    }
                }

                return result;
            }

            /// <summary>
            /// Wraps the JSON payload in a PACKET with the address, type and payload length, then
            /// sends packet.Data in pieces sized from the MTU. A null json gives Length 0.
            /// </summary>
            public async Task<bool> WriteSocketAsync(string address, PT packetType, byte[] json)
            {
                bool result = false;

                if (!string.IsNullOrEmpty(address))
                {
                    await this.semaphore.WaitAsync();
                    try
                    {
                        PACKET packet = new PACKET
                        {
                            Address = address,
                            Type = packetType,
                            Content = json,
                            Length = json != null ? json.Length : 0,
                        };

                        // The MTU is read after the packet is built. If it is zero or less,
                        // nothing is sent and false is returned.
                        int mtu = await this.GetMTU(address);
                        if (mtu > 0)
                        {
                            byte[] buffer = packet.Data;
                            int remaining = buffer.Length;
                            int offset = 0;
                            // Each write carries at most mtu - 22 bytes. For example, with an MTU
                            // of 185 the chunk size is 163, so a 400-byte buffer goes out as 163,
                            // 163 and 74 bytes in three writes.
                            int chunkSize = mtu - 22;

                            while (remaining > 0)
                            {
                                // The 50 ms pause runs before every chunk, the first included, so
                                // a three-chunk packet spends at least 150 ms in delays alone.
                                await Task.Delay(50);
                                int length = (remaining > chunkSize) ? chunkSize : remaining;
                                // packet.Chunk gets the whole buffer plus the offset and length
                                // and returns the bytes for this write. The offset then advances
                                // by the same length each round.
                                byte[] chunk = packet.Chunk(buffer, offset, length);

                                // result holds only the outcome of the last chunk written. The
                                // first failed chunk stops the loop and the method returns false,
                                // even though earlier chunks were already sent. If the packet data
                                // is empty the loop never runs and result stays false.
                                if (!(result = await this.WriteCID(chunk)))
                                {
                                    break;
                                }
                                remaining -= length;
                                offset += length;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        this.semaphore.Release();
                    }

                }

                return result;
            }

            public async Task<bool> DisconnectSocketAsync(string address)
            {
                bool result = false;

                if (!string.IsNullOrEmpty(address))
                {
                    // Still takes the semaphore, so a close waits for any read or write that
                    // currently holds it.
                    await this.semaphore.WaitAsync();
                    try
                    {
                        // Only hands the address to CloseConnection; no connection is attempted here.
                        // The method reports true unless CloseConnection throws.
                        this.CloseConnection(address);
                        result = true;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        this.semaphore.Release();
                    }
                }

                return result;
            }

            /// <summary>
            /// Runs the state machine for CurrentConnection until it reaches Done (true) or Error
            /// (false), the instance is disposed (false), or one stage stalls for timeout
            /// milliseconds (false). Apart from the few flags set below, the flags it waits on are
            /// not changed in this method, so each pass reads them, may advance State, and then
            /// sleeps 50 ms.
            /// </summary>
            private async Task<bool> Communicating(double timeout)
            {
                bool result = false;
                try
                {
                    int elapsed = 0;
                    // mtuDeadline matters only in WaitForMtuReply. It is moved to 5 s ahead at the
                    // moment the MTU request is sent.
                    DateTime mtuDeadline = DateTime.Now;
                    while (!this.disposed)
                    {
                        NearbyLEPacket.STATE state = this.CurrentConnection.State;

                        switch (state)
                        {
                            case NearbyLEPacket.STATE.Connect:
                                // A missing Device means a fresh attempt: the connection is reset
                                // and the device is looked up again from LEID.
                                if (this.CurrentConnection.Device == null)

                                {
                                    this.ResetConnection(this.CurrentConnection);
                                    this.CurrentConnection.Device = this._BluetoothAdapter.GetRemoteDevice(this.CurrentConnection.LEID);
                                }
                                if (this.CurrentConnection.Device != null)
                                {
                                    // A device reported as Classic ends the run in Error. Any
                                    // other type, Unknown included, goes on to GATT.
                                    if (this.CurrentConnection.Device.Type != BluetoothDeviceType.Classic)
                                    {
                                        elapsed = 0;
                                        if (this.CurrentConnection.Gatt == null)
                                        {
                                            // autoConnect is false and the transport is forced to
                                            // LE. This instance is the callback, so the GATT
                                            // events Android raises for this link go to its
                                            // BluetoothGattCallback overrides. A null Gatt goes
                                            // straight to Error.
                                            this.CurrentConnection.Gatt = this.CurrentConnection.Device.ConnectGatt(this._BluetoothContext, false, this, BluetoothTransports.Le);
                                            this.CurrentConnection.State = ((this.CurrentConnection.Gatt != null) ? NearbyLEPacket.STATE.Connecting : NearbyLEPacket.STATE.Error);
                                        }
                                        else
                                        {
                                            // With an existing Gatt, a connection the system
                                            // already reports is reused. Otherwise Gatt.Connect()
                                            // is tried, and if both give false the run ends in
                                            // Error.
                                            this.CurrentConnection.IsConnected = this.IsDeviceConnected(this.CurrentConnection.Device);
                                            if (!this.CurrentConnection.IsConnected)
                                            {
                                                this.CurrentConnection.IsConnected = this.CurrentConnection.Gatt.Connect();
                                            }
                                            this.CurrentConnection.State = (this.CurrentConnection.IsConnected ? NearbyLEPacket.STATE.Connecting : NearbyLEPacket.STATE.Error);
                                        }
                                    }
                                    else
                                    {
                                        this.CurrentConnection.State = NearbyLEPacket.STATE.Error;
                                    }
                                }
                                else
                                {
                                    this.CurrentConnection.State = NearbyLEPacket.STATE.Error;
                                }
                                break;
                            case NearbyLEPacket.STATE.Connecting:
                                // When Connect has just created the Gatt, this method does not set
                                // IsConnected, so the state keeps polling with elapsed growing,
                                // and a connection that never reports in ends by timeout.
                                if (this.CurrentConnection.IsConnected)
                                {
                                    elapsed = 0;
                                    this.CurrentConnection.IsServiceDiscovered = false;
                                    // State moves on before the lookup. A cached service makes the
                                    // next pass go ahead at once, while DiscoverServices leaves
                                    // WaitForServiceDiscovered polling until IsServiceDiscovered
                                    // is set.
                                    this.CurrentConnection.State = NearbyLEPacket.STATE.WaitForServiceDiscovered;
                                    BluetoothGattService service = this.CurrentConnection.Gatt.GetService(this.SID);
                                    if (service != null)
                                    {
                                        this.CurrentConnection.Service = service;
                                        this.CurrentConnection.IsServiceDiscovered = true;
                                    }
                                    else
                                    {
                                        this.CurrentConnection.Gatt.DiscoverServices();
                                    }
                                }
                                break;
                            case NearbyLEPacket.STATE.WaitForServiceDiscovered:
                                if (this.CurrentConnection.IsServiceDiscovered)
                                {
                                    this.DiscoverCharacteristics();
                                    // DiscoverCharacteristics is expected to locate the characteristics. If
                                    // IsCharacteristicDiscovered is still false afterwards, the
                                    // run ends in Error rather than waiting.
                                    if (this.CurrentConnection.IsCharacteristicDiscovered)
                                    {
                                        // An MTU below 158, or no reply recorded yet, triggers a
                                        // request for 185. For example, an MTU of 23 leads to
                                        // WaitForMtuReply, while a recorded reply of 185 goes
                                        // straight to Done.
                                        if (!this.CurrentConnection.IsMTUReply || this.CurrentConnection.MTU < 158)
                                        {
                                            mtuDeadline = DateTime.Now.AddMilliseconds(5000.0);
                                            this.CurrentConnection.State = NearbyLEPacket.STATE.WaitForMtuReply;
                                            this.CurrentConnection.Gatt.RequestMtu(185);
                                        }
                                        else
                                        {
                                            this.CurrentConnection.State = NearbyLEPacket.STATE.Done;
                                        }
                                    }
                                    else
                                    {
                                        this.CurrentConnection.State = NearbyLEPacket.STATE.Error;
                                    }
                                }
                                break;
                            // Goes to the state held in Next, so the stage after discovery is
                            // whatever was stored there.
                            case NearbyLEPacket.STATE.WaitForCharacteristicDiscovered:
                                if (this.CurrentConnection.IsCharacteristicDiscovered)
                                {
                                    elapsed = 0;
                                    this.CurrentConnection.State = this.CurrentConnection.Next;
                                }
                                break;
                            case NearbyLEPacket.STATE.WaitForMtuReply:
                                // Done is reached on a reply or once the 5 s deadline passes
                                // without one, so a missing reply never causes Error. elapsed is
                                // not reset here, so a timeout under 5000 ms can end the wait
                                // first with false.
                                if (this.CurrentConnection.IsMTUReply || DateTime.Now > mtuDeadline)
                                {
                                    this.CurrentConnection.State = NearbyLEPacket.STATE.Done;
                                }
                                break;
                            case NearbyLEPacket.STATE.GetServiceAvailable:
                                // The flag checked afterwards decides the result: true returns to
                                // WaitForServiceDiscovered and false ends in Error.
                                this.ApplyDiscoveredService(this.CurrentConnection.Gatt);
                                this.CurrentConnection.State = (this.CurrentConnection.IsServiceDiscovered ? NearbyLEPacket.STATE.WaitForServiceDiscovered : NearbyLEPacket.STATE.Error);
                                break;
                            case NearbyLEPacket.STATE.GetValue:
                                // State changes before the read request, so the next pass waits
                                // for IsCIDValueRead instead of asking for the characteristic
                                // again.
                                this.CurrentConnection.State = NearbyLEPacket.STATE.WaitForCIDValueRead;
                                this.CurrentConnection.Gatt.ReadCharacteristic(this.CurrentConnection.CharacteristicCID);
                                break;
                            case NearbyLEPacket.STATE.WaitForCIDValueRead:
                                if (this.CurrentConnection.IsCIDValueRead)
                                {
                                    this.CurrentConnection.State = NearbyLEPacket.STATE.Done;
                                }
                                break;
                            // The CID and DID set states only wait for their flags; nothing in
                            // this method starts those writes.
                            case NearbyLEPacket.STATE.WaitForCIDValueSet:
                                if (this.CurrentConnection.IsCIDValueSet)
                                {
                                    this.CurrentConnection.State = NearbyLEPacket.STATE.Done;
                                }
                                break;
                            case NearbyLEPacket.STATE.WaitForDIDValueSet:
                                if (this.CurrentConnection.IsDIDValueSet)
                                {
                                    this.CurrentConnection.State = NearbyLEPacket.STATE.Done;
                                }
                                break;
                            // Idle does nothing and waits until timeout or disposal. An Error
                            // already set on entry is caught by the check below on the first pass.
                            case NearbyLEPacket.STATE.Idle:
                                break;
                            case NearbyLEPacket.STATE.Error:
                                break;
                        }

                        // Done and Error are checked after the switch, so a stage that sets either
                        // one ends the loop at once, without the 50 ms delay.
                        if (this.CurrentConnection.State == NearbyLEPacket.STATE.Done || this.CurrentConnection.State == NearbyLEPacket.STATE.Error)
                        {
                            result = (this.CurrentConnection.State == NearbyLEPacket.STATE.Done);
                            break;
                        }
                        // elapsed counts milliseconds in 50 ms steps and is compared against
                        // timeout, which is therefore in milliseconds. Stages that make progress
                        // reset it to 0, so timeout limits how long one stage may stall, not the
                        // total run.
                        elapsed += 50;
                        // For example, with timeout 3000 a stage that makes no progress gives up
                        // on the 60th pass, after about 3 s.
                        if (elapsed >= timeout)
                        {
                            result = false;
                            break;
                        }
                        await Task.Delay(50);
                    }
                }
                catch (Exception)
                {
                }


                // result stays false after any exception, because it is only set at the exit
                // points above.
                return result;
            }

            /// <summary>
            /// Returns ReadCID's success flag, not the data. GetSocketAsync below is the method
            /// that returns bytes.
            /// </summary>
            public async Task<bool> ReadSocketAsync(string address)
            {
                bool result = false;

                if (!string.IsNullOrEmpty(address))
                {
                    await this.semaphore.WaitAsync();
                    try
                    {
                        if (await this.GetMTU(address) > 0)
                        {
                            result = await this.ReadCID();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        this.semaphore.Release();
                    }
                }

                return result;
            }

            /// <summary>
            /// Returns the bytes from GetCIDByte. An empty address, a GetMTU value of zero or less,
            /// or an exception all give null, and the caller gets no detail on which case it was.
            /// </summary>
            public async Task<byte[]> GetSocketAsync(string address)
            {
                byte[] result = null;

                if (!string.IsNullOrEmpty(address))
                {
                    await this.semaphore.WaitAsync();
                    try
                    {
                        if (await this.GetMTU(address) > 0)
                        {
                            result = await this.GetCIDByte();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        this.semaphore.Release();
                    }
                }

                return result;
            }
        }

    }
            #endregion
}
