using System.Timers;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace NetworkingLibrary
{
}
