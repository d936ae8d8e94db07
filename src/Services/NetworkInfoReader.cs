/*
 * Lists every network adapter the OS reports, including ones with no IPv4 address, and turns each
 * into a NetworkInterfaceInfo. Each entry carries a readable type, the adapter's first IPv4
 * unicast address and its MAC written as hex pairs.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ixvaZo.LinkSync.Models;

namespace ixvaZo.LinkSync.Services;

/// <summary>
/// 读取本机所有网络适配器的信息
/// </summary>
public class NetworkInfoReader
{
    public List<NetworkInterfaceInfo> GetAllNetworkInterfaces()
    {
        // Each MAC byte becomes two uppercase hex digits joined by dashes, so bytes 0x00, 0x1A,
        // 0x2B give "00-1A-2B". An empty physical address gives an empty string.
        return NetworkInterface.GetAllNetworkInterfaces().Select(adapter => new NetworkInterfaceInfo
        {
            InterfaceName = adapter.Name,
            InterfaceType = GetInterfaceTypeText(adapter.NetworkInterfaceType),
            // 没有 IPv4 地址的适配器为空字符串，由调用方过滤。
            IPv4Address = adapter.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? string.Empty,
            MacAddress = string.Join("-", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
            Description = adapter.Description,
        }).ToList();
    }

    /// <summary>
    /// The four Ethernet variants share one label, and wireless, tunnel and PPP get their own. Any
    /// other type falls back to its enum name, for example "Loopback".
    /// </summary>
    private static string GetInterfaceTypeText(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
            or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx => "以太网",
        NetworkInterfaceType.Wireless80211 => "无线局域网",
        NetworkInterfaceType.Tunnel => "隧道",
        NetworkInterfaceType.Ppp => "PPP",
        _ => type.ToString(),
    };
}
