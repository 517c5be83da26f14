/*
 * Defines the service run state, a set of numbered byte type codes, and a reserved command range
 * bounded by start and end markers.
 */
namespace Typhoon.Client.Network
{
    public enum ENetServiceState
    {
        Stop,
        Running,
    };

    enum EByteType
    {
        TYPE_CMD = 0x01,		//命令类型
        TYPE_BYTE = 0x02,		//BYTE类型
        TYPE_SHORT = 0x03,	    //SHORT类型
        TYPE_INT = 0x04,		//INT类型
        TYPE_LONG = 0x05,		//LONG类型
        TYPE_STRING = 0x06,	//STRING类型
        TYPE_BUFDATA = 0x07, //BUFDATA类型
    }

    enum ENetPredefinedCmd
    {
        /// <summary>
        /// PredefineCommandStart and PredefineCommandEnd bracket the codes 0x01 to 0x06 and are not
        /// commands themselves.
        /// </summary>
        PredefineCommandStart = 0x00,
        Assemble = 0x01,
        AssembleEnd = 0x02,
        Ping = 0x03,
        PingAck = 0x04,
        Ack = 0x05,
        Heartbeat = 0x06,
        PredefineCommandEnd = 0x07,
    };

}
