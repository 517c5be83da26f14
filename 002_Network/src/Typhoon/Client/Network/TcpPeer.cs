/*
 * Exposes TcpNetService under another name and adds no behavior of its own.
 */
using System.Net.Sockets;

namespace Typhoon.Client.Network
{
    public class TcpPeer : TcpNetService
    {
        public TcpPeer() : base()
        {
        }
    }

}
