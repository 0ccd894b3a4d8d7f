/*
 * Keeps a locked list of nearby Bluetooth LE peers, filled by LE scans, and runs a GATT connect
 * sequence on one peer at a time to verify it. Each scan sighting goes through
 * BleScanCallback_OnScan into UpdateConnection, which classifies the peer and passes its id to the
 * host through OnServerEventRedirect. A caller picks an unverified peer with GetNotVerify, starts
 * it with StartVerify and polls IsVerified. Verify stores that peer in CurrentConnection, and the
 * GATT callback overrides write their results onto it. Each list access here runs under cnxLock,
 * and scan start and stop are posted to the main thread with IsScanning guarding both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Runtime;
using Java.Util;

namespace EvleNia.android
{
    public partial class NearBy
    {
        public partial class NearbyLEPacket :  BluetoothGattCallback
        {
            /// <summary>
            /// Set true just before StartScan and cleared by StopLeScan or a failed start, so
            /// repeated start requests are dropped while a scan is live or being started.
            /// </summary>
            public bool IsScanning { get; set; }

            /// <summary>
            /// Carries one scan sighting into UpdateConnection; Device must be non-null, because
            /// its Address becomes the entry's LEID.
            /// </summary>
            public class ScanEventArgs : EventArgs
            {
                public BluetoothDevice Device;
                public string UserID { get; set; } = BaseConverter.Empty;
                public string ShortID { get; set; } = BaseConverter.Empty;
                public string UserName { get; set; } = BaseConverter.Empty;
                public bool IsEvleNia { get; set; }
                public bool IsConfirm { get; set; }
            }

            /// <summary>
            /// Records the negotiated MTU on CurrentConnection and, through
            /// UpdateConnection(address, mtu), on the list entry with the same LEID; a failed
            /// exchange puts the link in the Error state instead.
            /// </summary>
            public override void OnMtuChanged(BluetoothGatt gatt, int mtu, [GeneratedEnum] GattStatus status)
            {
                string address = gatt.Device.Address;
                // All GATT callbacks first check that the address passes IsCurrentConnection before
                // touching CurrentConnection.
                if (IsCurrentConnection(address))
                    if (status == GattStatus.Success)
                    {
                        // The stored MTU is capped at 185, in the list entry too; GetNotVerify
                        // skips entries whose MTU is at least 185.
                        CurrentConnection.MTU = mtu > 185 ? 185 : mtu;
                        CurrentConnection.IsMTUReply = true;
                        UpdateConnection(address, CurrentConnection.MTU);
                        
                            if (IsShow)
                        {
                        }
                    }
                    else
                    {
                        CurrentConnection.IsMTUReply = false;
                        CurrentConnection.State = STATE.Error;
                    }
            }

            /// <summary>
            /// On success, looking up the service and its characteristics is left to
            /// ApplyDiscoveredService; on failure the discovery flag is cleared and the link is put
            /// in the Error state.
            /// </summary>
            public override void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status)
            {
                
                    string address = gatt.Device.Address;
                    if (IsCurrentConnection(address))
                    {
                        if (status == GattStatus.Success)
                        {
                            ApplyDiscoveredService(gatt);
                        }
                        else
                        {
                            CurrentConnection.IsServiceDiscovered = false;
                            CurrentConnection.State = STATE.Error;

                        }

                        if (IsShow)
                        {
                        }
                    }
                
            }


            /// <summary>
            /// Only the CID characteristic's value is stored, as text from offset 0 and as raw
            /// bytes, and IsCIDValueRead is set only when the text is non-null. A failed read of
            /// any characteristic clears IsCIDValueRead and sets Error.
            /// </summary>
            public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
            {
                
                    string address = gatt.Device.Address;
                    if (IsCurrentConnection(address))
                        if (status == GattStatus.Success)
                        {

                            if (characteristic.Uuid.Equals(CID))
                            {

                                CurrentConnection.CIDStringValue = characteristic.GetStringValue(0);
                                CurrentConnection.CIDByteValue = characteristic.GetValue();

                                if (CurrentConnection.CIDStringValue != null)
                                {
                                    if (IsShow)
                                    {
                                    }

                                    CurrentConnection.IsCIDValueRead = true;
                                }
                            }
                            else
                            if (characteristic.Uuid.Equals(DID))
                            {
                                // A successful DID read only sets IsMTUReply; DIDStringValue and
                                // DIDByteValue are not filled here.
                                CurrentConnection.IsMTUReply = true;
                            }

                        }
                        else
                        {
                            CurrentConnection.IsCIDValueRead = false;
                            CurrentConnection.State = STATE.Error;
                        }

                
            }

            /// <summary>
            /// A successful write sets the Set flag of whichever of CID or DID was written; writes
            /// to other characteristics change nothing, and a failed write sets Error and leaves
            /// the flags as they were.
            /// </summary>
            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
            {
                
                    string address = gatt.Device.Address;
                    if (IsCurrentConnection(address))
                        if (status == GattStatus.Success)
                        {
                            if (characteristic.Uuid.Equals(CID))
                            {
                                CurrentConnection.IsCIDValueSet = true;
                            }
                            else
                                if (characteristic.Uuid.Equals(DID))
                            {
                                CurrentConnection.IsDIDValueSet = true;
                            }
                        }
                        else
                        {
                            CurrentConnection.State = STATE.Error;
                        }
                
            }

            /// <summary>
            /// Changed-value notifications leave the connection state untouched.
            /// </summary>
            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            {
                
                    if (IsShow)
                    {
                    }
                
            }

            public override void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, [GeneratedEnum] GattStatus status)
            {
                
                    if (IsShow)
                    {
                    }
                
            }


            /// <summary>
            /// Each sighting becomes a full UpdateConnection call keyed by the device address, with
            /// updateHost set so that a valid UserID raises OnNearby_UserID.
            /// </summary>
            void BleScanCallback_OnScan(object s, NearbyLEPacket.ScanEventArgs e)
            {
                UpdateConnection(e.UserID, e.ShortID, e.UserName, e.Device.Address, e.Device, e.IsConfirm, e.IsEvleNia, true);
            }

            /// <summary>
            /// Builds BLeScannerSettings for the next StartScan; from API 22 up, isOpportunistic
            /// picks AlternateScanMode instead of LowLatency, and below API 22 it is ignored.
            /// </summary>
            void SetScanModeAndScanSettings(bool isOpportunistic)
            {
                // A new scan callback is created for every scan start, and its results go to
                // BleScanCallback_OnScan.
                BleScanCallback = new AndroidBLEScanCallback(BleScanCallback_OnScan);
                Android.OS.BuildVersionCodes SDKVers = Android.OS.Build.VERSION.SdkInt;
                try
                {
                    // Below API 22 only scan mode and match mode are set. From API 26 extended
                    // advertising is scanned too (SetLegacy(false)), on every PHY the device
                    // supports, so legacy adverts on the 1M PHY still arrive. In between, legacy
                    // advertising is kept.
                    if (SDKVers < Android.OS.BuildVersionCodes.LollipopMr1)
                        BLeScannerSettings = new ScanSettings.Builder()
                            .SetScanMode(Android.Bluetooth.LE.ScanMode.LowLatency)
                            .SetMatchMode(BluetoothScanMatchMode.Aggressive)
                            .Build();
                    else if (SDKVers >= Android.OS.BuildVersionCodes.O)
                        BLeScannerSettings = new ScanSettings.Builder()
                            .SetScanMode(isOpportunistic ? AlternateScanMode : Android.Bluetooth.LE.ScanMode.LowLatency)
                            .SetMatchMode(BluetoothScanMatchMode.Aggressive)
                            .SetCallbackType(ScanCallbackType.AllMatches)
                            .SetNumOfMatches((int)BluetoothScanMatchMode.Aggressive)
                            .SetLegacy(false)
                            .SetReportDelay(0)
                            .SetPhy((BluetoothPhy)ScanSettings.PhyLeAllSupported)
                            .Build();
                    else
                        BLeScannerSettings = new ScanSettings.Builder()
                            .SetScanMode(isOpportunistic ? AlternateScanMode : Android.Bluetooth.LE.ScanMode.LowLatency)
                            .SetMatchMode(BluetoothScanMatchMode.Aggressive)
                            .SetCallbackType(ScanCallbackType.AllMatches)
                            .SetNumOfMatches((int)BluetoothScanMatchMode.Aggressive)
                            .SetReportDelay(0)
                            .SetLegacy(true)
                            .Build();
                }
                catch
                {
                    // If any builder call throws, the scan still starts, with default settings.
                    BLeScannerSettings = new ScanSettings.Builder().Build();
                }




            }

            /// <summary>
            /// Both this guard and the one inside StartLeScan_ are needed: a second request posted
            /// before the first has run passes here, but the inner check rejects it once the first
            /// has set IsScanning.
            /// </summary>
            public void StartLeScan()
            {
                if (!IsScanning)
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(StartLeScan_);
            }
            public void StartLeOpportunisticScan()
            {
                if (!IsScanning)
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(StartLeOpportunisticScan_);
            }
            /// <summary>
            /// Each run flips IsOpportunistic, so successive scans alternate between modes:
            /// starting from false, the first scan uses AlternateScanMode and the next uses
            /// LowLatency.
            /// </summary>
            void StartLeScan_()
            {
                try
                {
                    // StopLeScan_ nulls the scanner, so it is fetched again from the adapter here
                    // on the next start.
                    if (_BluetoothLeScanner == null)
                        _BluetoothLeScanner = _BluetoothAdapter.BluetoothLeScanner;

                    if (_BluetoothLeScanner != null && !IsScanning)
                    {
                        IsScanning = true; //BluetoothLeScanner is null if BT adapter is disabled
                        // Entries without a Device are dropped before each scan, and the scan
                        // refills the list with the devices it sees.
                        RemoveBluetoothConnection();
                        IsOpportunistic = !IsOpportunistic;
                        SetScanModeAndScanSettings(IsOpportunistic);
                        _BluetoothLeScanner.StartScan(BleScanFilters, BLeScannerSettings, BleScanCallback);
                    }
                }
                catch
                {
                    // If StartScan throws, the flag is cleared so that a later start request can
                    // retry.
                    IsScanning = false;
                }
            }
            /// <summary>
            /// Works like StartLeScan_, but always uses opportunistic mode and does not flip
            /// IsOpportunistic, so the alternation of StartLeScan is left as it was.
            /// </summary>
            void StartLeOpportunisticScan_()
            {
                try
                {
                    if (_BluetoothLeScanner == null)
                        _BluetoothLeScanner = _BluetoothAdapter.BluetoothLeScanner;

                    if (_BluetoothLeScanner != null && !IsScanning)
                    {
                        IsScanning = true; //BluetoothLeScanner is null if BT adapter is disabled
                        RemoveBluetoothConnection();
                        SetScanModeAndScanSettings(true);
                        _BluetoothLeScanner.StartScan(BleScanFilters, BLeScannerSettings, BleScanCallback);
                    }
                }
                catch
                {
                    IsScanning = false;
                }
            }

            /// <summary>
            /// IsScanning is cleared here, before the posted stop runs, so a start requested right
            /// after is not blocked by the old flag.
            /// </summary>
            public void StopLeScan()
            {
                if (IsScanning && _BluetoothLeScanner !=null)
                {
                    IsScanning = false;
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(StopLeScan_);
                }
            }

            void StopLeScan_()
            {
                try
                {
                    if (_BluetoothLeScanner != null && BleScanCallback != null)
                    {    
                        try
                        {
                            // Results the stack still holds are delivered to the callback before
                            // the scan stops, so they still reach UpdateConnection.
                            _BluetoothLeScanner.FlushPendingScanResults(BleScanCallback);
                            _BluetoothLeScanner.StopScan(BleScanCallback);
                        }
                        catch (Exception ex)
                        {
                            // BT may have been turned off
                        }
                        // The callback, settings, filters and scanner are released and nulled; the
                        // next start builds a new callback and new settings and fetches the
                        // scanner again.
                        BleScanCallback.Dispose();
                        BLeScannerSettings = null;
                        BleScanCallback = null;
                        BleScanFilters = null;
                        _BluetoothLeScanner.Dispose();
                        _BluetoothLeScanner = null;
                    }
                }
                catch (Exception)
                {

                }
            }

            	/// <summary>
            	/// One peer in Connections, keyed by LEID, which scans fill from the device Address
            	/// and Verify passes to GetRemoteDevice. It holds the GATT handles used during
            	/// verification, the CID and DID values read or written, and the classification
            	/// flags set by UpdateConnection.
            	/// </summary>
            	public class Connection
            	{
            	    public string UserID { get; set; } = BaseConverter.Empty;
            	    public string LEID { get; set; } = BaseConverter.Empty;
                    public BluetoothDevice Device;
                    public BluetoothGatt Gatt;
                    public BluetoothGattService Service;
                    public BluetoothGattCharacteristic CharacteristicCID;
                    public BluetoothGattCharacteristic CharacteristicDID;
                    



                    	        public bool IsEvleNia { get; set; }
                                public bool IsParticipated { get; set; }

                    /// <summary>
                    /// Looked up in ClientDB on every read, so it follows UserID changes made by
                    /// UpdateConnection.
                    /// </summary>
                    public Xamarin.Forms.Xml.CLIENT_TYPE ClientType
            		{
            		    get { return Xamarin.Forms.Xml.ClientDB.ClientTypeByID(UserID); }
            		}

            	    public bool IsConnected { get; set; }
            	    public bool IsMTUReply { get; set; }
            	    public bool IsServiceDiscovered { get; set; }
            	    public bool IsCharacteristicDiscovered { get; set; }

            	    public bool IsCIDValueRead {get;set;}
            	    public bool IsCIDValueSet { get; set; }
            	    public string CIDStringValue { get; set; }
            	    public byte[]  CIDByteValue { get; set; }

            	    public bool IsDIDValueRead { get; set; }
            	    public bool IsDIDValueSet { get; set; }
            	    public string DIDStringValue { get; set; }
            		public byte[]  DIDByteValue { get; set; }
                          

            /// <summary>
            /// Set to Error by the GATT callbacks on CurrentConnection when an operation fails.
            /// </summary>
            public NearbyLEPacket.STATE  State;


            	    public NearbyLEPacket.STATE Next = NearbyLEPacket.STATE.Done;




                    		public bool IsVerified { get; set; }
            		/// <summary>
            		/// Starts at 23, the default BLE ATT MTU, until OnMtuChanged stores the
            		/// negotiated size.
            		/// </summary>
            		public int MTU = 23;
            	    /// <summary>
            	    /// Raised by UpdateFailCount and set to 10 for confirmed non-EvleNia peers;
            	    /// UpdateConnection lowers it by one for each sighting without a short id and
            	    /// zeroes it when a short id is seen.
            	    /// </summary>
            	    public int FailValidationCount;

            	    /// <summary>
            	    /// Refreshed on each sighting of an existing entry, on connect and on each
            	    /// verification attempt.
            	    /// </summary>
            	    public DateTime LastScan { get; set; } = DateTime.Now;

            	    /// <summary>
            	    /// Idle means no verification is running: IsVerified returns entries to Idle,
            	    /// GetNotVerify picks only Idle entries, and UpdateVerificationState ignores
            	    /// them.
            	    /// </summary>
            	    public NearbyLEPacket.VERIFICATION_STATE VerificationState;
            	    /// <summary>
            	    /// Stamped by each Verify call; IsVerified times an attempt out 10 seconds
            	    /// after it, and GetNotVerify picks the oldest first.
            	    /// </summary>
            	    public DateTime VerificationStart = DateTime.Now;
            	    /// <summary>
            	    /// Counted once per Verify call; after a timeout with more than 3 attempts,
            	    /// IsVerified gives up on the peer.
            	    /// </summary>
            	    public int VerificationAttempt;
            	}




            /// <summary>
            /// Clears the link flags and drops the GATT, service and characteristic references
            /// without closing the GATT; read values, classification and verification fields are
            /// kept. Verify calls it only when the entry has no Device.
            /// </summary>
            void ResetConnection(NearbyLEPacket.Connection c)
            {
                c.IsConnected = false;
                c.IsMTUReply = false;
                c.IsServiceDiscovered = false;
                c.IsCharacteristicDiscovered = false;
                c.Gatt = null;
                c.Service = null;
                c.CharacteristicCID = null;
                c.CharacteristicDID = null;
            }


            /// <summary>
            /// Returns the entry for leid and creates it if absent. A created entry is already
            /// verified and EvleNia, with an empty UserID, so GetNotVerify never picks it and
            /// RejectConnection returns false for it.
            /// </summary>
            public NearbyLEPacket.Connection GetConnection(string leid)
            {
                // Verify calls this while StartVerify already holds cnxLock; a C# lock is
                // re-entrant on the same thread, so this does not block.
                lock (cnxLock)
                {
                    var connection = Connections.FirstOrDefault(c => c.LEID == leid);
                    if (connection == null)
                    {
                        connection = new NearbyLEPacket.Connection
                        {
                            
                            UserID = BaseConverter.Empty,
                            LEID = leid,
                            IsVerified = true,
                            IsEvleNia = true,
                            IsParticipated = true
                                
                        };
                        Connections.Add(connection);
                    }
                    return connection;
                }
            }

            /// <summary>
            /// True only for an entry already classified as verified non-EvleNia, such as a
            /// confirmed non-EvleNia sighting or a peer that ran out of verification attempts; an
            /// unknown leid gives false.
            /// </summary>
            public bool RejectConnection(string leid)
            {
                lock (cnxLock)
                {
                    var connection = Connections.FirstOrDefault(c => c.LEID == leid);
                    return (connection == null) ? false : (connection.IsVerified && !connection.IsEvleNia);
                }
            }

            /// <summary>
            /// Lists the LEID of every entry not marked EvleNia, including unconfirmed sightings
            /// that UpdateConnection left with default flags, not only rejected peers; if the query
            /// throws, the empty list is returned.
            /// </summary>
            public List<string> GetUnknownConnection()
            {
                lock (cnxLock)
                {
                    List<string> others = new List<string>();
                    try
                    {
                        others = Connections.Where(c => !c.IsEvleNia).Select(c => c.LEID).ToList();
                    }
                    catch (Exception ex)
                    {

                    }
                    return others;
                }
            }

            /// <summary>
            /// Adds count, which may be negative, to the entry's FailValidationCount; an unknown
            /// leid is ignored.
            /// </summary>
            public void UpdateFailCount(string leid, int count = 1)
            {
                lock (cnxLock)
                {
                    var connection = Connections.FirstOrDefault(c => c.LEID == leid);
                    if (connection != null)
                    {
                        connection.FailValidationCount += count;
                    }
                }
            }

            /// <summary>
            /// Merges one sighting into the list and tells the host. For a new LEID it classifies
            /// the peer from userid, isConfirm and isEvleNia; for a known LEID it may adopt a newly
            /// valid userid and adjusts the fail count. The event is raised inside cnxLock, so its
            /// handlers run while the lock is held.
            /// </summary>
            public void UpdateConnection(string userid, string shortid, string username, string leid, BluetoothDevice device, bool isConfirm, bool isEvleNia, bool updateHost = true)
            {
                lock (cnxLock)
                {
                    var connection = Connections.FirstOrDefault(c => c.LEID == leid);

                    if (connection == null)
                    {
                        if (Xamarin.Forms.Xml.ClientDB.IsValidUserID(userid))
                        {
                            // A valid user seen under a new address replaces any entry holding the
                            // same UserID, so one user keeps a single entry under its latest LEID.
                            var sameConnection = Connections.FirstOrDefault(c => c.UserID == userid);
                            if (sameConnection != null)
                            {
                                if (IsShow)
                                {
                                }

                                Connections.Remove(sameConnection);
                            }
                        }
                        connection = new NearbyLEPacket.Connection
                        {
                            UserID = userid,
                            LEID = leid,
                        };
                        Connections.Add(connection);

                        // A valid userid gives a verified EvleNia participant. A confirmed EvleNia
                        // without a valid userid stays unverified, so GetNotVerify can pick it. A
                        // confirmed non-EvleNia is marked verified with a fail count of 10. An
                        // unconfirmed sighting keeps every flag false and so appears in
                        // GetUnknownConnection.
                        if (Xamarin.Forms.Xml.ClientDB.IsValidUserID(userid))
                        {
                            connection.IsEvleNia = true;
                            connection.IsParticipated = true;
                            connection.IsVerified = true;
                            connection.FailValidationCount = 0;
                        }
                        else
                            if (isConfirm & isEvleNia)
                            {
                                connection.IsEvleNia = true;
                                connection.IsParticipated = false;
                                connection.IsVerified = false;
                                connection.FailValidationCount = 0;
                            }
                            else
                            if (isConfirm && !isEvleNia)
                            {
                                connection.IsEvleNia = false;
                                connection.IsParticipated = false;
                                connection.IsVerified = true;
                                // Later sightings lower this count: without a short id it reaches
                                // 0 after ten of them, and a single sighting with a short id
                                // zeroes it; the flags are not changed either way.
                                connection.FailValidationCount = 10;
                            }



                    }
                    else
                    {
                        // A known entry takes a valid userid only when it differs from the stored
                        // one; it is then marked as a verified EvleNia participant with its fail
                        // count reset.
                        if (Xamarin.Forms.Xml.ClientDB.IsValidUserID(userid))
                        {
                            if (connection.UserID != userid)
                            {
                                connection.UserID = userid;
                                connection.IsEvleNia = true;
                                connection.IsParticipated = true;
                                connection.IsVerified = true;
                                connection.FailValidationCount = 0;
                                if (IsShow)
                                {
                                }
                            }
                        }

                        connection.LastScan = DateTime.Now;

                        // reset count to zero, this enables retry
                        if (connection.FailValidationCount > 0)
                        {
                            // Example: a count of 3 becomes 2 on a sighting with no short id, and
                            // 0 on a sighting that carries one.
                            if (!string.IsNullOrEmpty(shortid))
                            {
                                connection.FailValidationCount = 0;
                            }
                            else
                            {
                                connection.FailValidationCount--;
                            }
                        }
                    }
                    // A null device keeps the stored one, so such a sighting does not clear an
                    // earlier device.
                    if (device != null)
                        connection.Device = device;

                    // The host gets OnNearby_UserID with the full id when userid is valid and
                    // updateHost is set; otherwise a non-empty shortid is sent as
                    // OnNearby_UserID_MAC_ in the UserID field; with neither, no event is raised.
                    if ((updateHost &&  Xamarin.Forms.Xml.ClientDB.IsValidUserID(userid)))
                    {
                        OnServerEventRedirect(this,
                        new ServerEventArgs
                        {
                            EventSource = ServerEventSource.Adapter,
                            EventType = ServerEventTypes.OnNearby_UserID,
                            UserID = userid,
                            UserName = username,
                            LEID = leid
                        });
                    }

                    else
                    if (!string.IsNullOrEmpty(shortid))
                    {
                        OnServerEventRedirect(this,
                        new ServerEventArgs
                        {
                            EventSource = ServerEventSource.Adapter,
                            EventType = ServerEventTypes.OnNearby_UserID_MAC_,
                            UserID = shortid,
                            UserName = username,
                            LEID = leid
                        });
                    }


                }
            }
            /// <summary>
            /// Sets IsConnected; only a connect refreshes LastScan, and a disconnect leaves it
            /// unchanged.
            /// </summary>
            public void UpdateConnection(string leid, bool state)
            {
                lock (cnxLock)
                {
                    var connection = Connections.FirstOrDefault(c => c.LEID == leid);
                    if (connection != null)
                    {
                        connection.IsConnected = state;
                        if (state)
                            connection.LastScan = DateTime.Now;
                    }
                }
            }
            /// <summary>
            /// Stores mtu as given and marks the reply; OnMtuChanged passes the already capped
            /// value.
            /// </summary>
            public void UpdateConnection(string leid, int mtu)
            {
                lock (cnxLock)
                {
                    var connection = Connections.FirstOrDefault(c => c.LEID == leid);
                    if (connection != null)
                    {
                        connection.IsMTUReply = true;
                        connection.MTU = mtu;
                    }
                }
            }
            /// <summary>
            /// Drops the entry without disconnecting or closing its GATT.
            /// </summary>
            public void RemoveConnection(string leid)
            {
                lock (cnxLock)
                {
                    try
                    {
                        var connection = Connections.FirstOrDefault(c => c.LEID == leid);
                        if (connection != null)
                        {
                            Connections.Remove(connection);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (IsShow)
                        {
                        }
                    }
                }
            }
            /// <summary>
            /// Removes every entry whose Device is null, both those emptied by Disconnect and those
            /// created by GetConnection or by UpdateConnection without a device; each scan start
            /// calls it.
            /// </summary>
            public void RemoveBluetoothConnection()
            {
                lock (cnxLock)
                {
                    try
                    {
                        Connections.RemoveAll(c => c.Device == null);
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            /// <summary>
            /// Disconnects and closes the GATT and clears the link references including Device, so
            /// the next scan start drops the entry and a later Verify looks the device up by
            /// address again; IsConnected is not changed here.
            /// </summary>
            public void Disconnect(string leid)
            {
                lock (cnxLock)
                {
                    try
                    {
                        var connection = Connections.FirstOrDefault(c => c.LEID == leid);
                        if (connection != null)
                            if (connection.Gatt != null)
                            {

                                connection.Service = null;
                                connection.CharacteristicCID = null;
                                connection.CharacteristicDID = null;
                                connection.Gatt.Disconnect();
                                connection.Gatt.Close();
                                connection.Gatt = null;
                                connection.Device = null;
                            }


                    }
                    catch (Exception ex)
                    {
                        if (IsShow)
                        {
                        }
                    }

                }
            }
            /// <summary>
            /// Closes every open GATT and empties the list; a failure on one entry is caught, so
            /// the others are still closed and the list is still cleared.
            /// </summary>
            public void ClearConnection()
            {
                lock (cnxLock)
                {
                    if (Connections.Count > 0)
                    {
                        foreach (var i in Connections)
                        {
                            try
                            {

                                if (i.Gatt != null)
                                {
                                    i.Gatt.Disconnect();
                                    i.Gatt.Close();
                                    i.Gatt = null;
                                    i.Device = null;
                                }
                            }
                            catch (Exception ex)
                            {
                                if (IsShow)
                                {
                                }
                            }
                        }
                        Connections.Clear();
                    }
                }
            }




            //-------------------------------

            public void StartVerify(string leid)
            {
                // The GATT callbacks hand on to UpdateVerificationState, which waits for this lock,
                // so the link and its state are stored before a callback looks at them.
                lock (cnxLock) Verify(leid);
            }

            /// <summary>
            /// Must run under cnxLock. Each call restarts the 10-second timeout in IsVerified and
            /// counts one attempt. It then takes the next step for the link: open a GATT if there
            /// is none, discover services if the manager reports the link connected, or ask the
            /// existing GATT to reconnect.
            /// </summary>
            void Verify(string leid)
            {
                CurrentConnection = GetConnection(leid);
                CurrentConnection.VerificationStart = DateTime.Now;
                CurrentConnection.VerificationAttempt++;

                CurrentConnection.LastScan = DateTime.Now;
                // With no Device the stored link state no longer applies, so it is cleared and the
                // device is looked up from the LEID as an address.
                if (CurrentConnection.Device == null)
                {
                    ResetConnection(CurrentConnection);
                    CurrentConnection.Device = _BluetoothAdapter.GetRemoteDevice(CurrentConnection.LEID);
                }
                if (CurrentConnection.Device != null)
                {
                    if (CurrentConnection.Gatt == null)
                    {
                        // Passing this object as the callback sends the GATT results to the
                        // overrides above, which act only when IsCurrentConnection accepts the address.
                        CurrentConnection.Gatt = CurrentConnection.Device.ConnectGatt(_BluetoothContext, false, this, BluetoothTransports.Le);
                        CurrentConnection.VerificationState = VERIFICATION_STATE.Connecting;
                    }
                    else
                    if (_BluetoothManager.GetConnectionState(CurrentConnection.Device, ProfileType.Gatt) == ProfileState.Connected)
                    {
                        // The GATT is already connected, so the connect step is skipped and
                        // service discovery starts at once.
                        CurrentConnection.VerificationState = VERIFICATION_STATE.ServiceDiscovering;
                        CurrentConnection.Gatt.DiscoverServices();
                    }
                    else
                    {
                        // An existing but disconnected GATT is reused through Connect instead of
                        // opening a second one.
                        CurrentConnection.Gatt.Connect();
                        CurrentConnection.VerificationState = VERIFICATION_STATE.Connecting;
                    }
                }
            }

            /// <summary>
            /// Returns true once the caller can stop waiting, not only when the peer is verified:
            /// either IsVerified is set or more than 10 seconds have passed since
            /// VerificationStart, and both cases return the entry to Idle. Example: attempts 1 to 3
            /// time out and stay unverified, so GetNotVerify can choose them again; a timeout on
            /// attempt 4 marks the peer verified non-EvleNia. An unknown leid gives false.
            /// </summary>
            public bool IsVerified(string leid)
            {
                lock (cnxLock)
                {
                    var connection = Connections.FirstOrDefault(c => c.LEID == leid);
                    if (connection != null)
                    {
                        if (connection.IsVerified)
                        {
                            connection.VerificationState = VERIFICATION_STATE.Idle;
                            return true;
                        }
                        else
                            if ((DateTime.Now - connection.VerificationStart).TotalSeconds > 10)
                        {
                            if (connection.VerificationAttempt > 3)
                            {
                                connection.IsVerified = true;
                                connection.IsEvleNia = false;
                            }
                            connection.VerificationState = VERIFICATION_STATE.Idle;
                            return true;
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// Picks, among EvleNia, unverified, Idle entries with an MTU under 185, the one whose
            /// last attempt started earliest, so peers are retried in turn; returns null when none
            /// qualifies.
            /// </summary>
            public string GetNotVerify()
            {
                lock (cnxLock)
                {
                    var connection = Connections.Where(c => c.IsEvleNia && !c.IsVerified && c.VerificationState == VERIFICATION_STATE.Idle && c.MTU < 185).OrderBy(c => c.VerificationStart).FirstOrDefault();
                    if (connection != null)
                        return connection.LEID;
                }
                return null;
            }

            /// <summary>
            /// Applies a state report to an entry that is being verified; Idle entries, such as
            /// those IsVerified has finished, ignore late reports. The final assignment always
            /// stores the reported state over whatever the switch set, so the switch's lasting
            /// effect is that Connected starts service discovery.
            /// </summary>
            public void UpdateVerificationState(string leid, VERIFICATION_STATE state)
            {
                lock (cnxLock)
                {
                    var connection = Connections.FirstOrDefault(c => c.LEID == leid);
                    if (connection != null)
                        if (connection.VerificationState != VERIFICATION_STATE.Idle)
                        {
                            switch (state)
                            {
                                case VERIFICATION_STATE.Connected:
                                    connection.VerificationState = VERIFICATION_STATE.CharacteristicDiscovering;
                                    // Service discovery starts as soon as the link reports
                                    // Connected, and its result arrives in OnServicesDiscovered.
                                    connection.Gatt.DiscoverServices();
                                    break;
                                //Error States
                                case VERIFICATION_STATE.Disconnected:
                                    connection.VerificationState = VERIFICATION_STATE.Error;
                                    break;
                                //Continue States
                                case VERIFICATION_STATE.ServiceNotFound:
                                    break;
                                case VERIFICATION_STATE.ServiceDiscovered:
                                    connection.VerificationState = VERIFICATION_STATE.CharacteristicDiscovering;
                                    break;
                                case VERIFICATION_STATE.CharacteristicNotFound:
                                    break;
                                case VERIFICATION_STATE.CharacteristicDiscovering:
                                    break;
                                case VERIFICATION_STATE.CharacteristicDiscovered:
                                    break;
                            }
                            connection.VerificationState = state;
                        }
                }
            }
        }	

    }
}
