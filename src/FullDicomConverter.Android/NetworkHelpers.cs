/*
 * Finds the device's IPv4 address as a dotted string in two separate ways. One resolves the host's
 * own name through DNS; the other asks the Wi-Fi manager about the current connection. Both return
 * an empty string instead of throwing.
 */
using System.Net;
using System.Net.Sockets;
using Android.Content;
using Android.Net.Wifi;

namespace FullDicomConverter.Android
{
	public class NetworkHelpers
	{
		public static string GetDeviceIpAddress()
		{
			var result = string.Empty;

			try
			{
				// Takes the first non-loopback IPv4 entry in resolver order and skips IPv6
				// entries; if nothing matches, the result stays empty.
				foreach (var address in Dns.GetHostAddresses(Dns.GetHostName()))
				{
					if (IPAddress.IsLoopback(address))
						continue;

					if (address.AddressFamily == AddressFamily.InterNetwork)
					{
						result = address.ToString();
						break;
					}
				}
			}
			catch
			{
				result = string.Empty;
			}

			return result;
		}

		public static string GetDeviceIpAddress2(Context context)
		{
			var result = string.Empty;
			try
			{
				var wifiManager = (WifiManager)context.GetSystemService(Context.WifiService);
				int ipAddr = wifiManager.ConnectionInfo.IpAddress;
				// The Wi-Fi manager gives the address as a signed int. Casting it to uint keeps a
				// negative int from reaching the long IPAddress constructor as a negative value.
				var address = new IPAddress((uint)ipAddr);
				result = address.ToString();
			}
			catch
			{
				result = string.Empty;
			}

			return result;
		}
	}
}
