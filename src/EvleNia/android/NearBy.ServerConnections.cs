/*
 * Keeps per-endpoint connection records for the server side of a nearby link and drives its
 * advertising, listening and chunked writes. The shared Connections list is keyed by NBID, with
 * UserID as a second key, and is changed under cnxLock by most of the methods here.
 * UpdateConnection adds or refreshes records and raises a USER_IS_CONNECTED event;
 * RemoveConnection, ConnectionDispose and ClearConnection disconnect endpoints through
 * apiConnection. Write holds the semaphore, connects, then sends the packet in chunks, while
 * requestConnection polls CurrentConnection.State every 25 ms until it ends in Done or Error or
 * the timeout runs out.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Android.Bluetooth;
using static Xamarin.Forms.Xml.ClientDB;

namespace EvleNia.android
{
    public partial class NearBy : INearBy
    {

        public partial class Server : Java.Lang.Object, IDisposable
        {
            /// <summary>
            /// Per-endpoint record: progress flags set as a link comes up, the State/Next pair that
            /// requestConnection steps through, the time of last activity and a count of failed
            /// connection requests.
            /// </summary>
            private class Connection
            {
                public bool IsConnected { get; set; } = false;
                public bool IsMTUReply { get; set; } = false;
                public bool IsServiceDiscovered { get; set; } = false;
                public bool IsCharacteristicDiscovered { get; set; } = false;
                public bool IsValueRead { get; set; } = false;
                public bool IsValueSet { get; set; } = false;
                public string UserID { get; set; } = bf.dr.t();
                public string NBID { get; set; } = bf.dr.t();
                /// <summary>
                /// The step requestConnection is on; Next is where the Connecting step goes once
                /// IsConnected turns true, and it defaults to Done so a plain connect ends the loop
                /// with success.
                /// </summary>
                public ConnectionState State;
                public ConnectionState Next = ConnectionState.Done;
                public int MTU = 23;
                public DateTime LastActive { get; set; } = DateTime.Now;
                /// <summary>
                /// Incremented on each failed RequestConnectionAsync and reset to zero once the
                /// link reports connected.
                /// </summary>
                public int FailValidationCount = 0;
            }

            /// <summary>
            /// Looks up by NBID. With no match it creates a record, first dropping one unconnected
            /// record with the same valid userid, so a user seen again under a new NBID leaves no
            /// stale entry; only the first such record is removed. With a match it takes the userid
            /// only if valid and different, and refreshes LastActive. Exceptions are swallowed.
            /// </summary>
            public void UpdateConnection(string userid, string nbid, bool skipRedirect = false)
            {
                lock (cnxLock)
                {
                    try
                    {
                        var con = Connections.FirstOrDefault(c => c.NBID == nbid);
                        if (con == null)
                        {
                            if (IsValidUserID(userid))
                            {
                                //clear out any other entries that have this userid and have not been validated.
                                Connection rcon = Connections.FirstOrDefault(c => c.UserID == userid && !c.IsConnected);
                                if (rcon != null)
                                    Connections.Remove(rcon);
                            }
                            // The new record keeps userid even when it failed IsValidUserID, so an
                            // invalid id can later be replaced by the update branch.
                            con = new Connection { UserID = userid, NBID = nbid };
                            Connections.Add(con);
                        }
                        else
                        {
                            if (IsValidUserID(userid) && con.UserID != userid)
                            {
                                con.UserID = userid;
                            }
                            con.LastActive = DateTime.Now;
                        }
                        // The event is raised while cnxLock is held, so handlers run inside the
                        // lock; skipRedirect or an invalid userid suppresses it.
                        if (!skipRedirect && IsValidUserID(userid))
                        {
                            OnServerEventRedirect(this,
                                new ServerEventArgs()
                                {
                                    EventSource = ServerEventSource.USER_IS_CONNECTED,
                                    EventType = ServerEventTypes.USER_IS_CONNECTED_EVENT,
                                    UserID = userid,
                                    NBID = nbid,
                                    Value = true,  //this is safe for all types, by default, another means would be required from here out.
                                });
                        }
                    }
                    catch { }
                }
            }
            /// <summary>
            /// Sets IsConnected on the record for nbid and does nothing if none exists; LastActive
            /// is refreshed only when the link goes up.
            /// </summary>
            public void UpdateConnection(string nbid, bool state)
            {
                var con = Connections.FirstOrDefault(c => c.NBID == nbid);
                if (con != null)
                {
                    con.IsConnected = state;
                    if (state)
                    {
                        con.LastActive = DateTime.Now;
                    }
                }
            }
            /// <summary>
            /// Disconnects the endpoint only if the record is marked connected, then drops the
            /// record; an unknown nbid is a no-op.
            /// </summary>
            public void RemoveConnection(string nbid)
            {
                lock (cnxLock)
                {
                    try
                    {
                        var con = Connections.FirstOrDefault(c => c.NBID == nbid);
                        if (con != null)
                        {
                            if (con.IsConnected)
                            {
                                apiConnection.DisconnectFromEndpoint(nbid);
                            }
                            // Inside the same try as the disconnect, so if DisconnectFromEndpoint
                            // throws the record stays in the list.
                            Connections.Remove(con);
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            /// <summary>
            /// Unlike RemoveConnection, this marks the record disconnected and always calls
            /// DisconnectFromEndpoint but keeps it in the list, so a later UpdateConnection with
            /// the same NBID reuses it.
            /// </summary>
            void ConnectionDispose(string nbid)
            {
                lock (cnxLock)
                {
                    try
                    {
                        var con = Connections.FirstOrDefault(c => c.NBID == nbid);
                        if (con != null)
                        {
                            con.IsConnected = false;
                            apiConnection.DisconnectFromEndpoint(nbid);
                        }
                    }
                    catch
                    {

                    }
                }
            }
            /// <summary>
            /// Disconnects every connected endpoint, then empties the list.
            /// </summary>
            public void ClearConnection()
            {
                lock (cnxLock)
                {
                    if (Connections.Count > 0)
                    {
                        // Walks backward with a try per entry, so one failing disconnect does not
                        // stop the rest from being disconnected.
                        for (int i = Connections.Count - 1; i >= 0; i--)
                        {
                            try
                            {
                                var con = Connections[i];
                                if (con.IsConnected)
                                {
                                    apiConnection.DisconnectFromEndpoint(con.NBID);
                                }                               
                            }
                            catch (Exception e)
                            {
                            }
                        }
                        Connections.Clear();
                    }
                }
            }

            /// <summary>
            /// IsAllStarted is set before the delays, so a second call during the 250 ms waits does
            /// nothing; Listen runs before UpdateAdvertising.
            /// </summary>
            private async Task StartListening()
            {
                try
                {
                    if (!IsAllStarted)
                    {
                        IsAllStarted = true;

                        await Task.Delay(250).ConfigureAwait(false);
                        Listen();
                        await Task.Delay(250).ConfigureAwait(false);
                        UpdateAdvertising(UserID);
                    }
                }
                catch (Exception e)
                {
                }
            }

            /// <summary>
            /// Runs only when a service is requested and advertising is not already on;
            /// IsAdvertising is set first so a second call while StartAdvertising is awaited does
            /// nothing.
            /// </summary>
            private async Task startAdvertising()
            {
                try
                {
                    if (!IsAdvertising && IsServiceRequested)
                    {
                        IsAdvertising = true;

                        if (_BluetoothAdapter != null && !_BluetoothAdapter.IsEnabled)
                        {
                            _BluetoothAdapter.Enable();
                        }

                        // On success the cancel sequence starts only if the adapter is on;
                        // otherwise the adapter is enabled again and the sequence is not started
                        // here.
                        if (await apiConnection.StartAdvertising(UserID, Xing.NBSID))
                        {
                            if (_BluetoothAdapter != null)
                            {
                                if (_BluetoothAdapter.IsEnabled)
                                {
                                    await startCancelSequence();
                                }
                                else
                                    _BluetoothAdapter.Enable();
                            }
                            OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.LISTENING_STATE_CHANGED, EventType = ServerEventTypes.ADVERT_STATE_CHANGED, Value = true });

                        }
                        else
                        {                            
                            // On failure the adapter is turned off, IsAdvertising is cleared so a
                            // later call can retry, and ADVERT_RESPONSE_FAILED is raised.
                            if (_BluetoothAdapter != null && _BluetoothAdapter.IsEnabled)
                            {
                                _BluetoothAdapter.Disable();
                            }
                            IsAdvertising = false;
                            OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.LISTENING_STATE_CHANGED, EventType = ServerEventTypes.ADVERT_RESPONSE_FAILED, Value = false });
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }
            /// <summary>
            /// Shuts down in order: discovery, then every connection, then LE advertising and the
            /// cancel sequence, then the API's advertising, the state event, and last the adapter.
            /// </summary>
            private async Task stopAdvertising()
            {
                try
                {
                    if (IsAdvertising)
                    {
                        IsAdvertising = false;

                        StopDiscovery();
                        ClearConnection();

                        StopLEAdvertising();

                        await stopCancelSequence();
 
                        apiConnection.StopAdvertising();                      
                        OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.LISTENING_STATE_CHANGED, EventType = ServerEventTypes.ADVERT_STATE_CHANGED, Value = false });


                        if (_BluetoothAdapter != null && _BluetoothAdapter.IsEnabled)
                        {
                            _BluetoothAdapter.Disable();
                        }

                    }
                }
                catch(Exception e)
                {

                }
            }

            /// <summary>
            /// Sends a packet to address and returns true only if connecting worked and every chunk
            /// was written; an empty address returns false before the semaphore is taken, so no
            /// release is owed.
            /// </summary>
            async private Task<bool> Write(PT packetType, string userid, byte[] json, string address)
            {
                bool result = false;

                if (string.IsNullOrEmpty(address))  //we might differentiate address here
                    return false;

                try
                {
                    // The semaphore allows one Write at a time; if waiting throws, false is
                    // returned without entering the try that releases it.
                    await semaphore.WaitAsync();
                }
                catch
                {
                    return false;
                }

                var PacketOut = new PACKET() { Address = address, Type = packetType, Content = json };
                try
                {
                    // Length is the content size, or 0 for a null body.
                    PacketOut.Length = json != null ? json.Length : 0;
                    if (await Connect(userid, address))
                    {
                        var bytes = PacketOut.Data;
                        var dataLength = bytes.Length;
                        var chunkOffset = 0;

                        // Example: 65000 bytes of packet data go out as 30000, 30000 and 5000,
                        // with chunkOffset moving 0, 30000, 60000.
                        while (dataLength > 0)
                        {
                            var nextLength = dataLength > 30000 ? 30000 : dataLength;  //nearby is 32758 max, but android will crash on odd sized chunks

                            var packet = PacketOut.Chunk(bytes, chunkOffset, nextLength);


                            // The first failed chunk ends the loop and result stays false; after a
                            // full run it holds the last chunk's result.
                            if ((result = await Write(packet)) == false)
                            {
                                break;
                            }

                            dataLength -= nextLength;
                            chunkOffset += nextLength;

                        }

                        bytes = null;
                    }
                }
                catch (Exception e)
                {
                }
                finally
                {
                    PacketOut = null;
                    // Released in finally, so the semaphore is freed even when Connect or a chunk
                    // write throws.
                    semaphore.Release();
                }


                PacketOut = null;

                return result;
            }

            /// <summary>
            /// Polls CurrentConnection.State until Done (true) or Error (false). The timeout is in
            /// milliseconds but counted as 25 per pass, not measured time, so an awaited request
            /// adds no count.
            /// </summary>
            async Task<bool> requestConnection(double timeout)
            {
                bool result = false;

                try
                {
                    var doConnect = true;
                    var elapsed = 0;

                    while (doConnect)
                    {
                        // State is re-read on every pass because other code moves the record
                        // forward by setting IsConnected, IsValueRead or IsValueSet.
                        ConnectionState s = CurrentConnection.State;


                        switch (s)
                        {
                            case ConnectionState.Connect:

                                if (await apiConnection.RequestConnectionAsync(CurrentConnection.UserID, CurrentConnection.NBID))
                                {
                                    // elapsed is reset when the request is accepted and again when
                                    // the link comes up, so each wait gets the full timeout.
                                    // Example: timeout 100 while Connecting stays unconnected
                                    // gives passes counting 25, 50, 75 with delays, then 100 stops
                                    // the loop with false.
                                    elapsed = 0;
                                    CurrentConnection.State = ConnectionState.Connecting;
                                }
                                else
                                {
                                    // A refused request counts as a failure and ends the loop at
                                    // once with false.
                                    CurrentConnection.FailValidationCount++;
                                    CurrentConnection.State = ConnectionState.Error;
                                }
                                break;

                            case ConnectionState.Connecting:

                                if (CurrentConnection.IsConnected)
                                {
                                    elapsed = 0;
                                    CurrentConnection.FailValidationCount = 0;
                                    CurrentConnection.State = CurrentConnection.Next;
                                }
                                break;

                            case ConnectionState.WaitForValueRead:

                                if (CurrentConnection.IsValueRead)
                                {
                                    CurrentConnection.State = ConnectionState.Done;
                                }
                                break;
                            case ConnectionState.WaitForValueSet:

                                if (CurrentConnection.IsValueSet)
                                {
                                    CurrentConnection.State = ConnectionState.Done;
                                }

                                break;

                            // Any other state is left unchanged and just waits until it reaches
                            // Done or Error or the timeout ends.
                            default:
                                break;
                        }


                        if (CurrentConnection.State == ConnectionState.Done || CurrentConnection.State == ConnectionState.Error)
                        {
                            result = CurrentConnection.State == ConnectionState.Done;
                            doConnect = false;
                        }
                        else
                        {
                            elapsed += 25;
                            if (elapsed >= timeout)
                            {
                                doConnect = false;
                            }
                            else
                            {
                                await Task.Delay(25);
                            }
                        }

                    }
                }
                catch (Exception)
                {
                }

                return result;
            }

            /// <summary>
            /// Counterpart of StartListening: IsAllStarted is cleared first so repeated calls do
            /// nothing, then listening stops, advertising is updated and the adapter is turned off.
            /// </summary>
            public async System.Threading.Tasks.Task Suspend()
            {
                try
                {
                    if (IsAllStarted)
                    {
                        IsAllStarted = false;
                     

                        await Task.Delay(250).ConfigureAwait(false);
                        StopListening();
                        await Task.Delay(250).ConfigureAwait(false);
                        UpdateAdvertising(UserID);

                        if (_BluetoothAdapter != null && _BluetoothAdapter.IsEnabled)
                        {
                            _BluetoothAdapter.Disable();
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }
        }
    }
}
