/*
 * Pairs a list of IP ranges with one filter verdict: CheckAddress tests the ranges in list order
 * and returns the stored verdict at the first range that matches, or NoMatch when none match. An
 * empty list therefore always gives NoMatch.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;

namespace Mivatix.Net;

public sealed class IPFilterItem
{
    // Fields
    private readonly IList<IPRange> _ranges;
    private readonly IPFilterType _result;

    public IPFilterItem(IList<IPRange> ipranges, IPFilterType result)
    {
        if (ipranges == null)
        {
            throw new ArgumentNullException(nameof(ipranges));
        }

        _result = result;
        // The list is kept by reference as passed, so later changes the caller makes to it affect
        // CheckAddress and Items.
        _ranges = ipranges;
    }

    // Properties
    public IPFilterType FilterType
    {
        get { return _result; }
    }

    public IList<IPRange> Items
    {
        get { return _ranges; }
    }
    
    // Methods
    public IPFilterType CheckAddress(IPAddress ipAddress)
    {
        foreach (var range in _ranges)
        {
            if (range.IsMatch(ipAddress))
            {
                return _result;
            }
        }

        return IPFilterType.NoMatch;

    }
}
