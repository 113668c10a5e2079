using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using Lorsalia.Utilities.Generic;

namespace IxleTo
{
    /// <summary>
    /// Builds the gateway handshake as one string of triplets (digit count, length, data) and sends
    /// it as UTF-8 bytes.
    /// </summary>
    static class ESGConnection
    {
        /// <summary>
        /// Int triplet: "1", the digit count, then the number, so 5 becomes "115" and 24 becomes
        /// "1224"; this assumes the digit count itself is a single digit. A negative value counts
        /// its minus sign as a digit.
        /// </summary>
        static string BuildTripletString(int a)
        {
            var digitCount = a.ToString().Length;
            var ret = "";
            if (digitCount >= 1)
            {
                ret = "1";
                ret += digitCount.ToString();
                ret += a;
            }

            return ret;
        }


        static string BuildTripletString(string a)
        {
            // The length is the UTF-8 byte count, not the char count, so the receiver can slice
            // the byte stream; "é" gives length 2.
            var byteCount = Encoding.UTF8.GetByteCount(a);
            var ret = "";
            if (byteCount >= 1)
            {
                #region safe number of digits
                //#A -> any number, that finishes the description fields, and indicates that the next characters will be the data itself. 
                //    Example - A)
                //              33 Couldn't connect to AppServer, AppServerName - Cannot get the data
                //33 -> the error number.  
                //3 - The number of characters that will be used to describe the length of the data. 
                //      For example: Let’s say we want to know the error description for error 1 - 24 Failed to connect for user. 
                //      When writing the 33 response, we will describe the Description in this way: 112  - 24 Failed to connect for user. 
                //      From a triplet, in reversed order: 
                //      1 - The number of digits that represent the length. 2  - the description length is 2 digits long. So, his means that: 
                //      112 -> 2 is the length of the data, 1 -> the data length has 1 digit.So total we have 3 characters to represent the data length. 
                //      After we defined the length for the description using triplet, we send the response as usual.
                #endregion
                ret = Math.Floor(Math.Log10(byteCount) + 1).ToString();
                // For a 120-byte value this yields "3120" then the data; the leading digit count
                // is derived from log10, so 120 gives 3.
                ret += byteCount;
                ret += a;
            }
            else if (byteCount == 0)
            {
                // An empty value is still sent as a triplet with digit count 1 and length 0, so
                // every field keeps its place. A null string throws before reaching here.
                ret = "10";
            }
            return ret;
        }

        internal static string GetMACAddress()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // The return value is discarded; only the physical address is used.
                nic.GetIPProperties();
                
                var mac = nic.GetPhysicalAddress().ToString();
                if (!string.IsNullOrEmpty(mac))
                {
                    // Returns the first adapter with a non-empty address, in whatever order the OS
                    // lists them, so the value may differ between machines with several adapters.
                    return mac;
                }
                 
            }

            return null;
        }

        /// <summary>
        /// Field order is fixed: each id triplet is followed by its value, and the gateway reads
        /// them in sequence. Reordering or dropping a pair shifts every later field.
        /// </summary>
        public static byte[] ESGHandshakeMessageBuilder(string iphost, string port, string Username, string token, string authUser, string authPassword, bool wcClient)
        {
            var messageBytesString = "BgwS"; //Handshake start String
            var defaultUserName = WindowsIdentity.GetCurrent().Name;
            //Building Triplets
            //01 - Version) 
            #region Version
            messageBytesString += BuildTripletString(1);
            // A reconnect (prior connection and a stored token) announces version 5 instead of 1.
            if (ReconnectClass.ConnectionDone && !ReconnectClass.Token.IsNullOrEmpty())
            {
                messageBytesString += BuildTripletString(5);
            }
            else
            {
                messageBytesString += BuildTripletString(1);
            }
            #endregion
            //02 - Verification (Any value here means it was a valid id and password and the ESG will respond back with response id 33)
            #region Verification
            messageBytesString += BuildTripletString(11);
            messageBytesString += BuildTripletString(WindowsIdentity.GetCurrent().Name); //IMPORTANT: This is the default username, as null 
                                                                                         //could cause problems in certain connection types.
                                                                                         //Username should change at later stages.
            #endregion
            //03 - ESG Response Version
            #region ESG Response Version
            messageBytesString += BuildTripletString(1);
            #endregion
            //04 - Client version
            #region Client version
            messageBytesString += BuildTripletString($@"Lorsalia {Assembly.GetExecutingAssembly().GetName().Name} ver {Assembly.GetExecutingAssembly().GetName().Version} on {Environment.OSVersion}");
            #endregion
            //05 - Username 
            #region Username
            messageBytesString += BuildTripletString(2);
            // An empty or null Username falls back to the Windows account name.
            messageBytesString += BuildTripletString(Username.EmptyAsNull() ?? defaultUserName);
            #endregion
            //07 - IP/Host of Application Server - appears as field 06
            #region IP/Host of Application Server - appears as field 06
            messageBytesString += BuildTripletString(4);
            // iphost and port must be non-null, since the string overload measures them first.
            messageBytesString += BuildTripletString((iphost));
            #endregion
            //09 - Port of Application Server - appears as field 08
            #region Port of Application Server - appears as field 08
            messageBytesString += BuildTripletString(5);
            messageBytesString += BuildTripletString((port));
            #endregion
            //11 - Reconnect session key in case you are reconnecting to a session
            #region Reconnect session key in case you are reconnecting to a session
            messageBytesString += BuildTripletString(6);
            if (ReconnectClass.ConnectionDone && !ReconnectClass.Token.IsNullOrEmpty())
            {
                // A wcClient reconnect sends the token as the session key; other reconnects send
                // the stored SessionKey.
                if (wcClient)
                    messageBytesString += BuildTripletString((ReconnectClass.Token));
                else
                    messageBytesString += BuildTripletString((ReconnectClass.SessionKey));
            }
            else
            {
                
                messageBytesString += BuildTripletString(string.Empty);
            }
            #endregion
            //13 - Session Reference ID
            #region Session Reference ID
            messageBytesString += BuildTripletString(7);
            messageBytesString += BuildTripletString(string.Empty);
            #endregion
            //15 - Failover address, in case your session is at a site for which a fail-over website is configured
            #region Failover address, in case your session is at a site for which a fail-over website is configured
            messageBytesString += BuildTripletString(8);
            messageBytesString += BuildTripletString(string.Empty);
            #endregion
            //17 - The User’s PC Computer name
            #region The User’s PC Computer name
            messageBytesString += BuildTripletString(9);
            messageBytesString += BuildTripletString(System.Environment.MachineName);
            #endregion
            //18 - The User’s PC MAC address
            #region The User’s PC MAC address
            messageBytesString += BuildTripletString(10);
            // When no adapter reports an address, the machine name is sent in the MAC field so the
            // field is never empty.
            messageBytesString += BuildTripletString(GetMACAddress() ?? System.Environment.MachineName);

            #endregion            
            //19 - Authentication. In case you have assigned an authentication token, 
            //you should build the authentication triplet 
            //as follows:
            #region Authentication
            if (ReconnectClass.ConnectionDone && !ReconnectClass.Token.IsNullOrEmpty() && !wcClient)
            {
                messageBytesString += BuildTripletString(24);
                messageBytesString += BuildTripletString(ReconnectClass.Token);
            }
            else
            {
                messageBytesString += BuildTripletString(3); 
                // The nested authentication fields are built as their own triplet string and then
                // wrapped as a single length-prefixed value, so the outer length covers the whole
                // block.
                var authenticationString = BuildTripletString(1); // Indicating that this is the authentication annotation
                if (ReconnectClass.ConnectionDone && !ReconnectClass.Token.IsNullOrEmpty() && wcClient)
                {
                    authenticationString += BuildTripletString(3); // Indicating that the second element describes the authentication type, 3 for reconnections.
                    authenticationString += BuildTripletString(4); // Reconnection Key
                    authenticationString += BuildTripletString(ReconnectClass.Token);

                }
                else if (!string.IsNullOrEmpty(token))
                {
                    authenticationString += BuildTripletString(3); //(code for reconection) 
                    authenticationString += BuildTripletString(4);
                    authenticationString += BuildTripletString(token);
                }
                else
                {
                    authenticationString += BuildTripletString(1); //(code for authentication)
                    authenticationString += BuildTripletString(1); //(code for user)
                    // authUser must not be null, unlike authPassword which falls back to an empty
                    // string.
                    authenticationString += BuildTripletString(authUser); // Your Username
                    authenticationString += BuildTripletString(2); //(code for password)
                    authenticationString += BuildTripletString(authPassword ?? ""); //Your password
                }

                messageBytesString += BuildTripletString(authenticationString);
            }
            #endregion
            //21 - The bulk encryption level/connection type that was chosen in the SWC File
            #region The bulk encryption level/connection type that was chosen in the SWC File
            messageBytesString += BuildTripletString(12);
            messageBytesString += BuildTripletString("SSL"); //The string can be in upercase or lowercase
            #endregion
            //23 - The encryption level chosen in the SWC file
            #region The encryption level chosen in the SWC file
            messageBytesString += BuildTripletString(13);
            messageBytesString += BuildTripletString("PLAINTEXT"); //The string can be in upercase or lowercase
            #endregion
            //25 - Process IDS 
            #region Process IDS
            messageBytesString += BuildTripletString(14);
            messageBytesString += BuildTripletString(Process.GetCurrentProcess().Id.ToString());
            #endregion
            //27 - ActiveX Name if ActiveX is used - Must be installed on the application server
            #region ActiveX Name if ActiveX is used - Must be installed on the application server
            messageBytesString += BuildTripletString(16);
            messageBytesString += BuildTripletString("WebConnect");
            #endregion
            //29 - Connect to shared session
            #region Connect to shared session
            messageBytesString += BuildTripletString(19);
            messageBytesString += BuildTripletString("true");
            #endregion
            // A wcClient reconnect appends token field 24 at the end, after the authentication
            // block that already carried it as a reconnection key.
            if (ReconnectClass.ConnectionDone && !ReconnectClass.Token.IsNullOrEmpty() && wcClient)
            {
                messageBytesString += BuildTripletString(24);
                messageBytesString += BuildTripletString(ReconnectClass.Token);
            }
            return Encoding.UTF8.GetBytes(messageBytesString);
        }

        private static string Get_inner_exception_message(Exception e)
        {
            // Only inner messages not already contained in the outer message are added, which
            // avoids repeating wrapped text. The recursion stops at the first inner message that
            // is empty or repeated.
            if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message)
                && e.Message.IndexOf(e.InnerException.Message) == -1)
            {
                return "\n" + e.InnerException.Message + Get_inner_exception_message(e.InnerException);
            }
            return string.Empty;
        }

        public static string GetInnerExceptionMessage(Exception e)
        {
            if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message)
                && e.Message.IndexOf(e.InnerException.Message) == -1)
            {
                return e.InnerException.Message + Get_inner_exception_message(e.InnerException);
            }
            return string.Empty;
        }

        /// <summary>
        /// Produces the outer message, then "\nDetails: " and the chain of distinct inner messages,
        /// one per line.
        /// </summary>
        public static string FullMessage(this Exception e)
        {
            var ex_message = e.Message;
            var in_ex = GetInnerExceptionMessage(e);
            if (!string.IsNullOrEmpty(in_ex))
            {
                ex_message += "\nDetails: ";
                ex_message += in_ex;
            }
            return ex_message;
        }

        public class VisitorHandshakeFailureException : Exception
        {
            public VisitorHandshakeFailureException(string message) : base(message)
            {
            }
        }

        public class VisitorHandshakeFailureExceptionEx : Exception
        {
            public Terminator TerminatedBy { get; set; }

            public VisitorHandshakeFailureExceptionEx(string message, Terminator terminator) : base(message)
            {
                TerminatedBy = terminator;
            }
        }
    }
}
