/*
 * Describes a printer found on the network and converts the selectable kinds (Shared, Tcp, Lpr)
 * into a PrinterTarget; ShareReport pairs a found list with optional error text.
 */
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ObviNix.PrintProbe;

public record NetworkPrinter(string Kind, string Address, string Name, string SharePath, string Driver, int Port, string Evidence)
{
    public bool CanSelect => Kind is "Shared" or "Tcp" or "Lpr";
    public PrinterTarget ToTarget()
    {
        if (!CanSelect) throw new InvalidOperationException("이 항목은 참고용입니다. 현재 공유, RAW 또는 LPR 연결만 선택할 수 있습니다.");
        // A port of 0 becomes 9100, and non-shared kinds get the queue name "ObviNix " plus the
        // address.
        return new(Kind, SharePath, Address, Port is 0 ? 9100 : Port, Driver, Kind != "Shared" ? "ObviNix " + Address : "", true, "", false);
    }
}

public record ShareReport(NetworkPrinter[] Printers, string? Error);
