namespace TorraZo.Core.Network;

/// <summary>Builds the Wake-on-LAN magic packet: six 0xFF bytes, then the target MAC sixteen times.</summary>
public static class MagicPacket
{
    private const int MacRepetitions = 16;

    /// <exception cref="FormatException">If <paramref name="targetMac"/> is not a MAC that <see cref="MacAddressParser"/> accepts.</exception>
    public static byte[] Build(string targetMac)
    {
        var mac = MacAddressParser.Parse(targetMac);
        var packet = new byte[6 + (mac.Length * MacRepetitions)];
        Array.Fill(packet, (byte)0xFF, 0, 6);
        for (var i = 0; i < MacRepetitions; i++)
        {
            mac.CopyTo(packet, 6 + (i * mac.Length));
        }

        return packet;
    }
}
