/*
 * One network adapter as shown to the user: name, readable type, IPv4 address, dash-separated MAC
 * and description, each defaulting to an empty string.
 */
namespace ixvaZo.LinkSync.Models;

public class NetworkInterfaceInfo
{
    public string InterfaceName { get; set; } = string.Empty;
    public string InterfaceType { get; set; } = string.Empty;
    public string IPv4Address { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
