/*
 * Runs a console host for a ManagerServer on a fixed port with a connection cap, printing each
 * server event to the console. The message and max-connection handlers go to the constructor,
 * while the disconnect and error handlers are attached in Main before Start. Main then reads key
 * presses until Escape, stops the server and waits for one last key. Every handler wraps its
 * output in a try/catch and prints a numbered error code instead of letting an exception reach the
 * server.
 */
using System;
using System.Threading;

using NetworkingLibrary;
using NetworkCodeDemo;

namespace NetworkCodeDemo.MSDemo
{
    internal class Program
    {
        /// <summary>
        /// The static initializer can name the handler methods directly; the handlers read this
        /// field only when they run, after it has been assigned.
        /// </summary>
        private static ManagerServer TheMS = new ManagerServer(TheMS_OnMaxConnections, TheMS_MessageReceived);
        /// <summary>
        /// Port and MaxConnections are used only as the arguments to Start.
        /// </summary>
        private const int Port = 56788;
        private const int MaxConnections = 100;

        private static void Main(string[] args)
        {
			Console.WriteLine("Press the escape key to exit.");
			Console.WriteLine("");
			Console.WriteLine("-----------------------------");
			Console.WriteLine("");

            Console.WriteLine("Loading...");

            // Attached before Start so that the handlers are already subscribed once the server
            // begins running.
            TheMS.OnClientDisconnect += TheMS_OnClientDisconnect;
            TheMS.OnError += TheMS_OnError;

			Console.WriteLine("Starting manager server...");
            // Start reports success as a bool; on false the key loop and Stop are skipped and
            // control falls through to the final exit prompt.
            if (TheMS.Start(Port, MaxConnections))
            {
                Console.WriteLine("Running...");
                Console.WriteLine("");
                Console.WriteLine("-----------------------------");
                Console.WriteLine("");

                // ReadKey(true) does not echo the key. After each non-Escape key the thread sleeps
                // five seconds, and keys pressed meanwhile stay buffered, so an Escape pressed
                // during the sleep is only seen after it ends.
                while (Console.ReadKey(true).Key != ConsoleKey.Escape)
                {
                    Thread.Sleep(5000);
                }

                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("Stopping...");
                Console.WriteLine("");

                // Stop also reports success as a bool, and only the console message differs
                // between the two outcomes.
                if (!TheMS.Stop())
                {
                    Console.WriteLine("Failed to stop manager server!");
                    Console.WriteLine("");
                }
                else
                {
                    Console.WriteLine("Stopped manager server.");
                    Console.WriteLine("");
                }
            }
            else
            {
                Console.WriteLine("Failed to start manager server.");
            }

            Console.WriteLine("");
            Console.WriteLine("-----------------------------");
            Console.WriteLine("");
            Console.WriteLine("Press any key to exit...");

            // Reached on both the started and the failed-start paths, so the window stays open
            // until a key is pressed.
            Console.ReadKey();
        }

        /// <summary>
        /// Code 2 is the error reported by the server; code 1 appears only if writing that report
        /// throws.
        /// </summary>
        private static void TheMS_OnError(ErrorMessageEventArgs e)
        {
            try
            {
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("Error code 2. Error was : " + e.Message);
                Console.WriteLine("");
                Console.WriteLine("");
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("Error code 1. Error was : " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("");
            }
        }

        /// <summary>
        /// Any exception while formatting, such as a null client or address, is printed as code 3.
        /// </summary>
        private static void TheMS_OnClientDisconnect(ManagerServerDisconnectedEventArgs e)
        {
            try
            {
                Console.WriteLine("");
                Console.WriteLine("Client " + e.TheClient.RemoteAddress.ToString() + " disconnected.");
                // The count is read from the server's live client collection at the moment the
                // event is handled.
                Console.WriteLine("Number of clients : " + TheMS.AllClients.Count.ToString());
                Console.WriteLine("");
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("Error code 3. Error was : " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("");
            }
        }

        /// <summary>
        /// Exceptions while printing the limit or the count are printed as code 4.
        /// </summary>
        private static void TheMS_OnMaxConnections()
        {
            try
            {
                Console.WriteLine("");
                Console.WriteLine("Max clients reached. Max clients is : " + TheMS.MaxConnections.ToString());
                Console.WriteLine("Number of clients : " + TheMS.AllClients.Count.ToString());
                Console.WriteLine("");
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("");
                Console.WriteLine("Error code 4. Error was : " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("");
            }
        }

        private static void TheMS_MessageReceived(ManagerServerMessageReceivedEventArgs e)
        {
            try
            {
                Console.WriteLine("");
                Console.WriteLine("Message recieved. - From : " +
                                  e.TheClient.RemoteAddress.ToString());
                Console.WriteLine("                  - Message type : " +
                                  e.TheMessageObject.TheMessageType
                                                    .ToString());
                Console.WriteLine("                  - Close connection : " +
                                  e.TheMessageObject.CloseConnection.ToString());

                // Only AddServer and RemoveServer print the server count, and only ServersResponse
                // prints the payload length.
                switch (e.TheMessageObject.TheMessageType)
                {
                    case ManagerServerMessageType.AddServer:
                        {
                            Console.WriteLine("                  : Server added.");
                            Console.WriteLine("Server count : " + TheMS.AllServers.Count.ToString());
                            break;
                        }
                    case ManagerServerMessageType.ServersResponse:
                        {
                            // If TheBytes were null, the resulting exception would be caught below
                            // and printed as code 5.
                            Console.WriteLine("                  - Bytes received : " +
                                  e.TheMessageObject.TheBytes.Length.ToString());
                            break;
                        }
                    case ManagerServerMessageType.RemoveServer:
                        {
                            Console.WriteLine("                  : Server removed.");
                            Console.WriteLine("Server count : " + TheMS.AllServers.Count.ToString());
                            break;
                        }
                    // GetServers and Other print nothing beyond the common header lines.
                    case ManagerServerMessageType.GetServers:
                    case ManagerServerMessageType.Other:
                        {
                            break;
                        }
                    // The exception thrown here is caught by this handler's own catch and printed
                    // as code 5, so the trailing blank line is skipped.
                    default:
                        throw new InvalidOperationException(
                            "ManagerServerMessageType was used that was not one of the five allowed types!");
                }

                Console.WriteLine("");
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("");
                // Code 5 covers both formatting failures and the unexpected message type thrown by
                // the default case.
                Console.WriteLine("Error code 5. Error was : " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("");
            }
        }
    }
}
