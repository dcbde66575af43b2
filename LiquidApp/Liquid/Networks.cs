/*
 * Reads network facts through native calls: the name of the first connected network and the first
 * IPv4 address. Both methods log and return null on failure, and they free the native objects they
 * receive.
 */
using System.Net;

namespace Liquid;

public class Networks
{

	unsafe public static string? GetConnected() {
	    LiquidFFI.networks_network_t *net = null;
		var result = new Result(LiquidFFI.Methods.networks_get_first_connected(&net));
		if (!result.IsOk) {
			Logger.ErrorMessage($"Failed to get connected network");
			return null;
		}
		// A successful call can still give no network, and that also yields null.
		if (net == null) {
			return null;
		}

		sbyte *name;
		var result2 = new Result(LiquidFFI.Methods.networks_get_name(net, &name));
		if (!result2.IsOk) {
			Logger.ErrorMessage($"Failed to get connected network name");
			LiquidFFI.Methods.networks_network_t_free(net);
			return null;
		}
		// The name is copied before its native string and the network handle are freed.
		var networkName = new string(name);
		LiquidFFI.Methods.liquid_string_free(name);
		LiquidFFI.Methods.networks_network_t_free(net);
		return networkName;
	}

	unsafe public static IPAddress? GetMainIp() {
		IPAddress? address = null;
		LiquidFFI.networks_ip_addresses_t ip4s;
		var result = new Result(LiquidFFI.Methods.networks_ipv4_addresses(&ip4s));
		if (result.IsOk) {
		    // Only the first IPv4 address, if any, is taken as the main one. Octets a.b.c.d map in order.
			if (ip4s.len > 0) {
				var p = ip4s.data[0];
				address = new IPAddress(new byte[] { p.octet_a, p.octet_b, p.octet_c, p.octet_d });
			}
			// The address list is freed after its first entry has been copied out.
			new Result(LiquidFFI.Methods.networks_ipv4_addresses_free(ip4s));
		} else {
			Logger.ErrorMessage($"failed to get main IPv4 address: {result}");
		}
		return address;
	}
}
