namespace WelleDex.Client.UI;

/// <summary>A request to join a server. Host and Port are projections of
/// Address ("host:port"); without a port the default game port is used.</summary>
public sealed record PortalRequest(string Address, string Password, string Waypoint, bool Seamless)
{
    public string Host => Split().host;
    public int    Port => Split().port;

    private (string host, int port) Split()
    {
        // The last colon splits, so "a:b:7000" gives "a:b" and 7000. Otherwise the whole Address
        // is used with port 5121.
        int c = Address.LastIndexOf(':');
        return c > 0 && int.TryParse(Address[(c + 1)..], out int p)
            ? (Address[..c], p) : (Address, 5121);
    }
}
