/*
 * Manages one VPN site's tunnel: it picks a gateway, opens and closes the tunnel through
 * SslWrapper, and handles the control messages that come back over it. ConnectAsync calls
 * PickGateway and LookUpAsync, stores the tunnel handle, and reports site status to the owning
 * ProxyVpnDevice. HandleControlPacket decodes the 4-byte control header and dispatches on the
 * subtype. It reassembles fragments by feeding the rebuilt packet back into itself, turns route
 * lists into route changes through UpdateDynamicRoutes, and updates gateway health counters that
 * CheckAppHealth and the next PickGateway read. SendTo is the outgoing path for JSON-RPC text and
 * uses the same framing, compression and fragment layout that the receive side parses.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Shared.Vpn;

namespace Shared.Proxy;

public class VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
{
	private const string _debugName = "VPN Proxy Site";

	/// <summary>
	/// The owning device; every status report, route change, reconnect request and received
	/// JSON-RPC message is handed to it.
	/// </summary>
	private ProxyVpnDevice _vpnDevice = vpn;

	private const int CTRL_MSG_HDR_SIZE = 4;

	private const int CTRL_COMPRESSION_HDR_SIZE = 1;

	private const int CTRL_FRAGMENT_HDR_SIZE = 6;

	private const int TLS_RECORD_SIZE = 16384;


	private const int MAX_FRAGMENT_DATA_LEN = 65529;

	private const int MAX_PACKET_SIZE = 65539;

	private const byte VpnTypeCtrl = 250;


	private const byte VpnSubTypeReady = 0;

	private const byte VpnSubTypeStatistics = 1;

	private const byte VpnSubTypePing = 2;

	private const byte VpnSubTypePong = 3;

	private const byte VpnSubTypeRulesInPlace = 4;

	private const byte VpnSubTypeRoutes = 5;

	private const byte VpnSubTypeIpStates = 6;

	private const byte VpnSubTypeJsonRpc = 7;

	private const byte VpnSubTypeFragment = 8;

	private const byte VpnSubTypeAppHealth = 9;

	private const byte VpnSubTypeExcludedRoutes = 10;


	private const byte Uncompressed = 0;

	private const byte ZlibCompression = 2;


	private const byte IpRouteInet4 = 4;

	private const byte IpRouteInet6 = 6;

	/// <summary>
	/// Native tunnel handle from shim_connect; zero means no tunnel is open, and every close path
	/// resets it to zero.
	/// </summary>
	private uint _tunnel;

	/// <summary>
	/// Gateway chosen by the last ConnectAsync; health reports update its counters and
	/// CheckAppHealth compares other gateways against it.
	/// </summary>
	private VpnGateway _currentVpnGateway;

	private string _currentHost;

	private string _currentIP;

	private string _natMode;

	private bool _tunnelRulesReady;

	/// <summary>
	/// Reassembly state for fragmented control messages, kept across HandleControlPacket calls; a
	/// position of zero means no reassembly is in progress.
	/// </summary>
	private byte[] _fragmentPacket;

	private uint _fragmentPacketPos;

	private uint _fragmentTotalLength;

	private byte _fragmentSubtype;

	private byte _fragmentCompression;

	private List<string> _dynamicRoutes = new List<string>();

	private List<string> _dynamicExcludedRoutes = new List<string>();

	/// <summary>
	/// These return the live lists, which UpdateDynamicRoutes replaces with new instances on each
	/// route message.
	/// </summary>
	public List<string> DynamicRoutes => _dynamicRoutes;

	public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;

	[JsonPropertyName("Name")]
	public string Name { get; set; } = site.Name;


	[JsonPropertyName("Ip4")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string Ip4 { get; set; } = site.Ip4;


	[JsonPropertyName("Ip6")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string Ip6 { get; set; } = site.Ip6;


	[JsonPropertyName("Routes")]
	public List<string> Routes { get; set; } = site.Routes;


	[JsonPropertyName("Gateways")]
	public List<VpnGateway> Gateways { get; set; } = site.Gateways;


	[JsonPropertyName("ExcludedRoutes")]
	public List<string> ExcludedRoutes { get; set; } = site.ExcludedRoutes ?? new List<string>();


	[JsonPropertyName("SpaConfigWithMode")]
	public SpaConfigWithMode SpaConfigWithMode { get; set; } = site.SpaConfigWithMode;


	[JsonPropertyName("EntitlementBasedRouting")]
	public bool EntitlementBasedRouting { get; set; } = site.EntitlementBasedRouting;


	[JsonPropertyName("ConnectionBrokers")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public string ConnectionBrokers { get; set; } = site.ConnectionBrokers;


	/// <summary>
	/// Stays -1 until the owner assigns an id; route add and remove calls pass it to the device.
	/// </summary>
	[JsonPropertyName("ProxySiteId")]
	public long ProxySiteId { get; set; } = -1L;


	public uint Tunnel => _tunnel;

	/// <summary>
	/// Returns a literal IP unchanged and a random resolved address otherwise. A failed lookup
	/// returns an empty string, and ConnectAsync then treats the hostname as the host name to send.
	/// </summary>
	private async Task<string> LookUpAsync(string host)
	{
		if (host == null)
		{
			return null;
		}
		if (IPAddress.TryParse(host, out var _))
		{
			return host;
		}
		try
		{
			IPHostEntry entry = await DNSLookup.ResolveAsync(host, 10).ConfigureAwait(continueOnCapturedContext: false);
			return entry.AddressList[new Random().Next(0, entry.AddressList.Length)].ToString();
		}
		catch (SocketException ex)
		{
			SslWrapper.shim_log_device("lookup of " + host + " failed: " + ex.Message);
		}
		catch (AggregateException e)
		{
			// Handle marks socket failures as handled; any other inner exception is rethrown
			// wrapped in a new AggregateException.
			e.Handle(delegate(Exception inner)
			{
				if (inner is SocketException ex)
				{
					SslWrapper.shim_log_device($"lookup of {host} failed: {ex.Message}");
					return true;
				}
				return false;
			});
		}
		catch (IOException ex)
		{
			SslWrapper.shim_log_device("lookup of " + host + " failed: " + ex.Message);
		}
		return "";
	}

	/// <summary>
	/// Only gateways that have not died within the last 30 seconds and that report the fewest
	/// unhealthy apps are eligible. Among them, the choice is a weighted random pick. Example:
	/// weights 1 and 3 give a total of 4 and a pick from 0 to 3; pick 0 reaches a running sum of 1
	/// and takes the first gateway, while picks 1 to 3 take the second.
	/// </summary>
	private VpnGateway PickGateway()
	{
		if (Gateways == null)
		{
			return null;
		}
		// Null when every entry is null; the comparisons below are then false and no gateway is
		// eligible.
		uint? minUnhealthy = Gateways.Min((VpnGateway? gw) => gw?.AppsUnhealthy);
		int totalWeight = 0;
		foreach (VpnGateway gateway in Gateways)
		{
			if (gateway != null && DateTime.Now.Subtract(gateway.DeadAt).TotalSeconds >= 30.0 && gateway.AppsUnhealthy <= minUnhealthy)
			{
				totalWeight += gateway.Weight;
			}
		}
		if (totalWeight > 0)
		{
			int pick = new Random().Next(0, totalWeight);
			totalWeight = 0;
			foreach (VpnGateway gateway in Gateways)
			{
				if (gateway != null && DateTime.Now.Subtract(gateway.DeadAt).TotalSeconds >= 30.0 && gateway.AppsUnhealthy <= minUnhealthy)
				{
					totalWeight += gateway.Weight;
					if (totalWeight > pick)
					{
						return gateway;
					}
				}
			}
		}
		// Fallback when nothing is eligible or all weights are zero: take the first gateway that
		// has never been marked dead.
		foreach (VpnGateway gateway in Gateways)
		{
			if (gateway?.DeadAt == DateTime.MinValue)
			{
				return gateway;
			}
		}
		// When all gateways are dead, take the one that died longest ago if some gateway reports
		// no unhealthy apps; otherwise take the one with the fewest unhealthy apps.
		if (minUnhealthy == 0)
		{
			return Gateways.Aggregate(null, (VpnGateway best, VpnGateway next) => (best == null || best.DeadAt > next?.DeadAt) ? next : best, (VpnGateway best) => best);
		}
		return Gateways.Aggregate(null, (VpnGateway best, VpnGateway next) => (best == null || best.AppsUnhealthy > next?.AppsUnhealthy) ? next : best, (VpnGateway best) => best);
	}

	public async Task<VpnErrorCode> ConnectAsync(string p12, string ca)
	{
		_currentVpnGateway = PickGateway();
		if (_currentVpnGateway == null)
		{
			_vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.GenericError, null);
			return VpnErrorCode.GenericError;
		}
		// Clears the chosen gateway's health and dead marks so that earlier reports do not carry
		// over into this connection.
		_currentVpnGateway.AppsTotal = 0u;
		_currentVpnGateway.AppsUnhealthy = 0u;
		_currentVpnGateway.AppsHealthTime = DateTime.MinValue;
		_currentVpnGateway.DeadAt = DateTime.MinValue;
		VpnDriverError error;
		_currentIP = await LookUpAsync(_currentVpnGateway.Hostname).ConfigureAwait(continueOnCapturedContext: false);
		// An empty host means the gateway was given as a literal IP, because LookUpAsync returns a
		// literal unchanged.
		_currentHost = ((_currentIP != _currentVpnGateway.Hostname) ? _currentVpnGateway.Hostname : "");
		Log.Info(this.CreateCallerLog(_debugName, $"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));
		_natMode = null;
		_tunnel = SslWrapper.shim_connect(Name, _currentHost, _currentIP, _currentVpnGateway.Port, 30, validateCertificate: true, _currentVpnGateway.Protocol?.Equals("dtls") ?? false, _currentVpnGateway.Protocol?.Equals("quic") ?? false, p12, ca, SpaConfigWithMode?.Mode?.ToLower(), SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, null, ApplicationVersion.Current().Version, ConnectionBrokers, out error);
		if (_tunnel == 0 || error.VpnErrorCode != 0)
		{
			// Marking the gateway dead keeps PickGateway from choosing it for the next 30 seconds,
			// unless no other gateway is usable.
			_currentVpnGateway.DeadAt = DateTime.Now;
			_natMode = null;
			_vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, error.VpnErrorCode, null);
			Log.Info(this.CreateCallerLog(_debugName, $"Connection to {_currentHost} ({_currentIP}) failed: {error.ToLogString()}"));
			// The call may return a handle together with an error code; that handle is
			// disconnected so no tunnel is left open.
			if (_tunnel != 0)
			{
				SslWrapper.shim_disconnect(_tunnel);
				_tunnel = 0u;
			}
		}
		else
		{
			_natMode = SslWrapper.shim_get_nat_mode(_tunnel);
			_vpnDevice.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None, _natMode);
			Log.Info(this.CreateCallerLog(_debugName, $"Connection opened with {_currentHost} ({_currentIP})"));
		}
		return error.VpnErrorCode;
	}

	public void Logout()
	{
		if (_tunnel != 0)
		{
			Log.Info(this.CreateCallerLog(_debugName, "Logging out from Site '" + Name + "'"));
		}
	}

	/// <summary>
	/// sendStatus false closes the tunnel without reporting the site as down. Rules readiness is
	/// cleared in either case.
	/// </summary>
	public void CloseTunnel(bool sendStatus = true)
	{
		if (sendStatus)
		{
			_natMode = null;
			_vpnDevice.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None, null);
		}
		_tunnelRulesReady = false;
		if (_tunnel != 0)
		{
			Log.Info(this.CreateCallerLog(_debugName, "Closing VpnTunnel from Site '" + Name + "'"));
			// The handle is cleared before disconnecting, so any code that checks _tunnel no
			// longer sees the tunnel as open.
			uint tunnel = _tunnel;
			_tunnel = 0u;
			SslWrapper.shim_disconnect(tunnel);
			_natMode = null;
		}
	}

	private static bool IsIP4Routeable(byte[] addr)
	{
		if (addr[0] == 0 || addr[0] == 127 || (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255) || (addr[0] & 0xF0) == 224 || (addr[0] == 169 && addr[1] == 254))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Rejects multicast (ff..), fe80::/10 link-local and addresses that start with 2001 or 2002.
	/// The zero scan below also rejects :: and ::1.
	/// </summary>
	private static bool IsIP6Routeable(byte[] addr)
	{
		if (addr[0] == byte.MaxValue || (addr[0] == 254 && (addr[1] & 0xC0) == 128) || (addr[0] == 32 && (addr[1] == 1 || addr[1] == 2)))
		{
			return false;
		}
		int i;
		for (i = 0; i < 16 && addr[i] == 0; i++)
		{
		}
		if (i == 16 || (i == 15 && addr[15] == 1))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Control layout: byte 0 is the type, byte 1 the subtype, bytes 2 and 3 the big-endian data
	/// length, and the data starts at byte 4. With checkHeader set, the declared length must match
	/// exactly; for example, len 10 needs bytes 2 and 3 to be 0 and 6. Without it, the length comes
	/// from len, which reassembled fragments rely on.
	/// </summary>
	public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
	{
		if (len < CTRL_MSG_HDR_SIZE)
		{
			return;
		}
		int dataLen;
		if (checkHeader)
		{
			dataLen = packet[2] * 256 + packet[3];
			if (CTRL_MSG_HDR_SIZE + dataLen != len)
			{
				Log.Info(this.CreateCallerLog(_debugName, "Invalid control packet."));
				return;
			}
		}
		else
		{
			dataLen = len - CTRL_MSG_HDR_SIZE;
		}
		byte subType = packet[1];
		bool appHealth = false;
		switch (subType)
		{
		case VpnSubTypeReady:
			Log.Debug(this.CreateCallerLog(_debugName, "READY"));
			_vpnDevice.SetSiteStatus(Name, _currentVpnGateway?.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None, _natMode);
			break;
		case VpnSubTypePing:
			Log.Debug(this.CreateCallerLog(_debugName, "PING"));
			// Rewrites only the subtype in place and echoes the same bytes back as the pong.
			packet[1] = VpnSubTypePong;
			SslWrapper.shim_write(_tunnel, packet, len, 0);
			Log.Debug(this.CreateCallerLog(_debugName, "Sent PONG back"));
			break;
		case VpnSubTypePong:
			Log.Debug(this.CreateCallerLog(_debugName, "PONG"));
			break;
		case VpnSubTypeRulesInPlace:
			Log.Debug(this.CreateCallerLog(_debugName, "RULES"));
			if (!_tunnelRulesReady)
			{
				_tunnelRulesReady = true;
			}
			break;
		case VpnSubTypeJsonRpc:
		{
			Log.Debug(this.CreateCallerLog(_debugName, "JSONRPC"));
			// Needs the compression byte plus at least one payload byte.
			if (dataLen < 2)
			{
				Log.Debug(this.CreateCallerLog(_debugName, "Empty JSONRPC Packet."));
				break;
			}
			byte compression = packet[4];
			Log.Debug(this.CreateCallerLog(_debugName, $"Compression '{compression}'"));
			byte[] data = packet;
			int offset = 5;
			// Drops the compression byte at index 4 from the count, so dataLen now covers only the
			// payload starting at offset 5.
			dataLen--;
			if (compression != Uncompressed)
			{
				if (compression != ZlibCompression)
				{
					Log.Debug(this.CreateCallerLog(_debugName, "Unsupported compression type"));
					break;
				}
				Log.Debug(this.CreateCallerLog(_debugName, "Got compressed SendTo"));
				// The output buffer is sized at 64 times the compressed length; shim_unpack
				// returns the unpacked length, or a negative value on failure.
				byte[] unpacked = new byte[dataLen * 64];
				dataLen = SslWrapper.shim_unpack(compression, data, offset, dataLen, unpacked, unpacked.Length);
				if (dataLen < 0)
				{
					Log.Debug(this.CreateCallerLog(_debugName, "Failed to unpack SendTo"));
					break;
				}
				data = unpacked;
				offset = 0;
			}
			_vpnDevice.SendTo(Name, Encoding.UTF8.GetString(data, offset, dataLen));
			break;
		}
		case VpnSubTypeRoutes:
		case VpnSubTypeExcludedRoutes:
		{
			Log.Debug(this.CreateCallerLog(_debugName, "ROUTES"));
			// Route messages are ignored unless entitlement-based routing is enabled for the site.
			if (!EntitlementBasedRouting)
			{
				break;
			}
			byte compression = ((dataLen > 0) ? packet[4] : Uncompressed);
			Log.Debug(this.CreateCallerLog(_debugName, $"Compression '{compression}'"));
			byte[] data = packet;
			int offset = 5;
			int routesLen = ((dataLen > 0) ? (dataLen - 1) : 0);
			if (compression != Uncompressed)
			{
				if (compression != ZlibCompression)
				{
					Log.Debug(this.CreateCallerLog(_debugName, "Unsupported compression type"));
					break;
				}
				Log.Debug(this.CreateCallerLog(_debugName, "Got compressed routes"));
				byte[] unpacked = new byte[routesLen * 64];
				routesLen = SslWrapper.shim_unpack(compression, data, offset, routesLen, unpacked, unpacked.Length);
				if (routesLen < 0)
				{
					Log.Debug(this.CreateCallerLog(_debugName, "Failed to unpack routes"));
					break;
				}
				data = unpacked;
				offset = 0;
			}
			List<string> routes = new List<string>();
			int end = routesLen + offset;
			while (offset < end)
			{
				if (offset + 2 > end)
				{
					Log.Debug(this.CreateCallerLog(_debugName, $"Short route data in ROUTES message, {offset}/{end}"));
					break;
				}
				byte family = data[offset];
				int prefix = data[offset + 1];
				offset += 2;
				string newroute = null;
				if (family == IpRouteInet4 && prefix < 33)
				{
					if (offset + 4 > end)
					{
						Log.Debug(this.CreateCallerLog(_debugName, $"Short IPv4 route data in ROUTES message, {offset}/{end}"));
						break;
					}
					byte[] addr4 = new byte[4];
					Array.Copy(data, offset, addr4, 0, 4);
					if (Ip4 != null && prefix > 0 && IsIP4Routeable(addr4))
					{
						newroute = new IPAddress(addr4).ToString() + "/" + prefix.ToString();
					}
					offset += 4;
				}
				else if (family == IpRouteInet6 && prefix < 129)
				{
					if (offset + 16 > end)
					{
						Log.Debug(this.CreateCallerLog(_debugName, $"Short IPv6 route data in ROUTES message, {offset}/{end}"));
						break;
					}
					byte[] addr6 = new byte[16];
					Array.Copy(data, offset, addr6, 0, 16);
					if (Ip6 != null && prefix > 0 && IsIP6Routeable(addr6))
					{
						newroute = new IPAddress(addr6).ToString() + "/" + prefix.ToString();
					}
					offset += 16;
				}
				else
				{
					Log.Debug(this.CreateCallerLog(_debugName, "Got illegal address family"));
					break;
				}
				if (newroute != null && !routes.Exists((string x) => x.Equals(newroute)))
				{
					routes.Add(newroute);
					Log.Debug("Got dynamic route: " + newroute);
				}
			}
			// Runs even after a parse error, so only the routes decoded so far remain. An empty
			// message clears all dynamic routes of that kind.
			UpdateDynamicRoutes(routes, packet[1] == VpnSubTypeExcludedRoutes);
			break;
		}
		case VpnSubTypeFragment:
		{
			// Fragment data layout: byte 4 is the inner subtype, byte 5 the compression, bytes 6
			// to 9 the big-endian count of bytes still to come after this fragment, and the
			// payload starts at byte 10. Any error discards the partial packet.
			if (dataLen <= 11)
			{
				Log.Debug(this.CreateCallerLog(_debugName, "Too short fragment"));
				_fragmentPacketPos = 0u;
				_fragmentPacket = null;
				break;
			}
			uint remaining = GetUInt32(packet, 6);
			uint fragmentLen = (uint)(dataLen - CTRL_FRAGMENT_HDR_SIZE);
			if ((long)remaining + fragmentLen > (long)Array.MaxLength - 5)
			{
				Log.Debug(this.CreateCallerLog(_debugName, "Too large fragmented packet"));
				_fragmentPacketPos = 0u;
				_fragmentPacket = null;
				break;
			}
			// The first fragment fixes the subtype, compression and total size, and reserves 5
			// extra bytes for a rebuilt header. Example: 100000 bytes sent as 65529 plus 34471
			// arrive first with remaining 34471, giving a total of 100000. The second arrives with
			// remaining 0 and length 34471, which equals the 34471 still missing.
			if (_fragmentPacketPos == 0)
			{
				_fragmentSubtype = packet[4];
				_fragmentCompression = packet[5];
				_fragmentTotalLength = remaining + fragmentLen;
				_fragmentPacket = new byte[5 + (int)_fragmentTotalLength];
			}
			else if (packet[4] != _fragmentSubtype || packet[5] != _fragmentCompression || _fragmentTotalLength - _fragmentPacketPos != remaining + fragmentLen)
			{
				Log.Debug(this.CreateCallerLog(_debugName, "Out of order fragment"));
				_fragmentPacketPos = 0u;
				_fragmentPacket = null;
				break;
			}
			byte[] fragmentPacket = _fragmentPacket;
			if (fragmentPacket == null)
			{
				Log.Info("Fragment packet buffer is unexpectedly null; resetting fragment state.");
				_fragmentPacketPos = 0u;
				break;
			}
			Array.Copy(packet, 10L, fragmentPacket, 5 + _fragmentPacketPos, fragmentLen);
			_fragmentPacketPos += fragmentLen;
			if (_fragmentPacketPos == _fragmentTotalLength)
			{
				// The rebuilt header leaves the length bytes at zero, because totals above 65535
				// cannot fit in them. The recursive call therefore takes the length from its len
				// argument.
				fragmentPacket[0] = VpnTypeCtrl;
				fragmentPacket[1] = _fragmentSubtype;
				fragmentPacket[2] = (fragmentPacket[3] = 0);
				fragmentPacket[4] = _fragmentCompression;
				HandleControlPacket(fragmentPacket, (int)(5 + _fragmentTotalLength));
				_fragmentPacketPos = 0u;
				_fragmentPacket = null;
			}
			break;
		}
		case VpnSubTypeStatistics:
		case VpnSubTypeIpStates:
			break;
		case VpnSubTypeAppHealth:
			appHealth = true;
			break;
		}
		// Health reports matter only when there is another gateway to switch to. The 9 data bytes
		// carry the total app count at offset 5 and the unhealthy count at offset 9.
		if (appHealth && Gateways?.Count > 1)
		{
			if (dataLen == 9)
			{
				if (_currentVpnGateway != null)
				{
					_currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
					_currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
					_currentVpnGateway.AppsHealthTime = DateTime.Now;
					Log.Info(this.CreateCallerLog(_debugName, $"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
				}
				if (!CheckAppHealth())
				{
					// Reconnecting runs PickGateway again, which prefers gateways with fewer
					// unhealthy apps.
					_vpnDevice.ReconnectSite(this);
				}
			}
			else
			{
				Log.Warn(this.CreateCallerLog(_debugName, "Bad apphealth message"));
			}
		}
	}

	/// <summary>
	/// First clears health reports older than 600 seconds. It then returns false if any gateway not
	/// marked dead in the last 120 seconds reports fewer unhealthy apps than the current one. With
	/// no current gateway, the comparison is never true and the result is true.
	/// </summary>
	public bool CheckAppHealth()
	{
		DateTime now = DateTime.Now;
		foreach (VpnGateway gateway in Gateways ?? new List<VpnGateway>())
		{
			if (gateway != null && gateway.AppsHealthTime > DateTime.MinValue && now.Subtract(gateway.AppsHealthTime).TotalSeconds > 600.0)
			{
				Log.Info(this.CreateCallerLog(_debugName, "Reset AppHealth for gateway with id '" + gateway.Id + "'"));
				gateway.AppsTotal = 0u;
				gateway.AppsUnhealthy = 0u;
				gateway.AppsHealthTime = DateTime.MinValue;
			}
		}
		foreach (VpnGateway gateway in Gateways ?? new List<VpnGateway>())
		{
			if (gateway != null && now.Subtract(gateway.DeadAt).TotalSeconds > 120.0 && gateway.AppsUnhealthy < _currentVpnGateway?.AppsUnhealthy)
			{
				Log.Warn(this.CreateCallerLog(_debugName, "Unhealthy gateway detected"));
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Reads 4 bytes in big-endian order; for example, 0, 0, 1, 2 gives 258.
	/// </summary>
	private uint GetUInt32(byte[] x, int pos)
	{
		return (uint)((x[pos] << 24) | (x[pos + 1] << 16) | (x[pos + 2] << 8) | x[pos + 3]);
	}

	/// <summary>
	/// Compares the new list with the stored one for the same kind. Routes that have disappeared
	/// are removed from the device. New routes are added only when they are not among the site's
	/// static Routes, and none are added when Routes is null. The new list then replaces the stored
	/// one.
	/// </summary>
	private void UpdateDynamicRoutes(List<string> routes, bool excluded)
	{
		List<string> current = (excluded ? _dynamicExcludedRoutes : _dynamicRoutes);
		foreach (string oldroute in current)
		{
			if (!routes.Exists((string x) => x.Equals(oldroute)))
			{
				Log.Debug(this.CreateCallerLog(_debugName, "Route '" + oldroute + "' was removed, removing from SdpProxy"));
				if (excluded)
				{
					_vpnDevice.RemoveSiteExcludedRoute(ProxySiteId, oldroute);
				}
				else
				{
					_vpnDevice.RemoveSiteRoute(ProxySiteId, oldroute);
				}
			}
		}
		foreach (string newroute in routes)
		{
			if (!current.Exists((string x) => x.Equals(newroute)) && Routes != null && !Routes.Exists((string x) => x.Equals(newroute)))
			{
				Log.Debug(this.CreateCallerLog(_debugName, "Route '" + newroute + "' was added, updating in SdpProxy"));
				if (excluded)
				{
					_vpnDevice.AddSiteExcludedRoute(ProxySiteId, newroute);
				}
				else
				{
					_vpnDevice.AddSiteRoute(ProxySiteId, newroute);
				}
			}
		}
		if (excluded)
		{
			_dynamicExcludedRoutes = routes;
		}
		else
		{
			_dynamicRoutes = routes;
		}
	}

	public bool SendTo(string msg)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(msg);
		int length = bytes.Length;
		byte[] buffer = new byte[5 + length];
		buffer[0] = VpnTypeCtrl;
		buffer[1] = VpnSubTypeJsonRpc;
		buffer[4] = Uncompressed;
		Buffer.BlockCopy(bytes, 0, buffer, 5, length);
		// Only messages over 100 bytes are compressed. Packing writes over the copy at offset 5
		// with room for the original length, and the compressed form is kept only when shim_pack
		// reports a positive size.
		if (length > 100)
		{
			int packedLen = SslWrapper.shim_pack(ZlibCompression, bytes, length, buffer, 5, length);
			if (packedLen > 0)
			{
				length = packedLen;
				buffer[4] = ZlibCompression;
			}
		}
		// Counts the compression byte as part of the data length.
		length++;
		// Over DTLS, a message whose 4-byte header plus data would exceed one 16384-byte TLS
		// record is refused.
		if (length + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway?.Protocol == "dtls")
		{
			Log.Debug(this.CreateCallerLog(_debugName, $"Packet size too large for DTLS: {length + 4}"));
			return false;
		}
		bool result;
		// The 16-bit length field cannot hold more than 65535, so larger messages are split.
		// length drops back to the payload size without the compression byte. Each chunk of at
		// most 65529 bytes plus the 6-byte fragment header fits the field, and the 65539-byte
		// buffer holds the 4-byte header on top of that.
		if (length > 65535)
		{
			result = true;
			int sent = 0;
			length--;
			byte[] fragment = new byte[MAX_PACKET_SIZE];
			while (sent < length)
			{
				fragment[0] = VpnTypeCtrl;
				fragment[1] = VpnSubTypeFragment;
				int chunk = length - sent;
				if (chunk > MAX_FRAGMENT_DATA_LEN)
				{
					chunk = MAX_FRAGMENT_DATA_LEN;
				}
				fragment[2] = (byte)((chunk + CTRL_FRAGMENT_HDR_SIZE) / 256);
				fragment[3] = (byte)((chunk + CTRL_FRAGMENT_HDR_SIZE) % 256);
				fragment[4] = VpnSubTypeJsonRpc;
				fragment[5] = buffer[4];
				// The bytes still to come after this chunk, in the big-endian form the receiver
				// checks against its own count; for example, 100000 bytes go out as 65529 bytes
				// with 34471 remaining, then 34471 bytes with 0 remaining.
				int remaining = length - sent - chunk;
				fragment[6] = (byte)((remaining >> 24) & 0xFF);
				fragment[7] = (byte)((remaining >> 16) & 0xFF);
				fragment[8] = (byte)((remaining >> 8) & 0xFF);
				fragment[9] = (byte)(remaining & 0xFF);
				Array.Copy(buffer, 5 + sent, fragment, 10, chunk);
				// A short write stops sending and returns false; the fragments already sent are
				// not retracted.
				if (SslWrapper.shim_write(_tunnel, fragment, 10 + chunk, 0) != 10 + chunk)
				{
					result = false;
					break;
				}
				sent += chunk;
			}
		}
		else
		{
			buffer[2] = (byte)(length / 256);
			buffer[3] = (byte)(length % 256);
			result = SslWrapper.shim_write(_tunnel, buffer, CTRL_MSG_HDR_SIZE + length, 0) == CTRL_MSG_HDR_SIZE + length;
		}
		return result;
	}
}
