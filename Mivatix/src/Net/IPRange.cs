using System;
using System.Net;
using System.Net.Sockets;

namespace Mivatix.Net;

/// <summary>
/// A range of IPv4 or IPv6 addresses, from a start to an end address, both included.
/// </summary>
public sealed class IPRange
{
    // Fields
    private readonly AddressFamily _family;
    private readonly byte[] _start;
    private readonly byte[] _end;

    public IPRange(IPAddress start, IPAddress end)
    {
        if (start == null)
        {
            throw new ArgumentNullException(nameof(start));
        }

        if (end == null)
        {
            throw new ArgumentNullException(nameof(end));
        }

        if (start.AddressFamily != end.AddressFamily)
        {
            throw new ArgumentException("Start and end must be of the same address family.", nameof(end));
        }

        _family = start.AddressFamily;
        _start = start.GetAddressBytes();
        _end = end.GetAddressBytes();
    }

    // Methods
    public bool IsMatch(IPAddress ipAddress)
    {
        // Only an address of the range's own family can match.
        if (ipAddress == null || ipAddress.AddressFamily != _family)
        {
            return false;
        }

        var address = ipAddress.GetAddressBytes();
        return Compare(address, _start) >= 0 && Compare(address, _end) <= 0;
    }

    // Address bytes are big-endian, so the first differing byte decides.
    private static int Compare(byte[] left, byte[] right)
    {
        for (var i = 0; i < left.Length; i++)
        {
            if (left[i] != right[i])
            {
                return left[i].CompareTo(right[i]);
            }
        }

        return 0;
    }
}
