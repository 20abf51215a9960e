namespace Mivatix.Net;

/// <summary>
/// The answer of an <see cref="IPFilterItem"/> for an address.
/// </summary>
public enum IPFilterType
{
    Allow,
    Deny,
    /// <summary>
    /// No range of the item holds the address.
    /// </summary>
    NoMatch
}
