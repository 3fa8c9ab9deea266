using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace NetworkingLibrary
{
    #region " Delegates "
        //Error Message Delegate Prototype
        public delegate void ErrorMessageDelegate(ErrorMessageEventArgs e);
        //Maximum Number of clients Delegate Prototype
        public delegate void MaxConnectionsDelegate();
        //Connected Delegate Prototype
        public delegate void ConnectedDelegate();
        #endregion

    #region " Enums "

        //Enum to distinguish the modes of the clients.
        public enum ClientModes
        {
            GameClient,
            ManagerClient
        }
        //Enum to distinguish the types of messages that can be sent to and from remote servers by the Manager Server and manager clients.
        public enum ManagerServerMessageType
        {
            AddServer,
            RemoveServer,
            GetServers,
            ServersResponse,
            Other
        }
        #endregion

    #region " Additional Arguments "

        public class ErrorMessageEventArgs : EventArgs
        {
            public String Message;
            internal ErrorMessageEventArgs(String AMessage)
            {
                Message = AMessage;
            }
        }


//Global methods for all networking servers.
    public static class GlobalMethods
    {
        /// <summary>
        /// The message length is padded to six digits, so lengths up to 999999 keep the serialized
        /// header the same size.
        /// </summary>
        internal const int LengthStringLength = 6;
        /// <summary>
        /// Byte size of the serialized length string that FormMessage writes and RetrieveMessage
        /// reads back.
        /// </summary>
        internal const int LengthBytesLength = 30;

        public static byte[] ToBytes(Object TheObj)
        {
            try
            {
                //Start a stream.
                BinaryFormatter TheFormatter = new BinaryFormatter();
                MemoryStream MStrm = new MemoryStream();

                //Serialize the class to the stream.
                TheFormatter.Serialize(MStrm, TheObj);

                //Return the bytes to the sender of the Response message.
                return MStrm.ToArray();
            }
            catch { }
            return null;
        }

        public static Object FromBytes(Byte[] Buffer)
        {
            try
            {
                //Deserialize the Buffer, reading only the types that are sent as messages.
                BinaryFormatter TheFormatter = new BinaryFormatter();
                TheFormatter.Binder = new MessageBinder();
                MemoryStream MStrm = new MemoryStream(Buffer);
                return TheFormatter.Deserialize(MStrm);
            }
            catch { }
            return null;
        }

        //Bytes from the network may name any type, so FromBytes binds only these.
        //Strings and byte arrays are read without a binder.
        sealed class MessageBinder : SerializationBinder
        {
            /// <summary>
            /// Types are matched on full type name only, and AssemblyName is ignored. A new field
            /// type in a message object must be added here, or FromBytes returns null for that
            /// message.
            /// </summary>
            static readonly Type[] Allowed = { typeof(ManagerServerMessageObject), typeof(ManagerServerMessageType), typeof(GameServerMessageObject), typeof(List<IPAddress>), typeof(IPAddress), typeof(IPAddress[]), typeof(AddressFamily) };

            public override Type BindToType(String AssemblyName, String TypeName)
            {
                Type TheType = Allowed.FirstOrDefault(t => t.FullName == TypeName);
                if (TheType == null)
                {
                    throw new SerializationException("Type not allowed in a message: " + TypeName);
                }
                return TheType;
            }
        }
        
        /// <summary>
        /// Frames a message as the serialized, padded length followed by the bytes. For example,
        /// 1234 bytes gives the header "001234" and the body at offset 30, for 1264 bytes in all.
        /// If framing fails, the bytes are returned unframed.
        /// </summary>
        internal static Byte[] FormMessage(Byte[] OrigBytes)
        {
            try
            {
                //Format the length of the string.
                String SLength = "";
                SLength = OrigBytes.Length.ToString();
                while (SLength.Length < LengthStringLength)
                {
                    SLength = "0" + SLength;
                }
                Byte[] NBytes = ToBytes(SLength);
                Byte[] MBytes = new Byte[OrigBytes.Length + NBytes.Length];
                NBytes.CopyTo(MBytes, 0);
                // Placed at LengthBytesLength rather than NBytes.Length because the reader always
                // skips exactly that many header bytes.
                OrigBytes.CopyTo(MBytes, LengthBytesLength);
                return MBytes;
            }
            catch { }
            return OrigBytes;
        }
        //Static method to get all messages stored in the byte array.
        //If the message is only 1, then the list will only contain one.
        //Rest gets the bytes of a message that has not fully arrived yet.
        internal static List<Byte[]> GetAllMessages(Byte[] OrigBytes, out Byte[] Rest)
        {
            List<Byte[]> Output = new List<Byte[]>();
            Rest = OrigBytes;
            List<Byte[]> NewBytes = RetrieveMessage(OrigBytes);
            if (NewBytes.Count >= 2)
            {
                Output.Add(NewBytes[0]);
                while (NewBytes.Count >= 2)
                {
                    //Get the next item after remivong the first.
                    Rest = NewBytes[1];
                    NewBytes = RetrieveMessage(NewBytes[1]);
                    if (NewBytes.Count > 0)
                    {
                        Output.Add(NewBytes[0]);
                    }
                }
            }
            else
            {
                if (NewBytes.Count > 0)
                {
                    Output.Add(NewBytes[0]);
                }
            }
            if (NewBytes.Count > 0)
            {
                // The last parse found a message with nothing after it, so nothing is left over.
                Rest = new Byte[0];
            }
            return Output;
        }
        /// <summary>
        /// Returns an empty list when the bytes are incomplete or unreadable, one item on an exact
        /// fit, and the message plus the remaining bytes when more follow.
        /// </summary>
        static List<Byte[]> RetrieveMessage(Byte[] NewBytes)
        {
            //Output.
            List<Byte[]> Result = new List<Byte[]>(1);
            try
            {
                //Extract the length of the Client String.
                List<Byte> ByteList = new List<Byte>();
                for (int i = 0; i < LengthBytesLength; i++)
                {
                    ByteList.Add(NewBytes[i]);
                }
                try
                {
                    Int32 Length = Convert.ToInt32((String)GlobalMethods.FromBytes(ByteList.ToArray()));
                    Byte[] CBytes = new Byte[Length];
                    for (int i = 0; i < Length; i++)
                    {
                        CBytes[i] = NewBytes[i + LengthBytesLength];
                    }
                    Result.Add(CBytes);
                    Byte[] OBytes = new Byte[NewBytes.Length - (Length + LengthBytesLength)];
                    if (OBytes.Length > 0)
                    {
                        Array.Copy(NewBytes, Length + LengthBytesLength, OBytes, 0, OBytes.Length);
                        Result.Add(OBytes);
                    }
                }
                catch
                {
                }
                return Result;
            }
            //Fewer bytes than the length header: the message has not fully arrived.
            catch { }
            return Result;
        }
        
    }
#endregion
}
