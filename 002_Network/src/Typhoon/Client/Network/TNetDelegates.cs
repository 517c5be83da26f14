/*
 * Declares the callbacks for passing log objects and received packets along.
 */
namespace Typhoon.Client.Network
{
    public delegate void LogHandler(object log);
    public delegate void PacketHandler(NetPacket packet);

    public interface IPacketHandler
    {
        void HandPackage(NetPacket packet);
    };
}
