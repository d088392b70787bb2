/*
 * Converts IPv4 addresses to and from 32-bit numbers and uses masks to build and validate scan
 * ranges for a chosen adapter. Adapters lists candidate adapters, Default proposes a range for
 * one, and Hosts checks a user range against that adapter's subnet and expands it into address
 * strings.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ObviNix.PrintProbe;

public record LanAdapter(string Name, string Address, int Prefix, bool Gateway)
{
    public override string ToString() => $"{Name}  {Address}/{Prefix}";
}
public static class LanRange
{
    public static uint Number(string ip)
    {
        if (!IPAddress.TryParse(ip, out var a) || a.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("IPv4 주소를 입력하세요.");
        var b = a.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }
    public static string Address(uint v) => $"{v >> 24}.{(v >> 16) & 255}.{(v >> 8) & 255}.{v & 255}";
    /// <summary>
    /// Prefix 0 is handled separately because C# masks a uint shift count to five bits, so shifting
    /// by 32 would leave all bits set. A /24 gives 0xFFFFFF00.
    /// </summary>
    public static uint Mask(int prefix) => prefix is < 0 or > 32 ? throw new ArgumentException("잘못된 서브넷 길이") : prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
    public static (string Start, string End) Default(LanAdapter a)
    {
        var address = Number(a.Address); var prefix = Math.Max(24, a.Prefix); var mask = Mask(prefix);
        var network = address & mask; var broadcast = network | ~mask;
        return (Address(prefix < 31 ? network + 1 : network), Address(prefix < 31 ? broadcast - 1 : broadcast));
    }
    public static string[] Hosts(LanAdapter a, string start, string end)
    {
        var lo = Number(start); var hi = Number(end); var address = Number(a.Address); var mask = Mask(a.Prefix);
        // The ulong cast keeps hi - lo + 1 from overflowing when the range spans every address.
        if (lo > hi || (ulong)hi - lo + 1 > 254) throw new ArgumentException("한 번에 같은 서브넷의 최대 254개 주소를 검색합니다. 시작·끝 주소를 확인하세요.");
        if ((lo & mask) != (address & mask) || (hi & mask) != (address & mask)) throw new ArgumentException("선택한 어댑터와 같은 서브넷만 검색할 수 있습니다.");
        var network = address & mask; var broadcast = network | ~mask;
        if (a.Prefix < 31 && (lo == network || hi == broadcast)) throw new ArgumentException("네트워크·브로드캐스트 주소는 검색 범위에서 제외하세요.");
        return Enumerable.Range(0, checked((int)(hi - lo + 1))).Select(i => Address(lo + (uint)i)).ToArray();
    }
    public static LanAdapter[] Adapters() => NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !u.Address.ToString().StartsWith("169.254."))
            .Select(u => new LanAdapter(n.Name, u.Address.ToString(), u.IPv4Mask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1')), n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && g.Address.ToString() != "0.0.0.0"))))
        .Where(a => a.Gateway && !a.Name.Contains("Tailscale", StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(a => a.Gateway).ThenBy(a => a.Name).ToArray();
}
