/*
 * Opens an outgoing insecure RFCOMM connection to a Bluetooth address and reports the outcome as a
 * BTCONNECTION.RESULT. Connect runs a small state machine. A socket already tracked and connected
 * for the address is returned at once. Otherwise a new socket is created for BTDID, added to the
 * outgoing list and connected, then polled every 5 ms until it reports connected or the polling
 * counter reaches the timeout. A thrown exception untracks the socket for the address and is
 * mapped to BrokenPipe or General by its message.
 */
using System;
using System.Threading.Tasks;

using Android.Bluetooth;
using Android.Media;
using Java.Util;

using EvleNia;
using System.Threading;

namespace EvleNia.android
{
    public partial class NearBy
    {
        public partial class BtFileServer : Java.Lang.Object
        {
            /// <summary>
            /// The timeout is compared with a counter that grows by 5 on each pass, so it acts as
            /// milliseconds of polling; time spent awaiting ConnectAsync is not counted. For
            /// example, with timeout 12 the counter is 5 after the connect step and 10 after the
            /// first poll, and if the second poll still finds the socket unconnected it reaches 15
            /// and Timeout is returned.
            /// </summary>
            public async Task<BTCONNECTION.RESULT> Connect(string address, double timeout)
            {
                BTCONNECTION.RESULT result = BTCONNECTION.RESULT.General;
                BTCONNECTION.STATE state = BTCONNECTION.STATE.Connect;

                try
                {
                    // Counts elapsed polling in steps of 5 and is reset just before a new connect
                    // is started.
                    int timer = 0;

                    while (true)
                    {
                        switch(state)
                        {
                            case BTCONNECTION.STATE.Connect:
                                
                                CurrentSocket = GetOutgoingSocket(address);
                                if (CurrentSocket != null && CurrentSocket.IsConnected)
                                {
                                    return BTCONNECTION.RESULT.Success;
                                }
                                else
                                {
                                    // Error is preset so that when the device lookup gives null,
                                    // the check after the switch ends the loop with General.
                                    state = BTCONNECTION.STATE.Error;

                                    var device = Adapter.GetRemoteDevice(address);
                                    if (device != null)
                                    {
                                        CurrentSocket = device.CreateInsecureRfcommSocketToServiceRecord(BTDID);
                                        // The new socket is tracked before connecting, so the
                                        // address-based removal in the catch block can find it if
                                        // ConnectAsync throws.
                                        AddOutgoingSocket(CurrentSocket);

                                        if (CurrentSocket != null)
                                        {
                                            if (CurrentSocket.IsConnected == false)
                                            {
                                                timer = 0;
                                                // A connect failure throws into the catch block
                                                // rather than returning, so reaching the next line
                                                // means the attempt completed without error.
                                                await CurrentSocket.ConnectAsync();
                                                state = BTCONNECTION.STATE.Connecting;
                                            }
                                            else
                                                state = BTCONNECTION.STATE.Done;
                                        }
                                    }
                                }
                                
                                break;
                            case BTCONNECTION.STATE.Connecting:
                                // Stays in Connecting while the socket is not yet connected, so
                                // only the counter can end the loop then.
                                if (CurrentSocket.IsConnected)
                                    state = BTCONNECTION.STATE.Done;
                                break;
                        }

                        if (state == BTCONNECTION.STATE.Done || state == BTCONNECTION.STATE.Error)
                        {
                            // Only Done maps to Success; Error, reached when the device or socket
                            // is null, gives General.
                            result = state == BTCONNECTION.STATE.Done ? BTCONNECTION.RESULT.Success : BTCONNECTION.RESULT.General;
                            break;
                        }

                        // Only states still in progress get here; each pass adds 5 before the 5 ms
                        // delay.
                        timer += 5;

                        if (timer >= timeout)
                        {
                            result = BTCONNECTION.RESULT.Timeout;
                            break;
                        }

                        await Task.Delay(5);
                    }
                }
                catch (Exception ex)
                {
                    // The socket that failed to connect is dropped. Messages are lowercased before
                    // matching, and both pool strings map to BrokenPipe.
                    RemoveOutgoingSocket(address);
                    if (ex.Message.ToLower().IndexOf(Strings.StringPool.GetString160()) >= 0) 
                        result = BTCONNECTION.RESULT.BrokenPipe;
                    else if (ex.Message.ToLower().IndexOf(Strings.StringPool.GetString161()) >= 0)
                        result = BTCONNECTION.RESULT.BrokenPipe;
                    else
                        result = BTCONNECTION.RESULT.General;
                }

                return result;
            }
        }
    }
}
