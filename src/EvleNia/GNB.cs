/*
 * Wraps Google Nearby Connections and Android Bluetooth broadcasts, turning their callbacks into
 * ServerEventArgs and SocketEventArgs events for the rest of the app. Connection is the entry
 * point. Its Initialize builds the Nearby client, the options, the discovery callback and the
 * Bluetooth receiver, and advertising, discovery, connection requests and sends then all go
 * through that one ApiClient. The lifecycle callbacks accept each initiated link with a
 * PayloadCallBack, which forwards byte payloads to PACKAGE, and report link state through a
 * handler that Connection wraps to keep a set of live endpoint ids. ReceiverCallBack parses
 * Bluetooth scan results into user, Nearby and MAC ids before raising events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Gms.Nearby;
using Android.Gms.Nearby.Connection;
using Java.Util;
using Xamarin.Forms.Xml;
using static EvleNia.bf.dr;

namespace EvleNia
{
	public class GNB
	{
		public GNB() { }

		/// <summary>
		/// Handles the Nearby connection lifecycle for the advertising side; Connection creates a
		/// new one on every StartAdvertising call.
		/// </summary>
		public class ServerLifecycleCallback : ConnectionLifecycleCallback, IDisposable
		{
			IConnectionsClient apiClient;
			EventHandler<ServerEventArgs> Redirect;
			EventHandler<SocketEventArgs> OnSocketEventRedirect;

			public ServerLifecycleCallback(IConnectionsClient client, EventHandler<ServerEventArgs> redirect, EventHandler<SocketEventArgs> onSocketEventRedirect)
			{
				apiClient = client;
				Redirect = redirect;
				OnSocketEventRedirect = onSocketEventRedirect;
			}

			/// <summary>
			/// Clearing the handlers silences later callbacks, since every raise goes through a
			/// null-conditional call.
			/// </summary>
			public void Dispose()
			{
				Redirect = null;
				OnSocketEventRedirect = null;
			}

			/// <summary>
			/// An incoming link is reported as a Connection event keyed by the endpoint name. The
			/// link is then marked up (ContectorState true, source Vault) before accepting, so a
			/// tracking handler counts the endpoint as connected from initiation on. Any exception,
			/// including one from AcceptConnection or a handler, is swallowed.
			/// </summary>
			public override void OnConnectionInitiated(string p0, ConnectionInfo p1)
			{
				try
				{
					// A connection to another device has been initiated.Accept to continue
					// -----------------------------------------------------------------------------
					if (p1.IsIncomingConnection)
					{
						Redirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.GoogleNearby, EventType = ServerEventTypes.Connection, UserID = p1.EndpointName, NBID = p0, Value = true });
					}

					Redirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.Vault, EventType = ServerEventTypes.ContectorState, NBID = p0, Value = true });

					// The payload callback reuses this object's handlers, so received bytes reach
					// the same listeners as the lifecycle events.
					PayloadCallBack callBack = new PayloadCallBack(Redirect, OnSocketEventRedirect);
					apiClient.AcceptConnection(p0, callBack);
				}
				catch (Exception) { }
			}

			/// <summary>
			/// Only OK or already-connected codes raise an event; any other status leaves the state
			/// set by OnConnectionInitiated in place until OnDisconnected reports false.
			/// </summary>
			public override void OnConnectionResult(string p0, ConnectionResolution p1)
			{
				int s = p1.Status.StatusCode;
				if(
					s == ConnectionsStatusCodes.StatusOk || 
					s == ConnectionsStatusCodes.StatusAlreadyConnectedToEndpoint
					)
				{
					Redirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.Vault, EventType = ServerEventTypes.ContectorState, NBID = p0, Value = true });
				}
			}

			public override void OnDisconnected(string p0)
			{
				Redirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.Vault, EventType = ServerEventTypes.ContectorState, NBID = p0, Value = false });
			}
		}

		/// <summary>
		/// Bridges Nearby payloads into PACKAGE; each accepted connection gets its own instance and
		/// therefore its own PACKAGE.
		/// </summary>
		public class PayloadCallBack : PayloadCallback
		{
			PACKAGE Package;

			public PayloadCallBack(EventHandler<ServerEventArgs> OnServerEventRedirect, EventHandler<SocketEventArgs> OnSocketEventRedirect)
			{
				Package = new PACKAGE(OnServerEventRedirect, OnSocketEventRedirect);
			}

			/// <summary>
			/// Only Bytes payloads are passed on, with the sending endpoint id and the fixed value
			/// 0xff; file and stream payloads are dropped.
			/// </summary>
			public override void OnPayloadReceived(string p0, Payload p1)
			{
				if (p1.PayloadType == Payload.Type.Bytes)
				{
					Package.ProcessPacket(p0, 0xff, p1.AsBytes());
				}
			}

			public override void OnPayloadTransferUpdate(string p0, PayloadTransferUpdate p1)
			{
				
			}
		}

		/// <summary>
		/// Receives Nearby discovery results and reports endpoints whose service id matches the one
		/// given at construction.
		/// </summary>
		public class DiscoveryCallback : EndpointDiscoveryCallback, IDisposable
		{
			string SID;
			EventHandler<ServerEventArgs> Redirect;

			public DiscoveryCallback(string sid, EventHandler<ServerEventArgs> redirect)
			{
				SID = sid;
				Redirect = redirect;
			}

			public void Dispose()
			{
				Redirect = null;
			}

			/// <summary>
			/// Every found endpoint is logged, but only one whose ServiceId equals SID raises a
			/// Connection event, with the endpoint name as UserID and an empty BTID.
			/// </summary>
			public override void OnEndpointFound(string p0, DiscoveredEndpointInfo p1)
			{
				Console.WriteLine(SYSTEM + p0 + NAME + p1.EndpointName + SERVER_ID + p1.ServiceId + BRACKET_CLOSE);

				if (p1.ServiceId == SID)
				{
					Redirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.GoogleNearby, EventType = ServerEventTypes.Connection, UserID = p1.EndpointName, NBID = p0, BTID = EMPTY, SID = p1.ServiceId, Value = true });
				}
			}

			/// <summary>
			/// Loss is reported for any endpoint id, without the SID check that OnEndpointFound
			/// applies.
			/// </summary>
			public override void OnEndpointLost(string p0)
			{
				Console.WriteLine(SYSTEM + p0 + DISCONNECTED);
				Redirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.GoogleNearby, EventType = ServerEventTypes.DisConnection, NBID = p0, Value = false });
			}
		}

		/// <summary>
		/// Lifecycle handling for links this device requested; unlike the server callback, it tags
		/// its events GoogleNearby and also reports failed results.
		/// </summary>
		public class ClientLifecycleCallback : ConnectionLifecycleCallback, IDisposable
		{
			IConnectionsClient apiClient;
			EventHandler<ServerEventArgs> Redirect;
			EventHandler<SocketEventArgs> OnSocketEventRedirect;

			public ClientLifecycleCallback(IConnectionsClient client, EventHandler<ServerEventArgs> redirect, EventHandler<SocketEventArgs> onSocketEventRedirect)
			{
				apiClient = client;
				Redirect = redirect;
				OnSocketEventRedirect = onSocketEventRedirect;
			}

			public void Dispose()
			{
				Redirect = null;
				OnSocketEventRedirect = null;
			}

			/// <summary>
			/// Same accept flow as the server side: a Connection event for incoming links, the link
			/// marked up, then AcceptConnection with a PayloadCallBack that shares these handlers.
			/// </summary>
			public override void OnConnectionInitiated(string p0, ConnectionInfo p1)
			{
				try
				{
					// A connection to another device has been initiated.Accept to continue
					// -----------------------------------------------------------------------------
					if (p1.IsIncomingConnection)
					{
						Redirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.GoogleNearby, EventType = ServerEventTypes.Connection, UserID = p1.EndpointName, NBID = p0, Value = true });
					}

					Redirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.GoogleNearby, EventType = ServerEventTypes.ContectorState, NBID = p0, Value = true });

					PayloadCallBack callBack = new PayloadCallBack(Redirect, OnSocketEventRedirect);
					apiClient.AcceptConnection(p0, callBack);
				}
				catch (Exception) { }
			}

			/// <summary>
			/// The status maps to a bool: OK or already connected gives true, anything else false.
			/// A tracking handler therefore removes an endpoint whose request failed after
			/// OnConnectionInitiated added it.
			/// </summary>
			public override void OnConnectionResult(string p0, ConnectionResolution p1)
			{
				bool success = false;
				try
				{
					int s = p1.Status.StatusCode;
					if (s == ConnectionsStatusCodes.StatusOk ||
						s == ConnectionsStatusCodes.StatusAlreadyConnectedToEndpoint)
					{
						success = true;
					}
					else
					{
						success = false;
					}

					Redirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.GoogleNearby, EventType = ServerEventTypes.ContectorState, NBID = p0, Value = success });
				}
				catch { }
			}

			/// <summary>
			/// Reports the link down for this endpoint; an exception thrown by a handler is
			/// swallowed.
			/// </summary>
			public override void OnDisconnected(string p0)
			{
				try
				{
					Redirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.GoogleNearby, EventType = ServerEventTypes.ContectorState, NBID = p0, Value = false });
				}
				catch { }
			}
		}

		/// <summary>
		/// Facade over the Nearby client. Initialize must run first: ApiClient, the options and the
		/// callbacks are set only there, and methods that touch them throw (mostly caught) until
		/// then.
		/// </summary>
		public class Connection
		{
			string SID;
			Activity _Activity;
			Context _Context;

			EventHandler<ServerEventArgs> OnServerEventRedirect;
			EventHandler<SocketEventArgs> OnSocketEventRedirect;
			EventHandler<ServerEventArgs> OnConnectionEventRedirect;

			IConnectionsClient ApiClient;

			public Connection(EventHandler<ServerEventArgs> onServerEventRedirect, EventHandler<SocketEventArgs> onSocketEventRedirect, EventHandler<ServerEventArgs> onConnectionEventRedirect)
			{
				_Context = Xamarin.Essentials.Platform.AppContext;
				_Activity = Xamarin.Essentials.Platform.CurrentActivity;

				OnServerEventRedirect = onServerEventRedirect;
				OnSocketEventRedirect = onSocketEventRedirect;
				// The connection handler is wrapped so that TrackEndpoint runs before the caller's
				// handler, keeping ConnectedEndpoints current whenever listeners read it.
				OnConnectionEventRedirect = (o, e) => { TrackEndpoint(e); onConnectionEventRedirect?.Invoke(o, e); };
			}

			/// <summary>
			/// Stores the service id that filters discovery results and builds both option sets
			/// with the shared static strategy. The ReceiverCallBack registers itself with the
			/// current activity in its constructor, so Bluetooth broadcasts start arriving from
			/// here on. Failures are swallowed and leave the later fields null.
			/// </summary>
			public void Initialize(string serviceid)
			{
				SID = serviceid;
				try
				{
					ApiClient = NearbyClass.GetConnectionsClient(_Context);

					ApiAdvertisingOptions = new AdvertisingOptions.Builder().SetStrategy(_Strategy).Build();
					ApiDiscoveryOptions = new DiscoveryOptions.Builder().SetStrategy(_Strategy).Build();

					ApiDiscoveryCallback = new DiscoveryCallback(SID, OnServerEventRedirect);
					ApiReceiverCallBack = new ReceiverCallBack(OnConnectionEventRedirect);
				}
				catch (Exception) { }
			}

			/// <summary>
			/// Disposes the Bluetooth receiver, which unregisters it, and the discovery callback,
			/// then drops the client reference. It does not stop advertising or discovery itself.
			/// </summary>
			public void Uninitialize()
			{
				try
				{
					ApiReceiverCallBack.Dispose();
					ApiDiscoveryCallback.Dispose();

					if (ApiClient != null)
					{
						ApiClient = null;
					}
				}
				catch (Exception) { }
			}

			// The endpoint last asked for: Connect asks for it again after a failed link, Reconnect
			// drops the link first, Disconnect drops it.
			string RequestedUserID, RequestedEndpointID;

			/// <summary>
			/// Requests the endpoint last recorded by RequestConnectionAsync again; with none
			/// recorded, nothing happens. The task is discarded, so failures show only through
			/// lifecycle events.
			/// </summary>
			public void Connect()
			{
				try
				{
					if (!string.IsNullOrEmpty(RequestedEndpointID))
						_ = RequestConnectionAsync(RequestedUserID, RequestedEndpointID);
				}
				catch (Exception) { }
			}

			/// <summary>
			/// Drops the recorded endpoint's link and then requests it again; both steps do nothing
			/// when no endpoint was recorded.
			/// </summary>
			public void Reconnect()
			{
				try
				{
					Disconnect();
					Connect();
				}
				catch (Exception) { }
			}
			public void Disconnect()
			{
				try
				{
					if (!string.IsNullOrEmpty(RequestedEndpointID))
						DisconnectFromEndpoint(RequestedEndpointID);
				}
				catch (Exception) { }
			}

			// Endpoints whose link is up, as the lifecycle callbacks report them (ContectorState).
			HashSet<string> ConnectedEndpoints = new HashSet<string>();
			/// <summary>
			/// Returns a copy taken under the lock, so callers can iterate while callbacks change
			/// the set.
			/// </summary>
			public List<string> ConnectedNBIDs { get { lock (ConnectedEndpoints) return ConnectedEndpoints.ToList(); } }
			public bool IsConnectedNearbyID(string nbid) { lock (ConnectedEndpoints) return ConnectedEndpoints.Contains(nbid); }

			/// <summary>
			/// Only ContectorState events that carry an NBID change the set. Value true adds the
			/// id; any other value (false, null or a non-bool) removes it. Example: initiation of
			/// "E1" adds it and OnDisconnected("E1") removes it; a repeated add is harmless in a
			/// HashSet.
			/// </summary>
			void TrackEndpoint(ServerEventArgs e)
			{
				if (e.EventType != ServerEventTypes.ContectorState || e.NBID == null)
					return;
				lock (ConnectedEndpoints)
				{
					if (e.Value is bool up && up)
						ConnectedEndpoints.Add(e.NBID);
					else
						ConnectedEndpoints.Remove(e.NBID);
				}
			}

			/* ----------------- Google Advertising (SERVER) -------------- */
			public bool IsAdvertised { get; set; }
			/// <summary>
			/// Creates a fresh server lifecycle callback wired to the tracking handler and
			/// advertises the given user id as the endpoint name. Returns true only when the start
			/// call completes without throwing, and IsAdvertised mirrors that result.
			/// </summary>
			public async Task<bool> StartAdvertising(string userid, string serviceid)
			{
				try
				{
					ServerLifecycleCallback callbackServer = new ServerLifecycleCallback(ApiClient, OnConnectionEventRedirect, OnSocketEventRedirect);

					await ApiClient.StartAdvertisingAsync(userid, serviceid, callbackServer, ApiAdvertisingOptions);
					IsAdvertised = true;
				}
				catch (Exception)
				{
					IsAdvertised = false;
				}
				return IsAdvertised;
			}
			/// <summary>
			/// Runs only when advertising was started here. StopAllEndpoints also drops every
			/// connected endpoint, and IsAdvertised is cleared even if either call throws.
			/// </summary>
			public void StopAdvertising()
			{
				if (ApiClient != null && IsAdvertised)
				{
					try
					{
						ApiClient.StopAdvertising();
						ApiClient.StopAllEndpoints();
					}
					catch (Exception) { }
					finally { IsAdvertised = false; }
				}
			}
			/* ------------------------------------------------------------ */

			/* ----------------- Google Discovery (CLIENT) ---------------- */
			public bool IsInDiscovery { get; set; }
			/// <summary>
			/// Does nothing when discovery is already flagged or no client exists. The start runs
			/// on the main thread and IsInDiscovery turns true only after StartDiscoveryAsync
			/// completes, so this method returns before the flag changes.
			/// </summary>
			public void StartDiscovery(string serviceid)
			{
				if (IsInDiscovery == false && ApiClient != null)
				{
					Xamarin.Forms.Device.InvokeOnMainThreadAsync(async () =>
					{
						try
						{
							await ApiClient.StartDiscoveryAsync(serviceid, ApiDiscoveryCallback, ApiDiscoveryOptions);
							IsInDiscovery = true;
						}
						catch (Exception) { IsInDiscovery = false; }
					});
				}
			}
			/// <summary>
			/// Queued on the main thread; the flag is cleared in finally even when stopping throws.
			/// </summary>
			public void StopDiscovery()
			{
				if (IsInDiscovery)
				{
					Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
					{
						try
						{
							if (ApiClient != null)
							{
								ApiClient.StopDiscovery();
							}
						}
						catch (Exception) { }
						finally { IsInDiscovery = false; }
					});
				}
			}

			/// <summary>
			/// Returns true as soon as the request is issued and records no endpoint, so Connect,
			/// Reconnect and Disconnect won't act on this request.
			/// </summary>
			public bool RequestConnection(string userid, string endpointid)
			{
				ClientLifecycleCallback callbackClient = new ClientLifecycleCallback(ApiClient, OnConnectionEventRedirect, OnSocketEventRedirect);
				ApiClient.RequestConnection(userid, endpointid, callbackClient);
				return true;
			}
			/// <summary>
			/// Records the user and endpoint ids before the request, so Connect can retry them even
			/// when this request throws and returns false.
			/// </summary>
			public async Task<bool> RequestConnectionAsync(string userid, string endpointid)
			{
				try
				{
					RequestedUserID = userid;
					RequestedEndpointID = endpointid;
					ClientLifecycleCallback callbackClient = new ClientLifecycleCallback(ApiClient, OnConnectionEventRedirect, OnSocketEventRedirect);
					await ApiClient.RequestConnectionAsync(userid, endpointid, callbackClient);
					return true;
				}
				catch (Exception) { return false; }
			}
			/// <summary>
			/// Accepts with a PayloadCallBack built on OnServerEventRedirect, so its events bypass
			/// the endpoint-tracking wrapper that the lifecycle callbacks use.
			/// </summary>
			public void AcceptConnection(string endpointid)
			{
				try
				{
					PayloadCallBack callBack = new PayloadCallBack(OnServerEventRedirect, OnSocketEventRedirect);
					ApiClient.AcceptConnection(endpointid, callBack);
				}
				catch (Exception) { }
			}
			public void DisconnectFromEndpoint(string endpointid)
			{
				try
				{
					ApiClient.DisconnectFromEndpoint(endpointid);
				}
				catch (Exception) { }
			}
			/* ------------------------------------------------------------ */

			/* -------------------- Google Senders (BOTH) ----------------- */
			public async Task<bool> SendPayloadAsync(string endpointid, byte[] bytes)
			{
				// Wraps the bytes as a single Bytes payload; returns false on any exception,
				// including when no client exists.
				try
				{
					Payload _payload = Payload.FromBytes(bytes);
					await ApiClient.SendPayloadAsync(endpointid, _payload);
					return true;
				}
				catch { return false; }
			}
			/* ------------------------------------------------------------ */

			/* --------------------- Bluetooth Receiver ------------------- */
			ReceiverCallBack ApiReceiverCallBack;
			/* ------------------------------------------------------------ */

			static Strategy _Strategy = Strategy.P2pCluster;
			/// <summary>
			/// Advertising and discovery options both use _Strategy, since Nearby only matches
			/// advertisers and discoverers that use the same strategy.
			/// </summary>
			AdvertisingOptions ApiAdvertisingOptions;
			DiscoveryOptions ApiDiscoveryOptions;
			DiscoveryCallback ApiDiscoveryCallback;
		}

		/// <summary>
		/// Android broadcast receiver for Bluetooth adapter and device intents; it parses the names
		/// of scanned devices into ids and raises ServerEventArgs through Redirect.
		/// </summary>
		public class ReceiverCallBack : BroadcastReceiver, IDisposable
		{
			Activity activity;
			EventHandler<ServerEventArgs> Redirect;

			/// <summary>
			/// Devices already reported in the current scan, matched on name and address; cleared
			/// whenever a discovery run starts.
			/// </summary>
			private List<ClientInfo> ScanDevices = new List<ClientInfo>();
			private class ClientInfo
			{
				public string Name { get; set; } = EMPTY;
				public string Address { get; set; } = EMPTY;
			}

			/// <summary>
			/// Registers itself for the filtered actions during construction, so it receives
			/// broadcasts until Dispose unregisters it.
			/// </summary>
			public ReceiverCallBack(EventHandler<ServerEventArgs> redirect)
			{
				activity = Xamarin.Essentials.Platform.CurrentActivity;
				Redirect = redirect;

				SearchFilter();
			}

			public void Dispose()
			{
				Redirect = null;

				DisposeFilter();
			}
			public void ClearScanDevices() { ScanDevices.Clear(); }
			/// <summary>
			/// Registers with the activity captured in the constructor for device found, UUID, scan
			/// mode, adapter state and discovery start and finish actions.
			/// </summary>
			private void SearchFilter()
			{
				try
				{
					var filter = new IntentFilter();

					filter.AddAction(BluetoothDevice.ActionFound);
					filter.AddAction(BluetoothAdapter.ActionScanModeChanged);
					filter.AddAction(BluetoothDevice.ActionUuid);
					filter.AddAction(BluetoothAdapter.ActionStateChanged);
					filter.AddAction(BluetoothAdapter.ActionDiscoveryStarted);
					filter.AddAction(BluetoothAdapter.ActionDiscoveryFinished);

					activity.RegisterReceiver(this, filter);
				}
				catch (Exception) { }
			}
			private void DisposeFilter()
			{
				try
				{
					activity.UnregisterReceiver(this);
				}
				catch { }
			}

			/// <summary>
			/// Dispatches on the intent action. Redirect is invoked here without a null check, and
			/// any exception from parsing or from a handler is swallowed by the outer catch.
			/// </summary>
			public override void OnReceive(
				Context context, Intent intent)
			{
				try
				{
					var action = intent.Action;

					if (
						action == BluetoothAdapter.ActionScanModeChanged ||
						action == ActionRequestDiscoverable)
					{
						BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(ExtraDevice);
						int mode = intent.GetIntExtra(BluetoothAdapter.ExtraScanMode, -1);
					}
					else if (action == BluetoothDevice.ActionFound)
					{
						BluetoothDevice device;
						string name;

						device = (BluetoothDevice)intent.GetParcelableExtra(ExtraDevice);
						if (device != null && device.Name != null)
						{
							name = device.Name;
						}
						else
						{
							/* -------- 
							May b an only MacAddress sometimes,
							even when the device name is set.
							But Once MacAddress cached, device name and MacAddress both set.
							-------- */
							return;
						}

						// A device seen again in this scan with the same address and name is
						// ignored; a new name for the same address counts as a new device.
						if (ScanDevices.FirstOrDefault((b) => { return b.Address == device.Address && b.Name == name; }) != null)
						{
							return;
						}
						ScanDevices.Add(new ClientInfo { Name = name, Address = device.Address });

						// Classic and dual devices are identified from their name alone, LE
						// devices from their name and MAC.
						switch (device.Type)
						{
							case BluetoothDeviceType.Classic:
							case BluetoothDeviceType.Dual:
								// device.Name was non-null above, so only an empty name reaches
								// the else branch, which reports a guest unless ClientDB accepts
								// the empty name.
								if (!string.IsNullOrEmpty(name))
								{
									// Names containing ExtractClientName carry an encoded NBID;
									// other names are plain or base64 user ids.
									int indexNBID = name.IndexOf(ExtractClientName);
									if (indexNBID >= 0) // With NBID
									{
										try
										{
											byte[] nameBytes = null;
											string nbid = EMPTY;
											string userid = EMPTY;

											try
											{
												// New format: the whole name is base64. Bytes 1 to 4
												// give the NBID and bytes 16 to the end give the
												// user id, so a 24-byte array yields a 4-byte NBID
												// and an 8-byte user id. An array shorter than 16
												// bytes makes GetString throw, which falls through
												// to the old format.
												nameBytes = Xing.Base64StringToByte(name);
												nbid = Encoding.UTF8.GetString(nameBytes, 1, 4);                  // 1 - 5 // 4 bytes
												userid = Encoding.UTF8.GetString(nameBytes, 16, nameBytes.Length - 16);   // 16 - Size - 16
											}
											catch(Exception) // Old one.
											{
												// Old format: the base64 text starts at a fixed
												// offset past the marker, and the user id is the
												// decoded text from ExtractUserID onward. The NBID
												// stays empty, and so does the user id when
												// ExtractUserID is absent.
												nameBytes = Xing.Base64StringToByte(name.Substring(indexNBID + 9));
												string decoded = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
												int indexUID = decoded.IndexOf(ExtractUserID);
												if (indexUID >= 0)
												{
													userid = decoded.Substring(indexUID);
												}
											}

											// Only a user id that ClientDB accepts raises an
											// event; otherwise this device is skipped silently.
											if (ClientDB.IsValidUserID(userid))
											{
												Redirect(this, new ServerEventArgs()
												{
													EventSource = ServerEventSource.Bluetooth,
													EventType = ServerEventTypes.Connection,
													UserID = userid,
													BTID = device.Address,
													NBID = nbid,
													Value = true
												});
											}
										}
										catch (Exception) { }
									}
									else
									{
										// Without the marker, the name may be a raw user id or a
										// base64 one; it is converted only when it is not already
										// valid.
										if (Xing.IsValidNameLength(name))
										{
											if (!ClientDB.IsValidUserID(name))
											{
												name = Xing.UserIDFromBase64(name);
											}

											if (ClientDB.IsValidUserID(name))
											{
												// Ids that IsCacheBTMac flags are not reported;
												// break leaves the switch, so nothing more happens
												// for this device.
												if (IsCacheBTMac(name, device.Address)) { break; }

												Redirect(this, new ServerEventArgs()
												{
													EventSource = ServerEventSource.Bluetooth,
													EventType = ServerEventTypes.Connection,
													UserID = name,
													BTID = device.Address,
													NBID = EMPTY,
													Value = true
												});
											}
										}
									}
								}
								else
								{
									// it prv only, no mac id in it due to client not set dev BTMac
									Redirect(this, new ServerEventArgs()
									{
										EventSource = ServerEventSource.Bluetooth,
										EventType = ServerEventTypes.Connection,
										UserID = ClientDB.IsValidUserID(name) ? name : EvleNia_GUEST,
										BTID = device.Address,
										NBID = EMPTY,
										Value = true
									});
								}
								break;

							case BluetoothDeviceType.Le:
								// Checked in order, first match wins: a device id name gives a
								// user id derived from the MAC and the client type, keeping the
								// name as UserName.
								if (ClientDB.IsValidDeviceID(name)) // device id recved on ble client
								{
									CLIENT_TYPE _type = ClientDB.ClientTypeByID(name);
									string userid = Xing.MACIDToUserID(device.Address, _type);
									Redirect(this, new ServerEventArgs()
									{
										EventSource = ServerEventSource.BLE,
										EventType = ServerEventTypes.Connection,
										UserID = userid,
										UserName = name, // Device type not a user name! Users alias it
										LEID = device.Address,
										Value = true
									});
								}
								else
								{
									// Otherwise a descriptor id is parsed from the name and the
									// MAC; an empty result moves on to the short-id check.
									string descriptorID = Xing.GetUserIDFromName(name, device.Address);
									if (!string.IsNullOrEmpty(descriptorID))
									{
										Redirect(this, new ServerEventArgs()
										{
											EventSource = ServerEventSource.BLE,
											EventType = ServerEventTypes.Connection,
											UserID = descriptorID,
											LEID = device.Address,
											Value = true
										});
									}
									else
									{
										// A short id is reported with the separate
										// Connection_VLSID event type instead of Connection.
										string vlsid = Xing.TryParseShortID(name);
										if (!string.IsNullOrEmpty(vlsid))
										{
											Redirect(this, new ServerEventArgs()
											{
												EventSource = ServerEventSource.BLE,
												EventType = ServerEventTypes.Connection_VLSID,
												UserID = vlsid, /* Must be short id only */
												LEID = device.Address,
												Value = true
											});
										}
										else // Mostly mean, it an agent which still not recved the DescriptorID as it UserName.
										{
											// A name that Xing.IsEvleNia recognizes, without any
											// id yet, is reported as a guest.
											if (Xing.IsEvleNia(name))
											{
												Redirect(this, new ServerEventArgs()
												{
													EventSource = ServerEventSource.BLE,
													EventType = ServerEventTypes.Connection,
													UserID = EvleNia_GUEST,
													LEID = device.Address,
													Value = true
												});
											}
											else
											{
												// Any other LE device gets a generic BLE_DEVICE user
												// id derived from its MAC, with its name kept as
												// UserName.
												string USERID = Xing.MACIDToUserID(device.Address, CLIENT_TYPE.BLE_DEVICE);
												Redirect(this, new ServerEventArgs()
												{
													EventSource = ServerEventSource.BLE,
													EventType = ServerEventTypes.Connection,
													UserID = USERID,
													UserName = name,
													LEID = device.Address,
													Value = true
												});
											}
										}
									}
								}
								break;
							default:
								break;

						}
					}
					else if (action == BluetoothDevice.ActionUuid)
					{
						// Raises one BTSocketConnected event for each UUID whose uppercased text
						// contains SIDPattern_Shrt, with that text as SID.
						BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
						Android.OS.IParcelable[] uuidExtra = intent.GetParcelableArrayExtra(BluetoothDevice.ExtraUuid);
						if (uuidExtra != null)
						{
							for (int i = 0; i < uuidExtra.Length; i++)
							{
								string scanlist = uuidExtra[i].ToString().ToUpper();
								if (scanlist.Contains(SIDPattern_Shrt))
								{
									Redirect(this, new ServerEventArgs()
									{
										EventSource = ServerEventSource.Bluetooth,
										EventType = ServerEventTypes.BTSocketConnected,
										BTID = device.Address,
										SID = scanlist
									});
								}
							}
						}
					}
					else if (action == BluetoothDevice.ActionAclConnected)
					{
						BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
					}
					else if (action == BluetoothDevice.ActionAclDisconnected)
					{
						BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
					}
					else if (action == ActionAdapterStateChanged)
					{
						// Value is true only when the new state equals On; a missing extra
						// defaults to -1 and gives false.
						int statusBT = intent.GetIntExtra(BluetoothAdapter.ExtraState, -1);
						int previousStatusBT = intent.GetIntExtra(BluetoothAdapter.ExtraPreviousState, -1);
						bool success = statusBT == (int)Android.Bluetooth.State.On;

						Redirect(this, new ServerEventArgs()
						{
							EventSource = ServerEventSource.Bluetooth,
							EventType = ServerEventTypes.BTEnable_Rejected,
							Value = success
						});
					}
					else if (action == BluetoothAdapter.ActionDiscoveryStarted)
					{
						// Starting a discovery run clears the dedupe list, so every device is
						// reported again in the new run.
						ClearScanDevices();
						Redirect(this, new ServerEventArgs()
						{
							EventSource = ServerEventSource.Bluetooth,
							EventType = ServerEventTypes.BTStartDiscovery,
						});
					}
					else if (action == BluetoothAdapter.ActionDiscoveryFinished)
					{
						Redirect(this, new ServerEventArgs()
						{
							EventSource = ServerEventSource.Bluetooth,
							EventType = ServerEventTypes.BTStopDiscovery,
						});
					}
					else if (action == BluetoothAdapter.ActionStateChanged)
					{
						// A missing state extra defaults to int.MinValue, which matches no case
						// and gives false; On, Connecting and Connected count as enabled.
						Android.Bluetooth.State state =
						(Android.Bluetooth.State)intent.GetIntExtra(BluetoothAdapter.ExtraState, int.MinValue);
						bool success = false;

						switch (state)
						{
							case Android.Bluetooth.State.On:
							case Android.Bluetooth.State.Connecting:
							case Android.Bluetooth.State.Connected:
								success = true;
								break;
							default:
								success = false;
								break;
						}

						Redirect(this, new ServerEventArgs()
						{
							EventSource = ServerEventSource.Bluetooth,
							EventType = ServerEventTypes.BTConnect,
							Value = success
						});
					}
				}
				catch (Exception) { }
			}

			/// <summary>
			/// Returns true only for ids that ClientDB classifies as FILE_MANAGER; the MAC argument
			/// is not consulted.
			/// </summary>
			private bool IsCacheBTMac(string userid, string btmac)
			{
				if (ClientDB.ClientTypeByID(userid) == CLIENT_TYPE.FILE_MANAGER)
				{
					return true;
				}
				return false;
			}
		}
	}
}
