/*
 * Holds one scan's range, host count, cancel flag, printers and notes.
 */
namespace ObviNix.PrintProbe;

public record DiscoveryReport(
    string LocalAddress,
    string Start,
    string End,
    int CheckedHosts,
    bool Cancelled,
    NetworkPrinter[] Printers,
    string[] Diagnostics);
