/*
 * Scans the local network for OctoPrint and Klipper/Moonraker servers. It first uses the Windows
 * ARP call to find which addresses on each private IPv4 /24 subnet answer, then sends two HTTP
 * probes to every live neighbour and records the servers that respond. At most 32 ARP lookups and
 * 32 HTTP probes run at once, and progress counts finished probes. Results are keyed by type and
 * address, so one host can appear once as each server type.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ModelLibrary.Printing.Profiles;

namespace ModelLibrary.Printing.Connections;

/// <summary>A printer server that answered the network scan.</summary>
public sealed record DiscoveredPrinter(string Name, string Address, PrinterConnectionType Type);

public sealed class PrinterDiscoveryService
{
    /// <summary>
    /// Returns zero on success and writes the neighbour's hardware address and its length into the
    /// buffer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling=true)]
    static extern int SendARP(uint destinationIp, uint sourceIp, byte[] macAddress, ref int physicalAddressLength);
    /// <summary>Checks private IPv4 subnets for OctoPrint or Moonraker's read-only information endpoints.</summary>
    public async Task<IReadOnlyList<DiscoveredPrinter>> DiscoverAsync(IProgress<(int Checked, int Total)> progress=null, CancellationToken cancellationToken=default)
    {
        IPAddress[] neighbors = await ActiveLocalNeighborsAsync(cancellationToken);
        var probes=neighbors.SelectMany(host=>new[] {
            (Uri: new Uri($"http://{host}:7125/server/info"), Type: PrinterConnectionType.Moonraker),
            (Uri: new Uri($"http://{host}/api/version"), Type: PrinterConnectionType.OctoPrint) }).ToArray();
        ConcurrentDictionary<string,DiscoveredPrinter> found=new(StringComparer.OrdinalIgnoreCase);
        int completed=0;
        using SemaphoreSlim gate=new(32);
        using HttpClient client=new() { Timeout=TimeSpan.FromMilliseconds(650) };
        await Task.WhenAll(probes.Select(async probe =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                using HttpResponseMessage response=await client.GetAsync(probe.Uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                // A 401 or 403 still counts as a hit, because the server answered even though it
                // needs a key.
                if (response.IsSuccessStatusCode || response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                {
                    string address=$"http://{probe.Uri.Host}{(probe.Uri.IsDefaultPort?string.Empty:$":{probe.Uri.Port}")}";
                    string name=probe.Type is PrinterConnectionType.Moonraker?$"Klipper at {probe.Uri.Host}":$"OctoPrint at {probe.Uri.Host}";
                    found.TryAdd($"{probe.Type}:{address}", new(name,address,probe.Type));
                }
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { }
            finally
            {
                int value=Interlocked.Increment(ref completed);
                // Progress is reported every 8 probes and once more at the end, so 20 probes give
                // reports at 8, 16 and 20.
                if (value==probes.Length || value%8==0) progress?.Report((value,probes.Length));
                gate.Release();
            }
        }));
        // Sorts by the enum's numeric value, then by address text.
        return found.Values.OrderBy(item=>item.Type).ThenBy(item=>item.Address).ToArray();
    }

    /// <summary>Finds live local neighbours instead of brute-forcing every possible address on the subnet.</summary>
    static Task<IPAddress[]> ActiveLocalNeighborsAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        ConcurrentBag<IPAddress> active=[];
        // Distinct drops addresses that are listed twice when two interfaces share a subnet.
        Parallel.ForEach(LocalCandidates().Distinct(), new ParallelOptions { CancellationToken=cancellationToken, MaxDegreeOfParallelism=32 }, address =>
        {
            byte[] macAddress=new byte[6];
            int length=macAddress.Length;
            // BitConverter packs the four address bytes in their stored order into the integer.
            if (SendARP(BitConverter.ToUInt32(address.GetAddressBytes(),0), 0, macAddress, ref length)==0 && length>0) active.Add(address);
        });
        return active.ToArray();
    }, cancellationToken);
    internal static IEnumerable<IPAddress> LocalCandidates()
    {
        foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces().Where(item => item.OperationalStatus==OperationalStatus.Up && item.NetworkInterfaceType!=NetworkInterfaceType.Loopback))
        foreach (UnicastIPAddressInformation address in network.GetIPProperties().UnicastAddresses.Where(item=>item.Address.AddressFamily==AddressFamily.InterNetwork))
        {
            byte[] bytes=address.Address.GetAddressBytes();
            if (!IsPrivate(bytes)) continue;
            // Treats every private address as part of a /24, trying hosts 1 to 254 on the same
            // first three octets and skipping the machine's own address, whatever the real subnet
            // mask is.
            for (int last=1; last<255; last++)
                if (last!=bytes[3]) yield return new IPAddress([bytes[0],bytes[1],bytes[2],(byte)last]);
        }
    }
    static bool IsPrivate(byte[] address)=>address[0] is 10 or 127 || (address[0]==192 && address[1]==168) || (address[0]==172 && address[1] is >=16 and <=31);
}
