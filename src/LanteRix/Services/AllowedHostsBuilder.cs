namespace LanteRix.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

/// <summary>
/// Builds the AllowedHosts value: a semicolon-separated list of the names and addresses by
/// which a request may reach this machine.
///
/// Entries are compared case-insensitively, so casing need not be normalized and is preserved
/// as discovered.
/// </summary>
public static class AllowedHostsBuilder
{
    public static string Build(Action<string>? log = null)
    {
        List<string> hosts = new();

        // The machine name goes first. A later entry that repeats an earlier one, in any casing,
        // is dropped below.

        Add(HostName(log), hosts);

        // Every IPv4 address the machine is actually reachable on.
        foreach (string address in LocalAddresses(log))
            Add(address, hosts);

        // With host "pc1" and domain "corp.local" this adds "pc1.corp.local". Without a domain it
        // is just "pc1", which Add drops if it equals the machine name in any casing.
        Add(DnsName(log), hosts);

        // The loopback name and address are always included.
        Add("localhost", hosts);
        Add("127.0.0.1", hosts);

        return string.Join(";", hosts);
    }

    private static string? HostName(Action<string>? log)
    {
        try
        {
            return Environment.MachineName;
        }
        catch (Exception ex)
        {
            // Each lookup catches its own failure and returns null or an empty list, so one
            // failing source never removes the other entries.
            log?.Invoke("Meno počítača sa nepodarilo zistiť: " + ex.Message);
            return null;
        }
    }

    private static string? DnsName(Action<string>? log)
    {
        try
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

            if (string.IsNullOrWhiteSpace(properties.HostName))
                return null;

            return string.IsNullOrWhiteSpace(properties.DomainName)
                ? properties.HostName
                : $"{properties.HostName}.{properties.DomainName}";
        }
        catch (Exception ex)
        {
            log?.Invoke("DNS názov počítača sa nepodarilo zistiť: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The machine's own IPv4 addresses, skipping anything that is not a real network: the
    /// loopback, tunnelling interfaces, and adapters that are down.
    /// </summary>
    private static List<string> LocalAddresses(Action<string>? log)
    {
        List<string> addresses = new();

        // A failure partway through enumeration keeps the addresses already collected.
        try
        {
            foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (network.OperationalStatus != OperationalStatus.Up)
                    continue;

                if (network.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;

                foreach (UnicastIPAddressInformation address in network.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    if (IPAddress.IsLoopback(address.Address))
                        continue;

                    addresses.Add(address.Address.ToString());
                }
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("IP adresy počítača sa nepodarilo zistiť: " + ex.Message);
        }

        return addresses;
    }

    private static void Add(string? value, List<string> hosts)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        string normalized = value.Trim();

        // The trimmed value is compared ignoring case, and the first spelling seen is kept.
        if (hosts.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            return;

        hosts.Add(normalized);
    }
}
