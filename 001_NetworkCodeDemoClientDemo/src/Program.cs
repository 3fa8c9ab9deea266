/*
 * Runs a console demo that asks a manager server for game-server addresses and then either joins a
 * listed game server or, if none is listed, hosts one itself and connects to it over loopback.
 * Main drives every step in order: connect the manager client, send GetServers, and block on a
 * ManualResetEvent until the receive callback stores the reply list and sets the event. The static
 * fields are shared between Main and the callbacks, which may run on other threads. While hosting,
 * the server callbacks use the still-connected manager client to add or remove this host from the
 * manager's list as connections fill and empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace NetworkCodeDemo.ClientDemo
{
   class Program
   {
      /// <summary>
      /// Starts unsignaled. MSClient_MessageReceived sets it once a ServersResponse has been stored
      /// in ServerAddresses, which releases Main's timed wait.
      /// </summary>
      static ManualResetEvent AddressesReceivedEvent = new ManualResetEvent(false);
      /// <summary>
      /// Replaced by the list deserialized from the manager's reply. Main sets it to null when the
      /// reply does not arrive in time, and that null is what selects the error branch.
      /// </summary>
      static List<IPAddress> ServerAddresses = new List<IPAddress>();

      /// <summary>
      /// Built during static initialization with MSClient_MessageReceived as its receive callback,
      /// so that callback is in place before Main connects.
      /// </summary>
      static NetworkingLibrary.Client MSClient = new NetworkingLibrary.Client(NetworkingLibrary.ClientModes.ManagerClient, MSClient_MessageReceived);

      /// <summary>
      /// Stays null unless no game servers are listed. The server callbacks read its AllClients
      /// count.
      /// </summary>
      static NetworkingLibrary.GameServer TheGS = null;

      /// <summary>
      /// Passed to GameServer.Start, and also the bound that TheGS_OnClientDisconnect compares
      /// against when deciding whether to re-advertise this host.
      /// </summary>
      const int MaxConnections = 2;
      /// <summary>
      /// Game servers listen on this port, and clients connect to it both for listed addresses and
      /// for loopback.
      /// </summary>
      const int Port = 56789;
      const int MSPort = 56788;

      /// <summary>
      /// Default manager server address. The first command-line argument replaces it, and
      /// IPAddress.Parse throws on text that is not a valid address.
      /// </summary>
      static IPAddress MSAddress = IPAddress.Parse("192.168.0.21");

      static void Main(string[] args)
      {
         if (args.Length > 0)
         {
            MSAddress = IPAddress.Parse(args[0]);
         }

         Console.WriteLine("Press the escape key to exit.");
         Console.WriteLine("");
         Console.WriteLine("-----------------------------");
         Console.WriteLine("");

         Console.WriteLine("Loading...");

         // Handlers are attached before Connect, so errors and disconnects raised during
         // connection are printed.
         MSClient.OnErrorMessage += new NetworkingLibrary.ErrorMessageDelegate(MSClient_OnErrorMessage);
         MSClient.OnDisconnected += new NetworkingLibrary.Client.DisconnectDelegate(MSClient_OnDisconnected);

         Console.WriteLine("Connecting to manager server...");
         if (MSClient.Connect(MSPort, MSAddress))
         {
            Console.WriteLine("Connected.");
            Console.WriteLine("");

            // Clears any earlier signal so that the wait below only returns early on the reply to
            // this request.
            AddressesReceivedEvent.Reset();

            Console.WriteLine("Requesting server addresses...");

            // GetServers is sent with no payload. If the send fails, nothing is waited for.
            if (MSClient.MSSend(null, NetworkingLibrary.ManagerServerMessageType.GetServers, false))
            {
               // Waits at most 1000 ms. A reply that comes later is still stored by the callback,
               // but Main has already taken the null branch.
               if (!AddressesReceivedEvent.WaitOne(1000))
               {
                  ServerAddresses = null;
               }

               if (ServerAddresses != null)
               {
                  if (ServerAddresses.Count > 0)
                  {
                     Console.WriteLine("");
                     Console.WriteLine("Connecting to game server...");

                     // The joining branch builds a separate client in game mode, and its replies
                     // go to GSClient_MessageReceived.
                     NetworkingLibrary.Client TheGSClient = new NetworkingLibrary.Client(NetworkingLibrary.ClientModes.GameClient, GSClient_MessageReceived);
                     TheGSClient.OnDisconnected += new NetworkingLibrary.Client.DisconnectDelegate(GSClient_OnDisconnected);
                     TheGSClient.OnErrorMessage += new NetworkingLibrary.ErrorMessageDelegate(GSClient_OnErrorMessage);

                     // The manager connection is closed before joining a game server, because only
                     // a hosting process needs it later. This is why Main checks
                     // MSClient.Connected at the end.
                     DisconnectMSClient(MSClient);

                     int Index = 0;
                     bool Connected = false;

                     // Tries the addresses in list order and stops at the first successful
                     // Connect. For example, with three addresses where the first fails and the
                     // second succeeds, the loop ends with Index 2 and Connected true. If every
                     // attempt fails, Index reaches Count and Connected stays false.
                     while ((Connected == false) && (Index < ServerAddresses.Count))
                     {
                        Connected = TheGSClient.Connect(Port, ServerAddresses[Index]);
                        Index++;
                     }

                     if (Connected)
                     {
                        Console.WriteLine("Connected to game server.");

                        // Counts the messages sent so far, so each payload text is distinct: "Test
                        // message 0", "Test message 1", and so on.
                        int TestMessages = 0;

                        Console.WriteLine("");

                        ConsoleKeyInfo TheKey;

                        // Sends at least one message before reading a key. Each non-escape key
                        // sends one more, and Escape ends the loop.
                        do
                        {
                           Console.WriteLine("");
                           Console.WriteLine("Test message sent.");
                           // The string is converted to bytes with GlobalMethods.ToBytes. The
                           // receiving side turns it back with FromBytes.
                           TheGSClient.GSSend(NetworkingLibrary.GlobalMethods.ToBytes("Test message " + TestMessages.ToString()), false, false);

                           // Pauses for 5 ms between the send and the prompt.
                           Thread.Sleep(5);

                           Console.WriteLine("Press any key (except escape) to send another test message...");

                           TestMessages++;
                           // Passing true keeps the pressed key from being echoed to the console.
                           TheKey = Console.ReadKey(true);
                        }
                        while (TheKey.Key != ConsoleKey.Escape);

                        Console.WriteLine("Disconnecting game server client...");

                        // Disconnect reports success through its bool. Failure is only printed,
                        // not retried.
                        if (TheGSClient.Disconnect() == false)
                        {
                           Console.WriteLine("Failed to disconnect game server client!");
                        }
                        else
                        {
                           Console.WriteLine("Disconnected game server client.");
                        }

                     }
                     else
                     {
                        Console.WriteLine("Failed to connect to game server!");
                     }
                  }
                  else
                  {
                     Console.WriteLine("");
                     Console.WriteLine("No game servers. Becoming game server...");

                     // This process hosts a server because the manager listed none.
                     // OnMaxConnections and OnMessageReceived are supplied through the
                     // constructor; error and disconnect handlers are added as events.
                     TheGS = new NetworkingLibrary.GameServer(TheGS_OnMaxConnections, TheGS_OnMessageReceived);
                     TheGS.OnError += new NetworkingLibrary.ErrorMessageDelegate(TheGS_OnError);
                     TheGS.OnClientDisconnect += new NetworkingLibrary.GameServer.ClientDisconnectDelegate(TheGS_OnClientDisconnect);

                     // Starts listening on Port with a cap of MaxConnections. The manager is only
                     // told about this host once the start has succeeded.
                     if (TheGS.Start(Port, MaxConnections))
                     {
                        Console.WriteLine("Adding server to servers list...");
                        // AddServer is sent with no payload, so the manager must identify this
                        // host from the connection itself. MSClient stays connected in this branch
                        // so the server callbacks can later send AddServer and RemoveServer.
                        if (MSClient.MSSend(null, NetworkingLibrary.ManagerServerMessageType.AddServer, false))
                        {
                           Console.WriteLine("Connecting to game server...");

                           NetworkingLibrary.Client TheGSClient = new NetworkingLibrary.Client(NetworkingLibrary.ClientModes.GameClient, GSClient_MessageReceived);
                           TheGSClient.OnDisconnected += new NetworkingLibrary.Client.DisconnectDelegate(GSClient_OnDisconnected);
                           TheGSClient.OnErrorMessage += new NetworkingLibrary.ErrorMessageDelegate(GSClient_OnErrorMessage);

                           // Connects to its own server over loopback, so this process is both the
                           // host and its first client. That one connection counts toward
                           // MaxConnections.
                           if (TheGSClient.Connect(Port, IPAddress.Loopback))
                           {
                              Console.WriteLine("Connected to game server.");

                              int TestMessages = 0;

                              Console.WriteLine("");

                              ConsoleKeyInfo TheKey;

                              // Runs the same send-and-wait-for-key loop as the joining branch,
                              // but against the local server.
                              do
                              {
                                 Console.WriteLine("");
                                 Console.WriteLine("Test message sent.");
                                 TheGSClient.GSSend(NetworkingLibrary.GlobalMethods.ToBytes("Test message " + TestMessages.ToString()), false, false);

                                 Thread.Sleep(5);

                                 Console.WriteLine("Press any key (except escape) to send another test message...");

                                 TestMessages++;
                                 TheKey = Console.ReadKey(true);
                              }
                              while (TheKey.Key != ConsoleKey.Escape);

                              Console.WriteLine("Disconnecting game server client...");

                              if (TheGSClient.Disconnect() == false)
                              {
                                 Console.WriteLine("Failed to disconnect game server client!");
                              }
                              else
                              {
                                 Console.WriteLine("Disconnected game server client.");
                              }
                           }
                           else
                           {
                              Console.WriteLine("Failed to connect to game server!");
                           }

                           // The server is stopped only after the local client has been
                           // disconnected or has failed to connect.
                           Console.WriteLine("Stopping server...");

                           if (TheGS.Stop())
                           {
                              Console.WriteLine("Server stopped.");
                           }
                           else
                           {
                              Console.WriteLine("Failed to stop server!");
                           }
                        }
                        else
                        {
                           // If the manager cannot be told about this host, the server that was
                           // just started is stopped instead of being left running unlisted.
                           Console.WriteLine("Message failed to send! Stopping server...");

                           if (TheGS.Stop())
                           {
                              Console.WriteLine("Server stopped.");
                           }
                           else
                           {
                              Console.WriteLine("Failed to stop server!");
                           }
                        }
                     }
                     else
                     {
                        Console.WriteLine("Failed to start game server!");
                     }
                  }
               }
               else
               {
                  Console.WriteLine("");
                  Console.WriteLine("");
                  // Reached when the wait timed out or the reply could not be stored.
                  Console.WriteLine("Error code 5. Error was : " + "ServerAddress was null!");
                  Console.WriteLine("");
                  Console.WriteLine("");

                  // Closes the manager connection here because the joining branch, which would
                  // have closed it, was not taken.
                  DisconnectMSClient(MSClient);
               }
            }
            else
            {
               Console.WriteLine("Failed to send!");
            }
         }
         else
         {
            Console.WriteLine("Failed to connect to manager server.");
         }

         Console.WriteLine("");

         if (MSClient.Connected)
         {
            DisconnectMSClient(MSClient);
         }

         Console.WriteLine("");
         Console.WriteLine("-----------------------------");
         Console.WriteLine("");
         Console.WriteLine("Press any key to exit...");
         Console.ReadKey();
      }

      /// <summary>
      /// Prints when the manager connection drops. Any exception raised while writing is caught and
      /// reported as code 4.
      /// </summary>
      static void MSClient_OnDisconnected()
      {
         try
         {
            Console.WriteLine("");
            Console.WriteLine("MSClient disconnected.");
            Console.WriteLine("");
         }
         catch (Exception error)
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 4. Error was : " + error.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
      }

      /// <summary>
      /// Prints manager-client errors as code 3. Each handler in this class uses its own numbers,
      /// so the console output shows which callback produced a message.
      /// </summary>
      static void MSClient_OnErrorMessage(NetworkingLibrary.ErrorMessageEventArgs e)
      {
         try
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 3. Error was : " + e.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
         catch (Exception error)
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 2. Error was : " + error.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
      }

      /// <summary>
      /// Deserializes the raw bytes into a manager message and acts only on ServersResponse. The
      /// other four known types are accepted and ignored. An unknown type throws, and that
      /// exception, like any cast or deserialization failure, is caught and printed as code 1.
      /// </summary>
      static void MSClient_MessageReceived(NetworkingLibrary.ClientMessageReceivedArgs e)
      {
         try
         {
            // A null result from FromBytes is tolerated: it is printed as "null" and the switch is
            // skipped.
            NetworkingLibrary.ManagerServerMessageObject IncomingServerMessage = (NetworkingLibrary.ManagerServerMessageObject)NetworkingLibrary.GlobalMethods.FromBytes(e.TheBytes);

            Console.WriteLine("");
            Console.WriteLine("Message received. - Mesage type      : " + (IncomingServerMessage == null ? "null" : IncomingServerMessage.TheMessageType.ToString()));
            Console.WriteLine("                  - Close connection : " + (IncomingServerMessage == null ? "N/A" : IncomingServerMessage.CloseConnection.ToString()));

            if (IncomingServerMessage != null)
            {
               switch (IncomingServerMessage.TheMessageType)
               {
                  case NetworkingLibrary.ManagerServerMessageType.AddServer:
                     {
                        break;
                     }
                  case NetworkingLibrary.ManagerServerMessageType.RemoveServer:
                     {
                        break;
                     }
                  case NetworkingLibrary.ManagerServerMessageType.GetServers:
                     {
                        break;
                     }
                  case NetworkingLibrary.ManagerServerMessageType.Other:
                     {
                        break;
                     }
                  case NetworkingLibrary.ManagerServerMessageType.ServersResponse:
                     {
                        // The payload is itself a serialized List<IPAddress>. The list is assigned
                        // before Set, so Main reads the new list once its wait returns.
                        ServerAddresses = (List<IPAddress>)NetworkingLibrary.GlobalMethods.FromBytes(IncomingServerMessage.TheBytes);
                        AddressesReceivedEvent.Set();
                        Console.WriteLine("Server addresses received. Addresses count : " + ServerAddresses.Count.ToString());
                        break;
                     }
                  default:
                     {
                        throw new InvalidOperationException("ManagerServerMessageType was used that was not one of the five allowed types!");
                     }
               }
            }

            Console.WriteLine("");
         }
         catch (Exception error)
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 1. Error was : " + error.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
      }

      /// <summary>
      /// The parameter shadows the static MSClient field, and every call shown passes that field.
      /// The result is only reported.
      /// </summary>
      static void DisconnectMSClient(NetworkingLibrary.Client MSClient)
      {
         Console.WriteLine("");
         Console.WriteLine("Disconnecting MSClient...");

         if (MSClient.Disconnect() == false)
         {
            Console.WriteLine("Failed to disconnect!");
         }
         else
         {
            Console.WriteLine("MSClient disconnected.");
         }

         Console.WriteLine("");
      }

      /// <summary>
      /// Re-advertises this host when the client count reads below MaxConnections. For example,
      /// with a cap of 2, one client leaving two leaves a count of 1, so AddServer is sent. The
      /// count is read as it stands when the event fires.
      /// </summary>
      static void TheGS_OnClientDisconnect(NetworkingLibrary.GameServerDisconnectedEventArgs e)
      {
         try
         {
            Console.WriteLine("");
            Console.WriteLine("Client disconnected. Connections count : " + TheGS.AllClients.Count.ToString());
            Console.WriteLine("");

            // Uses the static MSClient, which stays connected only in the hosting branch.
            if (TheGS.AllClients.Count < MaxConnections)
            {
               MSClient.MSSend(null, NetworkingLibrary.ManagerServerMessageType.AddServer, false);
            }
         }
         catch (Exception error)
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 13. Error was : " + error.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
      }

      /// <summary>
      /// Prints server errors as code 9. Exceptions raised while printing are reported as code 8.
      /// </summary>
      static void TheGS_OnError(NetworkingLibrary.ErrorMessageEventArgs e)
      {
         try
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 9. Error was : " + e.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
         catch (Exception error)
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 8. Error was : " + error.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
      }

      /// <summary>
      /// Called when the server reaches MaxConnections. It sends RemoveServer so the manager stops
      /// listing a host that cannot take more clients, and TheGS_OnClientDisconnect adds it back
      /// when a slot frees.
      /// </summary>
      static void TheGS_OnMaxConnections()
      {
         try
         {
            Console.WriteLine("");
            Console.WriteLine("Max connections reached. Max connections is : " + MaxConnections.ToString());
            Console.WriteLine("");

            MSClient.MSSend(null, NetworkingLibrary.ManagerServerMessageType.RemoveServer, false);
         }
         catch (Exception error)
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 6. Error was : " + error.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
      }

      /// <summary>
      /// Prints the sender's address and the deserialized payload. For the demo clients, that
      /// payload is the "Test message N" string.
      /// </summary>
      static void TheGS_OnMessageReceived(NetworkingLibrary.GameServerMessageReceivedEventArgs e)
      {
         try
         {
            Console.WriteLine("");
            Console.WriteLine("Message recieved. - From : " + e.TheClient.RemoteAddress.ToString());
            Console.WriteLine("Message : " + NetworkingLibrary.GlobalMethods.FromBytes(e.TheBytes));
            Console.WriteLine("");
         }
         catch (Exception error)
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 7. Error was : " + error.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
      }

      /// <summary>
      /// Prints game-client errors as code 10. Exceptions raised while printing are reported as
      /// code 11.
      /// </summary>
      static void GSClient_OnErrorMessage(NetworkingLibrary.ErrorMessageEventArgs e)
      {
         try
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 10. Error was : " + e.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
         catch (Exception error)
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 11. Error was : " + error.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
      }

      /// <summary>
      /// Prints when the game-server connection drops, whether it was closed by Main's Disconnect
      /// or by the server.
      /// </summary>
      static void GSClient_OnDisconnected()
      {
         try
         {
            Console.WriteLine("");
            Console.WriteLine("Game server client disconnected.");
            Console.WriteLine("");
         }
         catch (Exception error)
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 12. Error was : " + error.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
      }

      /// <summary>
      /// Deserializes and prints whatever the game server sends back. If FromBytes returns null,
      /// ToString throws and the exception is reported as code 14.
      /// </summary>
      static void GSClient_MessageReceived(NetworkingLibrary.ClientMessageReceivedArgs e)
      {
         try
         {
            Console.WriteLine("");
            Console.WriteLine("Message recieved : " + NetworkingLibrary.GlobalMethods.FromBytes(e.TheBytes).ToString());
            Console.WriteLine("");
         }
         catch (Exception error)
         {
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("Error code 14. Error was : " + error.Message);
            Console.WriteLine("");
            Console.WriteLine("");
         }
      }
   }
}
